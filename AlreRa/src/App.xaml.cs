/*
 * Runs the app as the display host that the Syvatec framework drives. The constructor sets up the
 * frame library and Android lifecycle options, flags AlreRa as the main application, then passes
 * itself and the AlreRa init action to Syvatec.Init. ShowSplash shows a loading page. StartShell
 * builds a flyout from AlreRa and Syvatec menu entries plus status lights and installs it as the
 * main page. Lifecycle events are forwarded to Syvatec.
 */
using System.Linq;

using Syvatec.Forms;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific.AppCompat;
using Xamarin.Forms.Xaml;

using AlreRa.Forms;
using AlreRa.Views;

namespace AlreRa {
    public partial class App : Xamarin.Forms.Application, IDisplay {
        public bool Loading { get; set; }

        public Syvatec.Forms.Syvatec.NetworkAccessEnum IsConnected { get; set; }

        /// <summary>
        /// Returns the top of the main page's navigation stack, or MainPage itself when the stack
        /// is empty or MainPage is null.
        /// </summary>
        public Page CurrentPage { get { return Xamarin.Forms.Application.Current.MainPage?.Navigation.NavigationStack.LastOrDefault () ?? MainPage; } }
        public string Name { get { return AppInfo.Name; } }
        /// <summary>
        /// For example, VersionString "1.2" and BuildString "34" give "1.2.34".
        /// </summary>
        public string Version { get { return AppInfo.VersionString + "." + AppInfo.BuildString; } }

        /// <summary>
        /// Explicit implementation so callers holding an IDisplay can read and replace the
        /// application's MainPage.
        /// </summary>
        Page IDisplay.MainPage { get { return MainPage; } set { MainPage = value; } }

        public App () {
            InitializeComponent ();

            Sharpnado.MaterialFrame.Initializer.Initialize (false, false);
            // On Android, pausing won't raise Disappearing and resuming won't raise Appearing on
            // pages.
            Xamarin.Forms.Application.Current.On<Android> ().SendDisappearingEventOnPause (false).SendAppearingEventOnResume (false);

            // Set before Syvatec.Init, which receives AlreRa.Init as its action.
            AlreRa.Forms.AlreRa.IsMainApplication = true;
            Syvatec.Forms.Syvatec.Init (this, new System.Action[] { AlreRa.Forms.AlreRa.Init });
        }

        public void ShowSplash () { MainPage = new LoadPage (); }

        public void StartShell () {
            // An existing flyout is swapped for a blank page before the new flyout is built.
            if (MainPage is Flyout) MainPage = new Page ();

            var flyout = new Flyout ();

            AlreRa.Forms.AlreRa.AddFlyoutItem (flyout, AlreRa.Forms.FlyoutItemsEnum.Home);

            AlreRa.Forms.AlreRa.AddMenuItem (flyout, AlreRa.Forms.FlyoutMenuItemsEnum.Search);
            AlreRa.Forms.AlreRa.AddMenuItem (flyout, AlreRa.Forms.FlyoutMenuItemsEnum.CustomerDataCapture);
            AlreRa.Forms.AlreRa.AddMenuItem (flyout, AlreRa.Forms.FlyoutMenuItemsEnum.CustomerWaitingForDoubleOptin);

            Syvatec.Forms.Syvatec.AddMenuItem (flyout, Syvatec.Forms.FlyoutMenuItemsEnum.MenuSettings);
            Syvatec.Forms.Syvatec.AddMenuItem (flyout, Syvatec.Forms.FlyoutMenuItemsEnum.MenuInbox);

            AlreRa.Forms.AlreRa.AddMenuItem (flyout, AlreRa.Forms.FlyoutMenuItemsEnum.Logout);

            Syvatec.Forms.Syvatec.AddMenuItem (flyout, Syvatec.Forms.FlyoutMenuItemsEnum.MenuAbout);

            // Lights 0 to 3 show the memory, battery, storage and WebSocket states.
            flyout.SetLed (0, LedTypeEnum.Memory);
            flyout.SetLed (1, LedTypeEnum.Battery);
            flyout.SetLed (2, LedTypeEnum.Storage);
            flyout.SetLed (3, LedTypeEnum.WebSocket);

            MainPage = flyout;
            // Refresh runs after the flyout is already the main page.
            flyout.Refresh ();
        }

        /// <summary>
        /// Async void means the caller does not await this, so it returns before Syvatec.OnStart
        /// finishes.
        /// </summary>
        protected async override void OnStart () {
            base.OnStart ();
            await Syvatec.Forms.Syvatec.OnStart ();
        }

        /// <summary>
        /// Like OnStart, async void returns to the caller before Syvatec.OnSleep completes.
        /// </summary>
        protected async override void OnSleep () {
            base.OnSleep ();
            await Syvatec.Forms.Syvatec.OnSleep ();
        }

        protected async override void OnResume () {
            base.OnResume ();
            await Syvatec.Forms.Syvatec.OnResume ();
        }
    }
}
