/*
 * Pages a Realm class into a data grid by growing a single list. Each Refresh reloads rows from
 * zero up to start plus the page size, and the load-more command moves start forward one page
 * before refreshing. OfflineDataBehavior hands its attached grid to the view model in its binding
 * context and installs that view model's load-more command. The constructor's Refresh runs before
 * any grid is attached, so Refresh checks DataGrid and the behavior copies DataSource itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;


using Realms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.ViewModels
{
    public class OfflineDataViewModel : BaseViewModel
    {
        public Command LoadMoreCommand;
        private readonly string ClassName;
        private int start, row_count;
        private readonly int page_size = 100;

        public SfDataGrid DataGrid
        {
            get;
            set;
        }
        public OfflineDataViewModel(string class_name)
        {
            Title = ClassName = class_name;

            LoadMoreCommand = new Command(async () =>
            {
                DataGrid.IsBusy = true;

                await Task.Delay(50); // don't ask, but it works

                start += page_size;
                Refresh();

                DataGrid.IsBusy = false;
                DataGrid.ScrollToRowIndex(start, true, Xamarin.Forms.ScrollToPosition.Start);
            },
            () =>
            {
                // Example: with 250 rows, loads run at start 0, 100 and 200; once start reaches
                // 300 the command is disabled.
                return start < this.row_count;
            });
            Refresh();
        }

        public ObservableCollection<object> DataSource
        {
            get;
            private set;
        }


        public void Refresh()
        {
            Syvatec.RealmDB(realm =>
            {
                // The row count is taken only on the first load, so rows added later do not extend
                // paging.
                if (DataSource == null)
                    this.row_count = realm.DynamicApi.All(ClassName).Count();

                // A new collection is built on every refresh rather than appended to, so the grid
                // is rebound each time.
                DataSource = new ObservableCollection<object>(realm.DynamicApi.All(this.ClassName).Paginate<object>(start: 0, end: start + this.page_size));

                if (DataGrid != null)
                    this.DataGrid.ItemsSource = DataSource;
            });
        }
    }


    [Xamarin.Forms.Internals.Preserve(AllMembers = true)]
    public class OfflineDataBehavior : Xamarin.Forms.Behavior<SfDataGrid>
    {
        OfflineDataViewModel ViewModel;
        SfDataGrid dataGrid;


        protected override void OnAttachedTo(SfDataGrid bindAble)
        {
            // Stored for OnBindingContextChanged, which expects the grid to be attached before the
            // binding context arrives.
            dataGrid = bindAble;
            base.OnAttachedTo(bindAble);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            ViewModel = BindingContext as OfflineDataViewModel;
            ViewModel.DataGrid = this.dataGrid;
            dataGrid.ItemsSource = ViewModel.DataSource;
            InitializeLoadMoreCommand();
        }

        protected override void OnDetachingFrom(SfDataGrid bindAble)
        {
            dataGrid = null;
            base.OnDetachingFrom(bindAble);
        }

        private void InitializeLoadMoreCommand()
        {
            dataGrid.LoadMoreView.Opacity = 60;
            dataGrid.LoadMoreCommand = ViewModel.LoadMoreCommand;
        }
    
    }
}
