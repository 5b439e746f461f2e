using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using AlreRa.Droid.Drivers;
using AlreRa.Droid.Services;

namespace AlreRa.Droid
{
    [Activity(Label = "AlreRa", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        public static MainActivity Current { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Current = this;
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            DependencyService.Register<IFileSystemService, FileSystemService>();
            DependencyService.Register<IMemoryService, MemoryService>();
            DependencyService.Register<INotificationService, NotificationService>();
            DependencyService.Register<ITextMeterService, TextMeterService>();
            DependencyService.Register<IThemeChangerService, ThemeChangerService>();
            DependencyService.Register<ISoftKeyboard, SoftKeyboardService>();
            DependencyService.Register<INativeStatusBar, NativeStatusBarService>();
            RegisterBarcodeReader();
            MessagingCenter.Subscribe<object>(SyvatecService.MessageHub, "RealoadBarcodeReader", sender => RegisterBarcodeReader());

            var app = new App();
            // The setup that App loads may carry a Scandit licence.
            RegisterBarcodeReader();
            LoadApplication(app);
        }

        /// <summary>
        /// Scandit when the setup carries its Android licence, else the device's own scanner (Honeywell, Zebra), else the camera;
        /// once the app exists the reader is started and what it reads goes out as the "Barcode" message the pages listen to.
        /// </summary>
        async void RegisterBarcodeReader()
        {
            string manufacturer = DeviceInfo.Manufacturer ?? "";
            if (!string.IsNullOrEmpty(Syvatec.Forms.Syvatec.ScanditSetup?.ScanditLicense_Android))
                Use<BarcodeReader_Scandit>();
            else if (manufacturer.StartsWith("Honeywell", StringComparison.OrdinalIgnoreCase))
                Use<BarcodeReader_Honeywell>();
            else if (manufacturer.StartsWith("Zebra", StringComparison.OrdinalIgnoreCase))
                Use<BarcodeReader_Zebra>();
            else
                Use<BarcodeReader_InternalCamera>();

            var reader = DependencyService.Get<IBarcodeReaderService>();
            reader.DataReady -= Reader_DataReady;
            reader.DataReady += Reader_DataReady;
            // Its scan page takes the app's styles, so it starts once the app is made.
            if (Xamarin.Forms.Application.Current != null && await reader.Init())
                await reader.Start(false);
        }

        /// <summary>Registering again would make a new reader while the pages hold the one they got.</summary>
        static void Use<TReader>() where TReader : class, IBarcodeReaderService
        {
            if (!(DependencyService.Get<IBarcodeReaderService>() is TReader))
                DependencyService.Register<IBarcodeReaderService, TReader>();
        }

        void Reader_DataReady(object sender, DataReaderEventArgs e) =>
            MessagingCenter.Send<object, string>(SyvatecService.MessageHub, "Barcode", e.Data);

        public void ApplyTheme(bool DarkMode)
        {
            Xamarin.Forms.Application.Current.UserAppTheme = DarkMode ? OSAppTheme.Dark : OSAppTheme.Light;
        }

        /// <summary>
        /// An open popup gets the back key first: it closes unless it handles the key itself.
        /// </summary>
        public override async void OnBackPressed()
        {
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup == null)
                base.OnBackPressed();
            else if (!popup.SendBackButtonPressed())
                await PopupNavigation.Instance.PopAsync();
        }
    }
}
