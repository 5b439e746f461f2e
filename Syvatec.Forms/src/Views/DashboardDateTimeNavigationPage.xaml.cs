/*
 * Builds a dashboard page's view model from the given data and the page itself, and exposes the
 * calendar grid, bubble layout and title stack. It hides and then fades in the main grid around
 * updates. On tab 1, a tapped chart point becomes a date change on tab 0.
 */
using System;
using System.Threading.Tasks;
using Syncfusion.SfChart.XForms;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardDateTimeNavigationPage : ContentPage, IPageHasViewModel
    {
        public DashboardDateTimeNavigationViewModel ViewModel { get; private set; }

        public Grid Calendar => CalendarGrid;
        public AbsoluteLayout CalendarBubbles => Bubbles;
        public StackLayout Titles => NavTitles;

        public DashboardDateTimeNavigationPage(DashboardData data)
        {
            InitializeComponent();

            BindingContext = ViewModel = new DashboardDateTimeNavigationViewModel(this, data);
        }

        public async Task OnAppeared()
        {
            // Pixel width divided by density gives the width in device-independent units.
            var screenWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            if (screenWidth < 368)
            {
                // The margin is negative on narrow screens, so the layout keeps 368 units and
                // overflows both sides equally: a width of 320 gives (320-368)/2 = -24.
                double margin = (screenWidth - 368)/2;
                CalendarGrid.Margin = new Thickness(margin, 0);
                Bubbles.Margin = new Thickness(margin, 0);
            }
        }

        public void StartUpdating()
        {
            if (MainGrid != null)
                MainGrid.Opacity = 0;
        }

        /// <summary>
        /// Because this is async void, callers cannot await the 200 ms fade back from the zero
        /// opacity set by StartUpdating.
        /// </summary>
        public async void EndUpdating()
        {
            if (MainGrid != null)
                await MainGrid.FadeTo(1, 200);
        }

        void chart_SelectionChanging(System.Object sender, Syncfusion.SfChart.XForms.ChartSelectionChangingEventArgs e)
        {
            if (ViewModel.TabSelected == 1 && e.SelectedDataPointIndex > -1)
            {
                var selectedItem = (e.SelectedSeries.ItemsSource as System.Collections.ObjectModel.ObservableCollection<global::Syvatec.Forms.Models.jsonChartData>)[e.SelectedDataPointIndex];
                ViewModel.CurrentDate = selectedItem.datetime;
                ViewModel.TabSelected = 0;
            }

            // Every selection is cancelled, so the chart never keeps a point selected.
            e.Cancel = true;
        }
    }
}
