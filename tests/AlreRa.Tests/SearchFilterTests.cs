using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlreRa.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

// The app tests share one process-wide app (hub, connection, UI thread), as one phone does: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 5, search: the search page's fields become the api/data filter (name and surname lk, e-mail, phone
    /// and card eq, joined with and) that the server stand-in applies to its customers.
    /// </summary>
    public class SearchFilterTests
    {
        class Shell : Application, Syvatec.Forms.IDisplay
        {
            public bool Loading { get; set; }
            public Syvatec.Forms.Syvatec.NetworkAccessEnum IsConnected { get; set; }
            public Page CurrentPage => MainPage;
            public string Name => "Test";
            public string Version => "1.0.0";
            public void ShowSplash() => MainPage = new ContentPage();
            public void StartShell() { }
        }

        class Activity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
        {
            public void Load(Application app) => LoadApplication(app);
        }

        [Fact]
        public async Task SearchFieldsBuildTheCustomerFilter()
        {
            var server = await AlreRa.Server.ServerApp.StartAsync();
            try
            {
                var host = AlreRa.Server.ServerApp.Host(server);
                XForms.Invoke(() =>
                {
                    XForms.Init(null, null);
                    if (Syvatec.Forms.Syvatec.App == null)
                    {
                        DeviceStandIn.AppDataDirectory = Path.Combine(Path.GetTempPath(), "search_" + Guid.NewGuid().ToString("N"));
                        var app = new Shell();
                        new Activity().Load(app);
                        Syvatec.Forms.Syvatec.Init(app, null);
                    }
                });
                using (var http = new HttpClient())
                {
                    var login = await http.PostAsync($"http://{host}/v2.0/execlogin.vcmd", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "v_username", "demo" }, { "v_password", "Demo1234" }, { "v_keepmeloggedin", "yes" }, { "v_environmentname", "DEMO" }
                    }));
                    var connection = SyvatecService.Connection;
                    (connection.SyvatecHost, connection.IsSecure, connection.Environment, connection.UserName, connection.Password) = (host, false, "DEMO", "demo", "Demo1234");
                    connection.AuthToken = login.Headers.GetValues("Authorization").First().Substring("Syvatec ".Length);
                }

                var search = XForms.Invoke(() => new BackdropSearchViewModel(null) { SearchName = "ari", SearchSurname = "ross", SearchCard = "2000000000015" });
                await XForms.RunOnUiThread(() => search.RefreshSearch());
                Assert.Equal(new[] { "Mario Rossi" }, search.Results.Select(i => i.Description));

                (search.SearchCard, search.SearchEmail) = (null, "anna.neri@example.com");
                await XForms.RunOnUiThread(() => search.RefreshSearch());
                Assert.Equal(0, search.ResultCount);

                (search.SearchName, search.SearchSurname, search.SearchEmail, search.SearchPhone) = (null, null, null, "+393339876543");
                await XForms.RunOnUiThread(() => search.RefreshSearch());
                Assert.Equal("Giulia Bianchi", Assert.Single(search.Results).Description);
            }
            finally
            {
                await server.StopAsync(new System.Threading.CancellationTokenSource(1000).Token);
            }
        }
    }
}
