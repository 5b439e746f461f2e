/*
 * Shows a splash page with an image, background and version text chosen from the app's UI setup,
 * then starts the app after a timed fade. The constructor fills the bound properties, and the
 * Appearing handler runs the delayed start sequence. The Disappearing handler switches the status
 * bar color back for the next page.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace AlreRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadPage : ContentPage
    {
        public ImageSource Image { get; set; }
        public string Version { get; set; }
        public Color SplashTextColor { get; set; }
        public LoadPage()
        {
            // The status bar gets the same color as the default splash background.
            DependencyService.Get<INativeStatusBar>().ChangeColor(Color.FromHex("#092230"), false);
            InitializeComponent();
            // Produces text such as "version: 1.2.3" when the version string is "1.2" and the
            // build string is "3".
            Version = $"version: {AppInfo.VersionString}.{AppInfo.BuildString}";

            if (string.IsNullOrEmpty(Syvatec.Forms.Syvatec.UISetup.SplashImagePath))
            {
                BackgroundColor = Color.FromHex("#092230");
                Image = Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Splash");
            }
            else
            {
                if (Syvatec.Forms.Syvatec.UISetup.SplashImageIsDark)
                    BackgroundColor = (Color)Syvatec.Forms.Syvatec.App.Resources["OnBackground"];
                else
                    BackgroundColor = (Color)Syvatec.Forms.Syvatec.App.Resources["Background"];
                Image = ImageSource.FromFile(Syvatec.Forms.Syvatec.UISetup.SplashImagePath);
            }

            // Both branches read the same key, so the text color follows dark mode alone.
            SplashTextColor = Syvatec.Forms.Syvatec.UISetup.SplashImageIsDark ? (Color)Syvatec.Forms.Syvatec.App.Resources[Syvatec.Forms.Syvatec.DarkMode ? "OnBackground": "Background"] : (Color)Syvatec.Forms.Syvatec.App.Resources[Syvatec.Forms.Syvatec.DarkMode ? "OnBackground" : "Background"];
            // This is set last so that the bindings read the final property values, because the
            // properties do not raise change notifications.
            BindingContext = this;
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {

            // The continuation runs off the UI thread, so the animation and app start are sent to
            // the main thread. Each time the page appears, this sequence runs again.
            Task.Delay(1000).ContinueWith(f =>
            {
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                {
                    await lbVersion.FadeTo(0.87, 800, Easing.Linear);
                    Syvatec.Forms.Syvatec.loading.Set();
                    await Task.Delay(1000);
                    Syvatec.Forms.Syvatec.StartApp();
                });
            });
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            // Leaving the splash restores the status bar to the theme's PrimaryVariant color.
            DependencyService.Get<INativeStatusBar>().ChangeColor((Color)Syvatec.Forms.Syvatec.App.Resources["PrimaryVariant"], false);
        }
    }
}
