using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.Content.PM;
using Honeywell.AIDC.CrossPlatform;
using Symbol.XamarinEMDK;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;
using Hub = Syvatec.Forms.Syvatec;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 15: the Android head's services as MainActivity registers them (documents folder, device id, memory LED,
    /// toasts, text measuring, theme), the upgrade offered at login, and the device barcode readers (Honeywell, Zebra)
    /// chosen by MainActivity from the device's maker and reaching Home through 004's drivers.
    /// </summary>
    [Collection("app")]
    public class AndroidServicesTests
    {
        readonly AppFixture app;

        public AndroidServicesTests(AppFixture app) { this.app = app; }

        [Fact]
        public Task ServicesRegisteredByMainActivityWork() => FromHome.Run(app, async () =>
        {
            var files = DependencyService.Get<IFileSystemService>();
            Assert.False(string.IsNullOrEmpty(files.GetDeviceId()));
            Assert.Equal(files.GetDeviceId(), files.GetDeviceId());
            Assert.True(Directory.Exists(files.GetDocumentsFolder()));

            // Opening the menu reads the memory status into the memory LED.
            var led = new[] { Flyout.ViewModel.Led_1, Flyout.ViewModel.Led_2, Flyout.ViewModel.Led_3, Flyout.ViewModel.Led_4 }.First(l => l?.LedType == LedTypeEnum.Memory);
            led.Status = Color.Gray;
            app.Run("menu");
            Assert.Contains(led.Status, new[] { Color.Green, Color.Orange, Color.Red });
            app.Run("back");

            DependencyService.Get<INotificationService>().Show("Tables updated");
            Assert.Contains("toast: Tables updated", app.Run("screen"));

            var meter = DependencyService.Get<ITextMeterService>();
            double oneLine = meter.MeasureTextSize("Mario Rossi", 300, 40);
            Assert.True(oneLine > 0);
            Assert.True(meter.MeasureTextSize("Mario Rossi, Via Dante 1, 20121 Milano, Italy", 300, 40) >= 3 * oneLine);

            var theme = DependencyService.Get<IThemeChangerService>();
            try
            {
                theme.ApplyTheme(true);
                app.Run("screen");
                Assert.True(XForms.Invoke(() => Hub.DarkMode));
                theme.ApplyTheme(false);
                app.Run("screen");
                Assert.False(XForms.Invoke(() => Hub.DarkMode));
            }
            finally { XForms.Invoke(() => Xamarin.Forms.Application.Current.UserAppTheme = OSAppTheme.Unspecified); }
            await Task.CompletedTask;
        });

        /// <summary>A login with the store chosen (as a new login after a logout) sends the device id; an upgrade the server offers is downloaded and installed.</summary>
        [Fact]
        public Task LoginSendsTheDeviceIdAndAnOfferedUpgradeIsInstalled() => FromHome.Run(app, async () =>
        {
            var apk = new byte[4096];
            new Random(15).NextBytes(apk);
            int before;
            lock (PackageInstaller.Requests) before = PackageInstaller.Requests.Count;
            app.State.OfferUpgrade("9.0.0", apk);
            bool storeSet = false;
            try
            {
                string store;
                lock (app.State.Lock) store = (string)app.State.Stores[0]["id"];
                var login = XForms.RunOnUiThread(async () =>
                {
                    if (storeSet = Preferences.Get("StoreId", null) == null) Preferences.Set("StoreId", store);
                    Preferences.Set("AuthToken", null);
                    SyvatecService.Connection.Reload();
                    if (await SyvatecService.LoginAsync(ex => { }, SyvatecService.Connection)) SyvatecService.Connection.Update();
                });
                // An unexpected alert would hold the login: fail (Back answers it) rather than hang.
                Assert.True(await Task.WhenAny(login, Task.Delay(30000)) == login, app.Phone.Screen());
                Assert.True(app.State.Devices.ContainsKey(DependencyService.Get<IFileSystemService>().GetDeviceId()));
                var screen = app.Phone.WaitFor("Version 9.0.0 is available", 15);
                Assert.Contains("Version 9.0.0 is available", screen);
                app.Run("answer Install");
                for (int i = 0; i < 20 && PackageInstaller.Requests.Count == before; i++) app.Run("wait 0.5");
                InstallRequest request;
                lock (PackageInstaller.Requests) request = PackageInstaller.Requests.Skip(before).Single();
                Assert.Equal(apk, File.ReadAllBytes(request.PackageFile));
            }
            finally
            {
                lock (app.State.Lock) app.State.Upgrade = new JsonObject { ["toupgrade"] = "0", ["version"] = "", ["apk"] = "" };
                XForms.Invoke(() => { Hub.HomePage.Updating = false; if (storeSet) { Preferences.Set("StoreId", null); SyvatecService.Connection.Reload(); } });
                app.Run("wait 2");
            }
        });

        /// <summary>
        /// The phone turns out to be a Honeywell, then a Zebra: MainActivity picks the reader again (the app's own
        /// "RealoadBarcodeReader" message) and the device's scanner reading a card opens its customer on Home.
        /// </summary>
        [Fact]
        public Task HoneywellAndZebraScansOpenTheCustomerOnHome() => FromHome.Run(app, async () =>
        {
            var camera = XForms.Invoke(() => DependencyService.Get<IBarcodeReaderService>());
            string maker = DeviceStandIn.Manufacturer;
            try
            {
                foreach (var (device, read) in new (string, Func<string, bool>)[] { ("Honeywell", HoneywellStandIn.Read), ("Zebra Technologies", ZebraStandIn.Read) })
                {
                    DeviceStandIn.Manufacturer = device;
                    HoneywellStandIn.HasScanner = ZebraStandIn.HasEmdk = true;
                    XForms.Invoke(() => MessagingCenter.Send<object>(SyvatecService.MessageHub, "RealoadBarcodeReader"));
                    app.Run("wait 0.5");
                    Assert.Equal(device.Split(' ')[0], XForms.Invoke(() => DependencyService.Get<IBarcodeReaderService>().Name));
                    Assert.True(read("2000000000015"), device + " reader is not reading");
                    var screen = app.Phone.WaitFor("LoyaltyCustomerPage", 10);
                    Assert.Contains("Mario Rossi", screen);
                    for (int i = 0; i < 3 && !app.Phone.Screen().Split('\n')[0].Contains("(HomePage)"); i++) app.Run("back");
                    await XForms.RunOnUiThread(() => DependencyService.Get<IBarcodeReaderService>().Stop());
                }
            }
            finally
            {
                DeviceStandIn.Manufacturer = maker;
                HoneywellStandIn.HasScanner = ZebraStandIn.HasEmdk = false;
                XForms.Invoke(() => DependencyService.RegisterSingleton(camera));
            }
        });
    }
}
