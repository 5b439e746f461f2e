using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Xamarin.Forms;

namespace Syvatec.Forms.Services
{
    /// <summary>
    /// The background sync queue behind Syvatec.SyncQueue. Tasks run one at a time, in the order
    /// they were added, through SyvatecService.Syncronize; a table already waiting is not queued
    /// twice. Each table shows Waiting while queued and Updating while it runs.
    /// </summary>
    public class SyncTaskQueue
    {
        private readonly List<WorkTask> tasks = new List<WorkTask>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private readonly object lock_obj = new object();
        private Task worker;

        /// <summary>
        /// Name of the table being synchronized, or null.
        /// </summary>
        public string Running { get; private set; }

        public int Count { get { lock (lock_obj) return tasks.Count; } }

        public void AddTask(WorkTask task)
        {
            if (string.IsNullOrEmpty(task?.Name)) return;
            lock (lock_obj)
            {
                if (tasks.Any(i => i.Name == task.Name)) return;
                tasks.Add(task);
                if (worker == null) worker = Task.Run(Work);
            }
            SetStatus(task.Name, SyncStatusEnum.Waiting);
            signal.Release();
        }

        /// <summary>
        /// Drops the waiting tasks of a table; the table gets back its idle state.
        /// </summary>
        public void RemoveTask(string className)
        {
            List<WorkTask> removed;
            lock (lock_obj)
            {
                removed = tasks.Where(i => i.Name == className).ToList();
                tasks.RemoveAll(i => i.Name == className);
            }
            foreach (var task in removed) ResetStatus(task.Name);
        }

        public void RemoveAllTasks()
        {
            List<WorkTask> removed;
            lock (lock_obj)
            {
                removed = tasks.ToList();
                tasks.Clear();
            }
            foreach (var task in removed) ResetStatus(task.Name);
        }

        private async Task Work()
        {
            while (true)
            {
                await signal.WaitAsync();
                WorkTask task;
                lock (lock_obj)
                {
                    task = tasks.FirstOrDefault();
                    if (task == null) continue;
                    tasks.RemoveAt(0);
                    Running = task.Name;
                }

                try
                {
                    SetStatus(task.Name, SyncStatusEnum.Updating);
                    LinkPendingChanges(task.Name);
                    // False means the table is busy in another sync or has no direction to sync.
                    if (!await SyvatecService.Syncronize(task.Name, task.Action))
                        ResetStatus(task.Name);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("SyncTaskQueue.Work: Throw Exceptions " + ex.Message);
                }
                finally
                {
                    Running = null;
                    Notify(task.Name);
                    Syvatec.InvokeOnMainThread(() =>
                    {
                        MessagingCenter.Send<object, Color>(SyvatecService.MessageHub, "StorageStatus", Syvatec.GetStorageStatus());
                    });
                }
            }
        }

        /// <summary>
        /// Local changes left without a package (e.g. after a reset at login) join the package of
        /// their table, so the upload sends them.
        /// </summary>
        private static void LinkPendingChanges(string name)
        {
            Syvatec.RealmDB(realm =>
            {
                var obj = realm.Find<SyncObj>(name);
                if (obj == null || obj.Mode == SyncTypeEnum.OneWay) return;
                var pending = realm.All<SyncData>().Where(i => i.ClassName == name && !i.Uploaded).ToList().Where(i => i.Package == null).ToList();
                if (pending.Count == 0) return;
                realm.Write(() =>
                {
                    var package = Helpers.SyvatecHelpers.GetUploadPackage(realm, obj);
                    if (package != null) foreach (var data in pending) data.Package = package;
                });
            });
        }

        private static void SetStatus(string name, SyncStatusEnum status)
        {
            Syvatec.RealmDB(realm =>
            {
                var obj = realm.Find<SyncObj>(name);
                if (obj == null) return;
                realm.Write(() => obj.Status = status);
            });
            Notify(name);
        }

        /// <summary>
        /// A table that is not syncing is updated once it has synced, otherwise never updated.
        /// </summary>
        private static void ResetStatus(string name)
        {
            Syvatec.RealmDB(realm =>
            {
                var obj = realm.Find<SyncObj>(name);
                if (obj == null || (obj.Status != SyncStatusEnum.Waiting && obj.Status != SyncStatusEnum.Updating)) return;
                realm.Write(() => obj.Status = obj.LastSyncDate == DateTimeOffset.MinValue ? SyncStatusEnum.NeverUpdate : SyncStatusEnum.Updated);
            });
            Notify(name);
        }

        /// <summary>
        /// Tells the visible offline page the table's current state.
        /// </summary>
        private static void Notify(string name)
        {
            if (!Syvatec.OfflinePageIsVisible) return;
            var status = Syvatec.RealmDB(realm => realm.Find<SyncObj>(name)?.Status) ?? SyncStatusEnum.None;
            var message = new SyncUIMessage { Name = name, Status = status, Progress = status == SyncStatusEnum.Updated ? 1 : 0 };
            Syvatec.InvokeOnMainThread(() =>
            {
                MessagingCenter.Send(SyvatecService.MessageHub, "SyncUI", message);
            });
        }
    }
}
