using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 3, log in: the login popup on the server stand-in, a wrong password (the server's answer
    /// shows, the popup stays), then the right one (the popup closes, the account is saved).
    /// </summary>
    public class LoginTests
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

        class Files : IFileSystemService
        {
            public string GetDocumentsFolder() => FileSystem.AppDataDirectory;
            public bool DownloadAndInstall(string apk, bool is_upgrade) => false;
            public string GetDeviceId() => "test-device";
            public void ShareCorrection() { }
        }

        [Fact]
        public async Task SavedAccountLogsInWithItsPassword()
        {
            var server = await AlreRa.Server.ServerApp.StartAsync();
            try
            {
                DeviceStandIn.AppDataDirectory = Path.Combine(Path.GetTempPath(), "login_" + Guid.NewGuid().ToString("N"));
                foreach (var (key, value) in new[] { ("SyvatecHost", AlreRa.Server.ServerApp.Host(server)), ("IsSecure", "False"), ("Environment", "DEMO"), ("StoreId", "st-001") })
                    Preferences.Set(key, value);
                XForms.Invoke(() =>
                {
                    XForms.Init(null, null);
                    DependencyService.Register<Files>();
                    var app = new Shell();
                    new Activity().Load(app);
                    Syvatec.Forms.Syvatec.Init(app, null);
                });
                SyvatecService.Connection.Reload();

                var popup = XForms.Invoke(() => new LoginPopupPage());
                await XForms.RunOnUiThread(() => popup.Show());
                Assert.Equal(2, popup.ViewModel.TabSelected);

                XForms.Invoke(() => { popup.ViewModel.UserName.Value = "demo"; popup.ViewModel.Password.Value = "wrong"; });
                var login = XForms.RunOnUiThread(() => popup.ViewModel.Connect());
                var alert = await Until(() => XForms.Dialogs.FirstOrDefault());
                Assert.Contains("Invalid", alert.Message);
                XForms.Invoke(() => alert.Answer(alert.Cancel));
                await login;
                Assert.Single(PopupNavigation.Instance.PopupStack);

                XForms.Invoke(() => popup.ViewModel.Password.Value = "Demo1234");
                await XForms.RunOnUiThread(() => popup.ViewModel.Connect());
                Assert.Empty(PopupNavigation.Instance.PopupStack);
                Assert.Equal("demo", SyvatecService.CurrentUser.UserName.ToLower());
                Assert.Equal("DEMO", Syvatec.Forms.Syvatec.RealmDB(r => r.All<LocalAccount>().Single().UserCode));
            }
            finally
            {
                await server.StopAsync(new System.Threading.CancellationTokenSource(1000).Token);
            }
        }

        static async Task<T> Until<T>(Func<T> read) where T : class
        {
            for (int i = 0; i < 100; i++) { var value = read(); if (value != null) return value; await Task.Delay(50); }
            return null;
        }
    }
}
