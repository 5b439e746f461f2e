/*
 * Drives a dashboard page that shows one data series at a time at day, week or month granularity,
 * with previous and next navigation through dates. Three mutually exclusive tab flags and the
 * TabSelected index keep each other in sync. Switching tab loads the matching entry of
 * Data.NavigationData as Current and refreshes it, while the Previous and Next commands move
 * CurrentDate by the active period and refresh without changing series. Each refresh rewrites the
 * navigation title, sets the Current series' filter to the period and sums its first values into
 * the subtitle. The month view also rebuilds a calendar grid on the page, with a bubble for each
 * day sized by that day's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.SfChart.XForms;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Views;
using Xamarin.Forms;

namespace Syvatec.Forms.ViewModels
{
    public class DashboardDateTimeNavigationViewModel : BaseViewModel
    {
        /// <summary>
        /// Maps month numbers 1–12 to localized names; it is indexed by DateTime.Month, so every
        /// month has an entry.
        /// </summary>
        private static readonly Dictionary<int, string> months = new Dictionary<int, string>
        {
            { 1, AppResources.January },
            { 2, AppResources.February },
            { 3, AppResources.March },
            { 4, AppResources.April },
            { 5, AppResources.May },
            { 6, AppResources.June },
            { 7, AppResources.July },
            { 8, AppResources.August },
            { 9, AppResources.September },
            { 10, AppResources.October },
            { 11, AppResources.November },
            { 12, AppResources.December}
        };

        /// <summary>
        /// NavigationData is indexed 0 day, 1 week, 2 month to match TabSelected; UM is the unit
        /// shown after sums in the subtitle.
        /// </summary>
        public DashboardData Data { get; set; }

        private DashboardData current;
        /// <summary>
        /// Series on display; UpdateSeries replaces it on a tab switch, and every refresh gives it
        /// a new filter.
        /// </summary>
        public DashboardData Current
        {
            get { return current; }
            set { SetProperty(ref current, value); }
        }

        /// <summary>
        /// Every assignment in this class keeps it at midnight, which the Today and Yesterday
        /// comparisons and the date keys of the calendar rely on.
        /// </summary>
        private DateTime currentDate = DateTime.Now.Date;
        public DateTime CurrentDate
        {
            get { return currentDate; }
            set { SetProperty(ref currentDate, value); }
        }

        /// <summary>
        /// Set while a calendar tap is handled, so a tap arriving meanwhile is ignored.
        /// </summary>
        private bool busy;
        /// <summary>
        /// -1 means no tab until the constructor assigns 0.
        /// </summary>
        private int tabSelected = -1;
        private bool tab1Selected;
        private bool tab2Selected;
        private bool tab3Selected;

        public Command PreviousCommand { get; private set; }
        public Command NextCommand { get; private set; }

        private string navTitle;
        public string NavTitle
        {
            get { return navTitle; }
            set { SetProperty(ref navTitle, value); }
        }

        private string navSubtitle;
        public string NavSubtitle
        {
            get { return navSubtitle; }
            set { SetProperty(ref navSubtitle, value); }
        }

        public DashboardDateTimeNavigationViewModel(IPageHasViewModel page, DashboardData data) : base(page)
        {
            Data = data;
            Title = data.Title;
            // Gives Current the day series before any refresh reads it; UpdateSeries assigns it
            // again once the day tab is selected.
            Current = Data.NavigationData[0];

            // Steps back one period of the active tab and refreshes that view with setChart false,
            // so the series stays and only its filter and titles change. An index outside 0–2 does
            // nothing.
            PreviousCommand = new Command(() =>
            {
                switch (TabSelected)
                {
                    case 0:
                        CurrentDate = CurrentDate.AddDays(-1);
                        RefreshDay();
                        break;
                    case 1:
                        CurrentDate = CurrentDate.AddDays(-7);
                        RefreshWeek();
                        break;
                    case 2:
                        CurrentDate = CurrentDate.AddMonths(-1);
                        RefreshMonth();
                        break;
                }
            });

            // One day, seven days or one calendar month forward. AddMonths clamps the day, so the
            // 31st of January becomes the 28th or 29th of February.
            NextCommand = new Command(() =>
            {
                switch (TabSelected)
                {
                    case 0:
                        CurrentDate = CurrentDate.AddDays(1);
                        RefreshDay();
                        break;
                    case 1:
                        CurrentDate = CurrentDate.AddDays(7);
                        RefreshWeek();
                        break;
                    case 2:
                        CurrentDate = CurrentDate.AddMonths(1);
                        RefreshMonth();
                        break;
                }
            });

            // Assigning 0 sets Tab1Selected, whose setter calls RefreshDay(true), so the first
            // titles and day series load here.
            TabSelected = 0;
        }

        /// <summary>
        /// The setter raises the matching flag only when it is not already set; the flag setters
        /// write TabSelected back, and this check stops the recursion.
        /// </summary>
        public int TabSelected
        {
            get { return tabSelected; }
            set
            {
                SetProperty(ref tabSelected, value);
                switch (tabSelected)
                {
                    case 0:
                        if (!Tab1Selected) Tab1Selected = true;
                        break;
                    case 1:
                        if (!Tab2Selected) Tab2Selected = true;
                        break;
                    case 2:
                        if (!Tab3Selected) Tab3Selected = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the month calendar from Current's items: day labels in a Monday-first grid, a
        /// bubble for each day with a value, and a weekday header. It must run after Current holds
        /// the month series and filter, as RefreshMonth arranges.
        /// </summary>
        private void UpdateCalendar()
        {
            Grid grid = (Page as DashboardDateTimeNavigationPage).Calendar;
            AbsoluteLayout bubbles = (Page as DashboardDateTimeNavigationPage).CalendarBubbles;

            grid.Children.Clear();
            bubbles.Children.Clear();

            // First day of the next month minus one day gives the last day, so a leap-year
            // February gives 29.
            var MonthStart = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
            var MonthEnd = MonthStart.AddMonths(1).AddDays(-1);
            int monthLength = MonthEnd.Day;

            // Keys are calendar dates, so ItemsSource may hold at most one item per date or
            // ToDictionary throws. Only each item's first value is used.
            var monthChartData = Current.ItemsSource.ToDictionary(i => i.datetime.Date, i => i.values[0]);
            // Max throws when there is no non-null value, so at least one item must carry a value.
            var monthChartMaxValue = monthChartData.Values.Where(i => i.HasValue).Max(i => i.Value);

            int day = 1;
            // Six rows of seven cells fit any month: at most 6 leading blanks plus 31 days is 37
            // cells.
            for (int i = 0; i < 6; i++)
            {
                int start = 0;

                if (i == 0)
                {
                    // DayOfWeek counts Sunday as 0, so subtracting 1 makes Monday column 0.
                    // Wednesday (3) gives 2, and Sunday gives -1, which wraps to 6.
                    start = (int)MonthStart.DayOfWeek - 1;

                    if (start < 0) start += 7;
                }

                for (int j = start; j < 7; j++)
                {
                    // Cells after the last day get no label; day keeps counting but is not used
                    // again.
                    if (day <= monthLength)
                    {
                        Label label = new Label
                        {
                            Text = $"{day}",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            FontSize = 12,
                        }.DynamicResource(Label.TextColorProperty, "OnSurface_Active");

                        // Row and column 0 stay empty; days occupy rows 1–6 and columns 1–7.
                        Grid.SetRow(label, i + 1);
                        Grid.SetColumn(label, j + 1);
                        TapGestureRecognizer recognizer = new TapGestureRecognizer();
                        // A tap jumps to the tapped day: the label text is the day number, and
                        // setting TabSelected to 0 selects the day tab and reloads its series.
                        recognizer.Tapped += (s, e) =>
                        {
                            if (busy) return;
                            busy = true;

                            var item = s as Label;
                            if (!string.IsNullOrEmpty(item.Text))
                            {
                                CurrentDate = new DateTime(CurrentDate.Year, CurrentDate.Month, Convert.ToInt32(item.Text));
                                TabSelected = 0;
                            }

                            busy = false;
                        };

                        label.GestureRecognizers.Add(recognizer);
                        grid.Children.Add(label);

                        // With no positive maximum no bubbles are drawn, which also avoids
                        // dividing by zero below.
                        if (monthChartMaxValue > 0)
                        {
                            var current = new DateTime(CurrentDate.Year, CurrentDate.Month, day);
                            if (monthChartData.ContainsKey(current))
                            {
                                var rawValue = monthChartData[current].GetValueOrDefault();
                                // The largest day gets radius 40. With maximum 200 and value 50
                                // the radius is 10, the diameter 20 and the opacity 0.3 + 0.4 *
                                // 0.25 = 0.4.
                                var value = (rawValue * 40) / monthChartMaxValue;

                                BoxView bubble = new BoxView
                                {
                                    WidthRequest = value * 2, HeightRequest = value * 2,
                                    Opacity = 0.3 + 0.4 * rawValue / monthChartMaxValue,
                                    CornerRadius = (CornerRadius)value,
                                    InputTransparent = true
                                }.DynamicResource(BoxView.BackgroundColorProperty, "Primary");

                                // Centres the bubble at (j * 48 + 39.5, i * 48 + 39.5), spacing
                                // cells 48 units apart; InputTransparent lets taps pass through
                                // the bubble.
                                bubbles.Children.Add(bubble, new Rectangle(
                                                        j * 48 + 39.5 - value,
                                                        i * 48 + 39.5 - value,
                                                        value * 2,
                                                        value * 2));
                            }
                        }
                    }

                    day++;
                }
            }

            // Grid columns Monday to Sunday expressed as DayOfWeek values.
            int[] week_num = {1, 2, 3, 4, 5, 6, 0};
            for (int i = 0; i < 7; i++)
            {
                Label label = new Label
                {
                    Text = DashboardData.day_of_week[(DayOfWeek) week_num[i]].Substring(0, 3) ?? "",
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 12
                }.DynamicResource(Label.TextColorProperty, "OnSurface_Inactive"); ;

                // The header labels go in row 7, below the six week rows.
                Grid.SetRow(label, 7);
                Grid.SetColumn(label, i + 1);
                grid.Children.Add(label);
            }
        }

        /// <summary>
        /// setChart is true on a tab switch, where the month series must be loaded, and false on
        /// navigation, which keeps it. As async void, it returns to its caller at the first await.
        /// </summary>
        private async void RefreshMonth(bool setChart = false)
        {
            AbsoluteLayout bubbles = (Page as DashboardDateTimeNavigationPage).CalendarBubbles;
            Grid calendar = (Page as DashboardDateTimeNavigationPage).Calendar;
            StackLayout titles = (Page as DashboardDateTimeNavigationPage).Titles;
            
            // On navigation the old grid fades out while the titles dim; on a tab switch it is
            // hidden at once instead.
            if (!setChart)
            {
                bubbles.FadeTo(0, 200);
                calendar.FadeTo(0, 200);
            }
            else
            {
                calendar.Opacity = 0;
                bubbles.Opacity = 0;
            }

            // The titles dim and a 50 ms pause passes before any value changes.
            await titles.FadeTo(.5, 200);
            await System.Threading.Tasks.Task.Delay(50);

            if (setChart)
            {
                UpdateSeries();
            }

            NavTitle = $"{months[CurrentDate.Month]} {CurrentDate.Year}";
            // Reads CurrentDate each time it runs, keeping items of the viewed month and year.
            Current.Filter = (list) => list.Where(i => i.datetime.Month == CurrentDate.Month && i.datetime.Year == CurrentDate.Year).ToList();
            Current.Init(new jsonChartData { datetime = CurrentDate, values = new List<double?> { 0 } });

            // Sum over nullable values skips nulls and gives 0 for an empty set, so a month with
            // no values or only zeros shows No data.
            double? monthSum = Current.ItemsSource.Where(i => i.datetime.Month == CurrentDate.Month && i.datetime.Year == CurrentDate.Year).Sum(i => i.values[0]);

            if (monthSum != 0)
            {
                NavSubtitle = $"{monthSum} {Data.UM}";
            }
            else
            {
                NavSubtitle = "No data";
            }

            // Runs after the filter is set so the grid and bubbles use this month's items.
            UpdateCalendar();
            titles.FadeTo(1, 200);
            calendar.FadeTo(1, 200);
            bubbles.FadeTo(1, 500);
        }

        private async void RefreshWeek(bool setChart = false)
        {
            StackLayout titles = (Page as DashboardDateTimeNavigationPage).Titles;
            await titles.FadeTo(.5, 200);
            await System.Threading.Tasks.Task.Delay(50);

            if (setChart)
            {
                UpdateSeries();
            }

            // WeekStart returns the first day of the week and gives the last through WeekEnd.
            DateTime WeekStart = CurrentDate.WeekStart(out DateTime WeekEnd);

            // A week spanning two months names both, as "29 March - 4 April"; otherwise the month
            // appears once, as "3 - 9 April".
            if (WeekStart.Month != WeekEnd.Month)
            {
                NavTitle = $"{WeekStart.Day} {months[WeekStart.Month]} - {WeekEnd.Day} {months[WeekEnd.Month]}";
            }
            else
            {
                NavTitle = $"{WeekStart.Day} - {WeekEnd.Day} {months[WeekStart.Month]}";
            }

            // Captures the local bounds, so unlike the month and day filters it stays on this
            // week. Both ends are inclusive.
            Current.Filter = (list) => list.Where(i => i.datetime.Date.CompareTo(WeekStart) >= 0 && i.datetime.Date.CompareTo(WeekEnd) <= 0).ToList();
            Current.Init(new jsonChartData { datetime = CurrentDate, values = new List<double?> { 0 } });

            double? weekSum = Current.ItemsSource.Where(i => i.datetime.Date.CompareTo(WeekStart) >= 0 && i.datetime.Date.CompareTo(WeekEnd) <= 0).Sum(i => i.values[0]);

            if (weekSum != 0)
            {
                NavSubtitle = $"{weekSum} {Data.UM}";
            }
            else
            {
                NavSubtitle = "No data";
            }

            titles.FadeTo(1, 200);
        }

        private async void RefreshDay(bool setChart = false)
        {
            StackLayout titles = (Page as DashboardDateTimeNavigationPage).Titles;
            await titles.FadeTo(.5, 200);
            await System.Threading.Tasks.Task.Delay(50);

            if (setChart)
            {
                UpdateSeries();
            }

            // CurrentDate is at midnight, so equality with today's date, or today minus one, picks
            // the Today or Yesterday label.
            if (CurrentDate == DateTime.Now.Date)
            {
                NavTitle = $"{AppResources.Today}, {CurrentDate.Day} {months[CurrentDate.Month]}";
            }
            else if (CurrentDate == DateTime.Now.Date.AddDays(-1))
            {
                NavTitle = $"{AppResources.Yesterday}, {CurrentDate.Day} {months[CurrentDate.Month]}";
            }
            else
            {
                NavTitle = $"{DashboardData.day_of_week[CurrentDate.DayOfWeek]}, {CurrentDate.Day} {months[CurrentDate.Month]}";
            }

            // Reads the currentDate field each time it runs, so it follows later date changes.
            Current.Filter = (list) => list.Where(i => i.datetime.Date.Equals(currentDate.Date)).ToList();
            Current.Init(new jsonChartData { datetime = CurrentDate, values = new List<double?> { 0 } });

            double? daySum = Current.ItemsSource.Where(i => i.datetime.Date.CompareTo(CurrentDate) == 0).Sum(i => i.values[0]);

            if (daySum != 0)
            {
                NavSubtitle = $"{daySum} {Data.UM}";
            }
            else
            {
                NavSubtitle = "No data";
            }

            titles.FadeTo(1, 200);
        }

        /// <summary>
        /// Clearing the only set flag is refused, but PropertyChanged is still raised so a bound
        /// control returns to selected. Setting it loads the day series, syncs TabSelected and
        /// clears the other two flags.
        /// </summary>
        public bool Tab1Selected
        {
            get { return tab1Selected; }
            set
            {
                if (value == false && !Tab2Selected && !Tab3Selected)
                {
                    OnPropertyChanged();
                    return;
                }

                // RefreshDay starts before the flag is stored, but it calls UpdateSeries only
                // after the awaited 50 ms delay, when TabSelected is already 0.
                if (tab1Selected != value && value)
                {
                    RefreshDay(true);
                }

                SetProperty(ref tab1Selected, value);
                if (tab1Selected)
                {
                    if (TabSelected != 0) TabSelected = 0;
                    // Clearing the other flags passes their guard because this flag is already
                    // true.
                    Tab2Selected = false;
                    Tab3Selected = false;
                }
            }
        }

        /// <summary>
        /// Same rules as Tab1Selected, for the week tab and index 1.
        /// </summary>
        public bool Tab2Selected
        {
            get { return tab2Selected; }
            set
            {
                if (value == false && !Tab1Selected && !Tab3Selected)
                {
                    OnPropertyChanged();
                    return;
                }

                if (tab2Selected != value && value)
                {
                    RefreshWeek(true);
                }

                SetProperty(ref tab2Selected, value);
                if (tab2Selected)
                {
                    if (TabSelected != 1) TabSelected = 1;
                    Tab1Selected = false;
                    Tab3Selected = false;
                }
            }
        }

        /// <summary>
        /// Same rules as Tab1Selected, for the month tab and index 2.
        /// </summary>
        public bool Tab3Selected
        {
            get { return tab3Selected; }
            set
            {
                if (value == false && !Tab1Selected && !Tab2Selected)
                {
                    OnPropertyChanged();
                    return;
                }

                if (tab3Selected != value && value)
                {
                    RefreshMonth(true);
                }

                SetProperty(ref tab3Selected, value);
                if (tab3Selected)
                {
                    if (TabSelected != 2) TabSelected = 2;
                    Tab1Selected = false;
                    Tab2Selected = false;
                }
            }
        }

        /// <summary>
        /// Reads tabSelected when it runs; an index outside 0–2 leaves Current unchanged.
        /// </summary>
        private void UpdateSeries()
        {
            switch (tabSelected)
            {
                case 0:
                    Current = Data.NavigationData[0];
                    break;
                case 1:
                    Current = Data.NavigationData[1];
                    break;
                case 2:
                    Current = Data.NavigationData[2];
                    break;
            }
        }
    }
}
