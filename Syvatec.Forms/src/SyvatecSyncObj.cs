using System;

namespace Syvatec.Forms
{
    /// <summary>
    /// An add-in's offline tables: their SyncObj names, whether the add-in is configured to load
    /// them, and the Init that creates their SyncObj rows.
    /// </summary>
    public class SyvatecSyncObj
    {
        public string[] SyncObjs { get; set; }
        public Func<bool> IsLoading { get; set; }
        public Func<bool> Init { get; set; }
    }
}
