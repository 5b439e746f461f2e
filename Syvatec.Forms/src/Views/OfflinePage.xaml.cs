/*
 * The page builds its view model once and uses it as the binding context for the list and for
 * every handler below. While the page is shown, it listens for two messages: "SyncUI" and
 * "TableChanged". It matches each message to a row by the table's ClassName and updates only that
 * row before re-sorting the list. A tap on a row opens an action sheet and dispatches the chosen
 * text to the view model's commands or to a rows page.
 */
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    /// <summary>
    /// The offline tables: each table's state, last update and row count. A tap on a table offers
    /// to sync it (or stop its sync), truncate it or show its rows; the toolbar syncs all, searches
    /// a table and shows more actions (truncate all). While the page is shown the sync queue
    /// reports each table's progress to it.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfflinePage : ContentPage, IPageHasViewModel
    {
        /// <summary>
        /// ListView_ItemTapped offers these texts in the action sheet and matches the answer
        /// against the same constants, so renaming one changes both sides together.
        /// </summary>
        const string SyncText = "Sync", StopText = "Stop sync", TruncateText = "Truncate", RowsText = "Show rows";

        public OfflineViewModel ViewModel { get; private set; }

        public OfflinePage()
        {
            InitializeComponent();
            BindingContext = ViewModel = new OfflineViewModel(this);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Syvatec.OfflinePageIsVisible = true;
            // Both subscriptions are keyed to this page and removed in OnDisappearing, so the
            // handlers run only while the page is on screen.
            MessagingCenter.Subscribe<object, SyncUIMessage>(this, "SyncUI", (s, message) => SyncUI(message));
            // Only RowCount is re-read for the changed table; an unknown name or a null BaseSource
            // does nothing.
            MessagingCenter.Subscribe<object, string>(this, "TableChanged", (s, name) =>
                ViewModel.BaseSource?.FirstOrDefault(i => i.ClassName == name)?.OnPropertyChanged(nameof(SyncObjViewModel.RowCount)));
        }

        protected override void OnDisappearing()
        {
            Syvatec.OfflinePageIsVisible = false;
            MessagingCenter.Unsubscribe<object, SyncUIMessage>(this, "SyncUI");
            MessagingCenter.Unsubscribe<object, string>(this, "TableChanged");
            base.OnDisappearing();
        }

        /// <summary>
        /// A table changed state or progressed: its row and the order of the list follow.
        /// </summary>
        void SyncUI(SyncUIMessage message)
        {
            // A message for a table that is not in the list is dropped.
            var item = ViewModel.BaseSource?.FirstOrDefault(i => i.ClassName == message.Name);
            if (item == null) return;
            item.Progress = message.Progress;
            item.Refresh();
            item.OnPropertyChanged(nameof(SyncObjViewModel.RowCount));
            item.OnPropertyChanged(nameof(SyncObjViewModel.ErrorMessage));
            // Refresh runs after the row is updated, so the list order reflects the row's new
            // state and progress.
            ViewModel.Refresh();
        }

        public async Task OnAppeared()
        {
            ViewModel.RefreshUpdated();
            ViewModel.Refresh();
        }

        public void StartUpdating()
        {
            // The list is hidden at once; EndUpdating later fades it back in linearly over 200 ms.
            listView.Opacity = 0;
        }

        public async void EndUpdating()
        {
            await listView.FadeTo(1, 200, Easing.Linear);
        }

        public void ShowMore(bool show)
        {
            MorePanel.IsVisible = show;
        }

        void CloseMore_Clicked(object sender, System.EventArgs e)
        {
            ShowMore(false);
        }

        void Search_Clicked(object sender, System.EventArgs e)
        {
            ViewModel.SearchBarIsVisible = !ViewModel.SearchBarIsVisible;
            // Closing the search bar also clears the search text and reapplies the filter, so the
            // full list shows again.
            if (!ViewModel.SearchBarIsVisible)
            {
                ViewModel.Search = string.Empty;
                ViewModel.RefreshFilter();
                ViewModel.Refresh();
            }
        }

        void SearchPicker_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            ViewModel.RefreshFilter();
        }

        async void ListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (!(e.ItemData is SyncObjViewModel item)) return;
            // A table that is syncing or waiting offers only Stop and Show rows. Any answer
            // matching no case, such as a dismissed sheet, does nothing.
            var actions = item.IsUpdating || item.IsWaiting ? new[] { StopText, RowsText } : new[] { SyncText, TruncateText, RowsText };
            switch (await Syvatec.DisplayActionSheet(item.ClassName, actions))
            {
                case SyncText:
                    ViewModel.UpdateCommand.Execute(item);
                    break;
                case StopText:
                    ViewModel.CancelCommand.Execute(item);
                    break;
                case TruncateText:
                    await ViewModel.TruncateTable(item);
                    break;
                case RowsText:
                    await Syvatec.Show(new OfflineDataPage(item.ClassName));
                    break;
            }
        }
    }
}
