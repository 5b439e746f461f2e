using System;
using Realms;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Services
{
    /// <summary>
    /// A sync of one table waiting in Syvatec.SyncQueue. A task made for a missing SyncObj has no
    /// name and is ignored by the queue.
    /// </summary>
    public class WorkTask
    {
        public WorkTask(Realm realm, SyncObj syncObj, DateTime date, WorkTaskEnum action)
        {
            Name = syncObj?.Name;
            Date = date;
            Action = action;
        }

        public string Name { get; }
        public DateTime Date { get; }
        public WorkTaskEnum Action { get; }
    }
}
