/*
 * Checks that the dashboard's month view totals only the current year. A hand-built KPI tile with
 * 3 enrollments today and 5 on the same date a year earlier is shown on a new page on the UI
 * thread. The host's commands then tap it into the date navigation and its Month view. The test
 * runs inside FromHome.Run and shares the app fixture with the other collection tests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Views;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 13: the KPI tile opens the date navigation, whose month view totals that month of that year alone.
    /// </summary>
    [Collection("app")]
    public class DashboardTests
    {
        readonly AppFixture app;

        public DashboardTests(AppFixture app) { this.app = app; }

        [Fact]
        public Task DashboardMonthTotalsOnlyItsOwnYear() => FromHome.Run(app, async () =>
        {
            var today = DateTime.Today;
            // The two points share month and day but not year, so a Month total that ignored the
            // year would read 8 instead of 3.
            var days = new List<jsonChartData>
            {
                new jsonChartData { label = "now", datetime = today, values = new List<double?> { 3 } },
                new jsonChartData { label = "a year ago", datetime = today.AddYears(-1), values = new List<double?> { 5 } }
            };
            await XForms.RunOnUiThread(async () =>
            {
                // Each navigation level reuses the same points and changes only the interval.
                DashboardData Chart(string interval) => new DashboardData
                {
                    Title = "Enrollments", ChartTypeRaw = "column", AxisTypeRaw = "datetime", IntervalTypeRaw = interval, Series = new List<string> { "enrollments" }, Data = days
                };
                var tile = new DashboardData
                {
                    Title = "Enrollments", UM = "customers", Value = "3", ShowValue = true, ShowChart = true, Loading = false,
                    ChartTypeRaw = "column", AxisTypeRaw = "datetime", IntervalTypeRaw = "days", Series = new List<string> { "enrollments" }, Data = days,
                    SizeRaw = "small", NavigationRaw = "datetime", NavigationData = new List<DashboardData> { Chart("hours"), Chart("daysofweek"), Chart("days") }
                };
                tile.Init();
                await Syvatec.Forms.Syvatec.Show(new ContentPage { Title = "KPI", Content = new StackLayout { Children = { new DashboardView { BindingContext = tile } } } });
            });
            app.Run("tap Enrollments");
            // Waiting for the navigation page makes the next tap land on it rather than on the KPI
            // page.
            app.Phone.WaitFor("DashboardDateTimeNavigationPage", 10);
            var screen = app.Run("tap Month", "wait 1");
            // 3 alone shows the year-ago 5 was left out of the month.
            Assert.Contains("3 customers", screen);
        });
    }
}
