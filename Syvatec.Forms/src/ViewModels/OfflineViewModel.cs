/*
 * Backs the offline page that lists the local Realm SyncObj records, one SyncObjViewModel each,
 * and lets the user queue, cancel or truncate their synchronization. The constructor loads every
 * SyncObj into baseSource, the full list. ItemsSource is what the page binds to and is either that
 * same collection or a filtered copy built by RefreshFilter. Commands add WorkTasks to SyncQueue
 * or remove them. UpdateAll and the truncation paths call Refresh, which re-sorts ItemsSource on
 * the main thread and re-evaluates which commands can run. Truncation goes through
 * InternalTruncateTable, which blocks its caller until the main-thread Realm write has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Realms;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Resources;
using Xamarin.Essentials;
using static Syvatec.Forms.Helpers.SyvatecHelpers;
using Xamarin.Forms;
using static Syvatec.Forms.Syvatec;

namespace Syvatec.Forms.ViewModels
{
    public class OfflineViewModel : BaseViewModel
    {
        public Command MoreCommand { get; private set; }
        public Command UpdateAllCommand { get; set; }
        public Command CancelCommand { get; set; }
        public Command UpdateCommand { get; set; }
        public Command TruncateAllCommand { get; set; }
        /// <summary>
        /// Filled once by the constructor with the ClassName of every loaded sync object.
        /// </summary>
        public List<string> ClassesName { get; set; } = null;

        private ObservableCollection<SyncObjViewModel> _itemsSource;

        /// <summary>
        /// The unfiltered list; only the constructor assigns it, and RefreshFilter always filters
        /// from it.
        /// </summary>
        private ObservableCollection<SyncObjViewModel> baseSource;

        public ObservableCollection<SyncObjViewModel> BaseSource
        {
            get => baseSource;
        }

        public ObservableCollection<SyncObjViewModel> ItemsSource
        {
            get => this._itemsSource;
            set { SetProperty(ref _itemsSource, value); }
        }

        /// <summary>
        /// Static, so it is shared by every instance. UpdateAllCommand toggles it, and the
        /// constructor and Refresh reset it to false, Refresh doing so once no item is Waiting or
        /// Updating.
        /// </summary>
        static bool updateAll;

        string _updateAllCommandIcon;

        double _swipeWidthAction;


        public OfflineViewModel(IPageHasViewModel page) : base(page)
        {
            // Two thirds of MaxWidth; for example, a MaxWidth of 360 gives 240.
            SwipeWidthAction = MaxWidth / 1.5;

            // Enabled only while no item is Waiting or Updating; a null BaseSource makes the ??
            // fall back to true, so it is enabled then.
            MoreCommand = new Command(
                () => {
                    (page as OfflinePage).ShowMore(true);
                },
                () => { return !BaseSource?.Any(i => i.Status == SyncStatusEnum.Waiting || i.Status == SyncStatusEnum.Updating) ?? true; }
            );

            updateAll = false;
            UpdateAllCommand = new Command(
                () =>
                {
                    // Each call flips between starting a full update and stopping it.
                    updateAll = !updateAll;
                    if (updateAll)
                    {
                        RealmDB((realm) => 
                        {
                            // Tasks are queued in ascending Priority, then ClassName; ToList
                            // snapshots the order before queuing.
                            foreach (var sync in BaseSource.OrderBy(i => i.Priority).ThenBy(i => i.ClassName).ToList())
                            {
                                SyncQueue.AddTask(
                                    new WorkTask(realm, realm.Find<SyncObj>(sync.ClassName), DateTime.UtcNow, WorkTaskEnum.Default)
                                );
                            }
                        });
                    }
                    else
                    {
                        // Turning update-all off empties the whole queue, including tasks queued
                        // one at a time by UpdateCommand.
                        SyncQueue.RemoveAllTasks();
                    }
                    UpdateAll(updateAll);
                },

                () => BaseSource != null && BaseSource.Count > 0
            );

            // Removes the item's queued task, and if it was in progress rolls its stored status
            // back: WithError plus an abort message when a package exists, NeverUpdate when
            // LastSyncDate is still MinValue, otherwise Updated.
            CancelCommand = new Command<SyncObjViewModel>(
                item =>
                {
                    SyncQueue.RemoveTask(item.ClassName);
                    if (item.Status == SyncStatusEnum.Updating ||
                        item.Status == SyncStatusEnum.Waiting)
                    {
                        RealmDB((realm) =>
                        {
                            var obj = realm.Find<SyncObj>(item.ClassName);
                            realm.Write(() =>
                            {
                                if (obj.Package != null)
                                {
                                    obj.Status = SyncStatusEnum.WithError;
                                    obj.Package.ErrorMessage = "Synchronization aborted by user";
                                    obj.Package.IsBusy = false;
                                }
                                else if (obj.LastSyncDate == DateTimeOffset.MinValue)
                                {
                                    obj.Status = SyncStatusEnum.NeverUpdate;
                                }
                                else
                                {
                                    obj.Status = SyncStatusEnum.Updated;
                                }
                                // Add with update set to true writes the object back as an upsert
                                // instead of inserting a duplicate.
                                realm.Add(obj, true);
                            });
                        });
                    }
                    item.Refresh();
                    // Truncate-all depends on item statuses, so its enabled state is re-evaluated
                    // after every cancel.
                    TruncateAllCommand.ChangeCanExecute();
                }
            );
            // Queues a single Default task stamped with the current UTC time for the chosen class.
            UpdateCommand = new Command<SyncObjViewModel>(
                item =>
                {
                    RealmDB((realm) =>
                        SyncQueue.AddTask(
                            new WorkTask(realm, realm.Find<SyncObj>(item.ClassName), DateTime.UtcNow, WorkTaskEnum.Default)
                        )
                    );
                    item.Refresh();
                    TruncateAllCommand.ChangeCanExecute();
                }
            );
            TruncateAllCommand = new Command(() =>
                    {
                        (Page as OfflinePage).ShowMore(false);
                        // TruncateAll marshals its own work back to the main thread, so this only
                        // starts it off the calling thread.
                        Task.Run(
                            () =>
                            {
                                TruncateAll();
                            });
                    },
                    () => { return !BaseSource?.Any(i => i.Status == SyncStatusEnum.Waiting || i.Status == SyncStatusEnum.Updating) ?? true; }
            );

            // The icon shows close while an update-all is active and cached otherwise.
            UpdateAllCommandIcon = updateAll ? Alias.close : Alias.cached;

            RealmDB((r) =>
            {
                var list = r.All<SyncObj>().ToList();

                // Sorted by numeric status descending, then ClassName. Both fields point at one
                // instance, so when no filter is applied the page shows the full list.
                baseSource = ItemsSource = new ObservableCollection<SyncObjViewModel>(
                        list.Select(i => new SyncObjViewModel(i)).OrderByDescending(i => (int)i.Status).ThenBy(i => i.ClassName)
                );
            });

            ClassesName = baseSource.Select(i => i.ClassName).ToList();

            UpdateAllCommandIcon = updateAll ? Alias.close : Alias.cached;
        }

        /// <summary>
        /// Re-sorts the list and syncs the icon with the given update-all flag.
        /// </summary>
        public void UpdateAll(bool updateAll)
        {
            Refresh();
            UpdateAllCommandIcon = updateAll ? Alias.close : Alias.cached;
        }

        public void RefreshFilter()
        {
            if (string.IsNullOrEmpty(Search))
            {
                ItemsSource = baseSource;
            }
            else
            {
                // Matches ClassName exactly, not as a substring. The copy holds the same item view
                // models, so refreshing an item also updates the matching baseSource entry.
                ItemsSource =  new ObservableCollection<SyncObjViewModel>(baseSource.Where(i => i.ClassName == Search).ToList());
            }
        }

        public void Refresh()
        {
            // Does nothing while the search bar is shown.
            if (baseSource == null || searchBarIsVisible) return;

            Syvatec.InvokeOnMainThread(async () =>
            {
                await Task.Delay(50);

                // The ordering passed to Sort refreshes each item as it enumerates, then orders by
                // status descending, Counter, then ClassName.
                ItemsSource.Sort(i =>
                    i.Select(
                        b =>
                        {
                            b.Refresh();
                            return b;
                        }
                    ).OrderByDescending(c => (int)c.Status).ThenBy(d => d.Counter).ThenBy(e => e.ClassName)
                );

                // Once nothing is Waiting or Updating, update-all is treated as finished and its
                // icon is reset.
                if (!BaseSource.Any(i => i.Status == SyncStatusEnum.Waiting || i.Status == SyncStatusEnum.Updating))
                {
                    updateAll = false;
                    UpdateAllCommandIcon = Alias.cached;
                }

                // All three commands depend on item statuses, so each is re-evaluated after
                // sorting.
                UpdateAllCommand.ChangeCanExecute();
                TruncateAllCommand.ChangeCanExecute();
                MoreCommand.ChangeCanExecute();
            });
        }

        public void RefreshUpdated()
        {
            // Raises "Updated" on each item so bindings re-read it; ToList iterates over a
            // snapshot.
            foreach (var item in BaseSource.ToList())
            {
                item.OnPropertyChanged("Updated");
            }
        }

        public string UpdateAllCommandIcon
        {
            get => _updateAllCommandIcon;
            set => SetProperty(ref _updateAllCommandIcon, value);
        }

        public double SwipeWidthAction
        {
            get => _swipeWidthAction;
            set => SetProperty(ref _swipeWidthAction, value);
        }

        /// <summary>
        /// Shows the busy state, runs the blocking truncation on a pool thread, refreshes the list,
        /// then reports success with the class name.
        /// </summary>
        public async Task TruncateTable(SyncObjViewModel item)
        {
            IsBusy = true;
            await Task.Delay(50);
            await Task.Run(()=> 
            {
                InternalTruncateTable(item);
                Refresh();
            });
            IsBusy = false;
            await DisplayAlert(string.Format(AppResources.TruncateTableSuccessfully, item.ClassName));
        }

        void TruncateAll()
        {
            Syvatec.InvokeOnMainThread(async () =>
            {
                IsBusy = true;
                await Task.Delay(50);
                try
                {
                    // Only OneWay tables are truncated here; other modes are left untouched.
                    var list = BaseSource.Where(i => i.Mode == SyncTypeEnum.OneWay).ToList();
                    
                    // Static, so the local function captures nothing from the view model.
                    static async Task action(SyncObjViewModel item)
                    {
                        await Task.Run(() => InternalTruncateTable(item));
                    }

                    // Runs at most two truncations at once; FailImmediately is false, so one
                    // failure does not cancel the others.
                    await list.ForEachAsync(action, new AsyncParallelOptions { FailImmediately = false, MaxDegreeOfParallelism = 2 });

                    Refresh();
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine("OfflineViewModel.TruncateAll: Throw Exceptions " + ex.Message);
                }
                finally
                {
                    IsBusy = false;
                    // Sent in finally, so the storage status is broadcast even when truncation
                    // throws.
                    Xamarin.Forms.MessagingCenter.Send(SyvatecService.MessageHub, "StorageStatus", GetStorageStatus());
                }
            });
        }

        string search = string.Empty;
        public string Search
        {
            get => search;
            set 
            { 
                SetProperty(ref search, value);
                // SearchIcon is derived from search, so its change is raised here too. Setting
                // Search does not call RefreshFilter.
                OnPropertyChanged("SearchIcon");
            }
        }

        public string SearchIcon
        {
            get => string.IsNullOrEmpty(search)? Alias.search : Alias.search_off;
        }

        /// <summary>
        /// Read directly by Refresh to skip re-sorting while searching.
        /// </summary>
        bool searchBarIsVisible = false;

        public bool SearchBarIsVisible
        {
            get => searchBarIsVisible;
            set { SetProperty(ref searchBarIsVisible, value); }
        }

        /// <summary>
        /// Posts the Realm work to the main thread and blocks the calling thread on the event until
        /// that work signals completion.
        /// </summary>
        static void InternalTruncateTable(SyncObjViewModel item)
        {
            string name = null;
            using (ManualResetEvent manualReset = new ManualResetEvent(false))
            {
                // Dispatch a message to the main thread
                Syvatec.InvokeOnMainThread(() =>
                {
                    RealmDB((realm) =>
                    {
                        var obj = realm.Find<SyncObj>(item.ClassName);
                        // Captured before Package is set to null so the package record can still
                        // be removed in the same write.
                        var package = obj.Package;
                        name = obj.Name;
                        realm.Write(() =>
                        {
                            obj.Clear();
                            obj.Package = null;
                            obj.TotalRows = 0;
                            obj.RowCounter = 0;
                            realm.Add(obj, true);
                            // Deletes every stored object of the class named by obj.Name, through
                            // the dynamic API.
                            realm.DynamicApi.RemoveAll(name);
                            if (package != null)
                            {
                                realm.Remove(package);
                            }
                        });
                        realm.Refresh();
                    });
                    try
                    {
                        // A failing trigger is only logged, so the event below is still set and
                        // the waiting thread is released.
                        ExecuteTriggerOn(item.ClassName);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("WorkQueue.InternalTruncateTable: Trigger of " + item.ClassName + " Throw Exceptions " + ex.Message);
                    }
                    manualReset.Set();
                });
                manualReset.WaitOne();
            }
        }
    }
}
