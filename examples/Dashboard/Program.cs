// Example for add-ins: the app runs on the phone stand-in (stubs/AndroidHost) and logs in to the server (the server
// stand-in in process, or the one at --server <url>); then, as an add-in's home page would, it reads a month of the
// "enrollments" board with SyvatecService.RetrieveBoardData, shows the KPI tile (DashboardView) and taps it: the
// DashboardDateTimeNavigationPage's day, week and month views are printed by the host's screen printer.
//   dotnet run --project examples/Dashboard -- [--server http://127.0.0.1:5080 --store <store id>] [--date 2024-05-20]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidHost;
using AlreRa.Server;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Forms;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Examples
{
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            string url = null, store = null;
            var date = DateTime.Today;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--server") url = args[i + 1];
                else if (args[i] == "--store") store = args[i + 1];
                else if (args[i] == "--date") date = DateTime.ParseExact(args[i + 1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            var server = url == null ? await ServerApp.StartAsync() : null;
            var host = url == null ? ServerApp.Host(server) : new Uri(url).Authority;
            if (store == null) lock (ServerApp.State(server ?? throw new ArgumentException("--store <id> is needed with --server")).Lock) store = (string)ServerApp.State(server).Stores[0]["id"];
            bool secure = url != null && url.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

            // The phone's saved settings point at the server, as Settings saves them.
            var data = Path.Combine(Path.GetTempPath(), "alrera-dashboard-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "preferences.json"), $"{{\"SyvatecHost\":\"{host}\",\"IsSecure\":\"{secure}\",\"Environment\":\"DEMO\",\"StoreId\":\"{store}\"}}");
            var phone = Phone.Boot(data, "camera");
            try
            {
                phone.WaitFor("LoginPopupPage", 20);
                phone.Run("type ecUserName demo");
                phone.Run("type ecPassword Demo1234");
                for (int i = 0; i < 40 && phone.Screen().Contains("LoginPopupPage"); i++) phone.Run("wait 0.5");
                if (phone.Screen().Contains("LoginPopupPage")) { Console.Error.WriteLine("login failed:\n" + phone.Screen()); return 1; }

                // The add-in: one board request per day of the month (every hour of the day).
                var month = new DateTime(date.Year, date.Month, 1);
                var hourly = new List<jsonChartData>();
                var daily = new List<jsonChartData>();
                for (var day = month; day.Month == month.Month; day = day.AddDays(1))
                {
                    jsonBoardsdata[] boards = null;
                    var at = day.AddHours(23);
                    await XForms.RunOnUiThread(async () => boards = await SyvatecService.RetrieveBoardData("enrollments", null, null, at));
                    var rows = boards?.FirstOrDefault()?.data ?? new jsonBoarddata[0];
                    hourly.AddRange(rows.Select(r => new jsonChartData { label = r.keys[0], datetime = day.AddHours(r.key_hash), values = new List<double?> { r.values[0] } }));
                    daily.Add(new jsonChartData { label = day.Day.ToString(), datetime = day, values = new List<double?> { rows.Sum(r => r.values[0] ?? 0) } });
                }

                await XForms.RunOnUiThread(async () =>
                {
                    DashboardData Chart(string interval, List<jsonChartData> points) => new DashboardData
                    {
                        Title = "Enrollments", ChartTypeRaw = "column", AxisTypeRaw = "datetime", IntervalTypeRaw = interval, Series = new List<string> { "enrollments" }, Data = points
                    };
                    var tile = new DashboardData
                    {
                        Title = "Enrollments", Subtitle = month.ToString("MMMM yyyy", CultureInfo.InvariantCulture), UM = "customers",
                        Value = daily.Sum(d => d.values[0]).ToString(), ShowValue = true, ShowChart = true, Loading = false,
                        ChartTypeRaw = "column", AxisTypeRaw = "datetime", IntervalTypeRaw = "days", Series = new List<string> { "enrollments" }, Data = daily,
                        SizeRaw = "small", NavigationRaw = "datetime",
                        NavigationData = new List<DashboardData> { Chart("hours", hourly), Chart("daysofweek", daily), Chart("days", daily) }
                    };
                    tile.Init();
                    await Syvatec.Forms.Syvatec.Show(new ContentPage { Title = "KPI", Content = new StackLayout { Padding = 8, Children = { new DashboardView { BindingContext = tile } } } });
                });

                Show(phone, "screen", "the tile (" + month.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ")");
                Show(phone, "tap Enrollments", "tap the tile: the day view opens on today");
                // Month view, then Previous back to the chosen month; a day of the calendar opens that day.
                int months = (DateTime.Today.Year - month.Year) * 12 + DateTime.Today.Month - month.Month;
                phone.Run("tap Month");
                for (int i = 0; i < Math.Abs(months); i++) phone.Run(months > 0 ? "tap U+E5CB" : "tap U+E5CC");
                Show(phone, "screen", "the month");
                Show(phone, "tap " + date.Day, "tap day " + date.Day + " of the calendar: its day view");
                Show(phone, "tap Week", "its week");
                Show(phone, "tap U+E5CB", "the week before");
                return 0;
            }
            finally
            {
                phone.Dispose();
                if (server != null) await server.StopAsync();
            }
        }

        static void Show(Phone phone, string command, string caption)
        {
            Console.WriteLine($"--- {caption}: > {command}");
            Console.WriteLine(phone.Run(command));
        }
    }
}
