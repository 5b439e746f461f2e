/*
 * Runs the home screen, which turns typed text or scanned barcodes into a shared search page,
 * keeps the page behind a login popup and reacts to app-wide messages. The constructor subscribes
 * to three hub messages. "IsLogged" sets the login state and starts post-login loading.
 * "EnableBarcode" opens or closes the scan gate, and "Barcode" sends a code through EngageScan.
 * The enableBarcode flag and the view model's IsLogged and IsBusy are shared by these handlers and
 * the page events. Show and Appearing both open the login popup when no user is known.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using AlreRa.Forms.Models;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomePage : ContentPage, IHomePage, IFABPage
	{
		/// <summary>
		/// Also the BindingContext of home, so its IsBusy, IsVisible and IsLogged drive the bound
		/// UI.
		/// </summary>
		public ViewModels.HomeViewModel ViewModel { get; private set; }
        private readonly IBarcodeReaderService barcodeReader;
        private readonly LoginPopupPage _loginPopup;

        /// <summary>
        /// Static, so any code can ask the next Appearing to rebuild the title view; Appearing
        /// clears it again.
        /// </summary>
        public static bool RefreshTitleView { get; set; } = false;

		public HomePage ()
		{
			InitializeComponent ();
			home.BindingContext = ViewModel = new ViewModels.HomeViewModel ();

            barcodeReader = DependencyService.Get<IBarcodeReaderService>();

            _loginPopup = new LoginPopupPage();

            // Each subscription names SyvatecService.MessageHub as the source, so only messages
            // sent from that object reach these handlers.
            MessagingCenter.Subscribe<object, bool>(SyvatecService.MessageHub, "IsLogged", IsLoggedSubscription);
            MessagingCenter.Subscribe<object>(SyvatecService.MessageHub, "EnableBarcode", EnableBarcodeSubscription);
            MessagingCenter.Subscribe<object, string>(SyvatecService.MessageHub, "Barcode", BarcodeSubscription);
        }

        private async void BarcodeSubscription(object sender, string code)
        {
            // Scans are dropped unless EnableBarcode opened the gate and a login was reported.
            if (!enableBarcode || !ViewModel.IsLogged)
                return;

            ViewModel.IsBusy = true;

            await Task.Delay(50);

            try
            {
                // A rejected code only plays the error beep; the finally block still clears
                // IsBusy.
                if (!AlreRa.EngageScan(code, out ISearch result))
                {
                    Syvatec.Forms.Syvatec.WrongBeep.Play();
                    return;
                }

                Syvatec.Forms.Syvatec.Beep.Play();

                // Only loyalty-customer results open a page; any other accepted type beeps but
                // does nothing more.
                switch (result.Type)
                {
                    case ESearchType.LoyaltyCustomer:
                        {
                            AlreRa.CurrentLoyaltyCustomer = result as Result_LoyaltyCustomer;

                            // Clearing SearchText and Parent lets the shared search page be shown
                            // again without a leftover query or earlier parent.
                            AlreRa.SearchPage.SearchText = null;
                            AlreRa.SearchPage.Parent = null;

                            await Syvatec.Forms.Syvatec.Show(AlreRa.SearchPage);
                            break;
                        }
                }
            }
            finally
            {

                ViewModel.IsBusy = false;
            }
        }

        private void EnableBarcodeSubscription(object sender)
        {
            // Scanning is allowed only on the home tab with nothing pushed, modal or in a popup;
            // for example, an open popup sets both IsVisible and the flag to false.
            if (Flyout.TabBars.CurrentItem.Route == "home" && Shell.Current.Navigation.NavigationStack.LastOrDefault() == null && Shell.Current.Navigation.ModalStack.LastOrDefault() == null
                && Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.LastOrDefault() == null)
            {
                ViewModel.IsVisible = true;
                enableBarcode = true;
            }
            else
            {
                ViewModel.IsVisible = false;
                enableBarcode = false;
            }
        }

        /// <summary>
        /// Starts false, so scans are ignored until an EnableBarcode or IsLogged message arrives.
        /// </summary>
        private bool enableBarcode = false;

        private async void IsLoggedSubscription(object sender, bool logged)
        {
            ViewModel.IsLogged = logged;
            // Login state changes always re-enable scanning and the FAB, even for a logout, and end
            // the busy state the login popup was shown with.
            enableBarcode = true;
            ViewModel.IsBusy = false;
            ShowFAB(true);

            // On a constrained connection post-login loading is skipped. Otherwise jsonGetcdcsetup
            // loads and the AfterLoading tasks run at most two at a time, with a failure not
            // stopping the rest.
            if (logged && Syvatec.Forms.Syvatec.IsConnected != Syvatec.Forms.Syvatec.NetworkAccessEnum.ConstrainedInternet)
            {
                jsonGetcdcsetup.Load();

                await Syvatec.Forms.Syvatec.AfterLoading.ForEachAsync(async i => await i(), new AsyncParallelOptions { FailImmediately = false, MaxDegreeOfParallelism = 2 });
            }
        }
        
        private bool internal_fab_visible = false;
        /// <summary>
        /// Calls with internal_set false cannot show a FAB the page itself hid. For example, after
        /// ShowFAB(false), ShowFAB(true, false) returns at once, but ShowFAB(false, false) still
        /// fades it out.
        /// </summary>
        public void ShowFAB(bool visible, bool internal_set = true)
        {
            if (internal_set)
                internal_fab_visible = visible;
            else if (visible && !internal_fab_visible)
                return;

            if (visible)
                FAB.FadeTo(1, 200, Easing.Linear);
            else
                FAB.FadeTo(0, 200, Easing.Linear);
        }

        public async Task Show()
        {
            // Si es la pantalla actual navegará hasta el principio.
            if (Flyout.TabBars.CurrentItem.Route == "home")
            {
                // Both branches set ForceNavigateToRoot before popping. The home tab pops with
                // animation; any other tab pops silently and then switches to the home route.
                Flyout.ForceNavigateToRoot = true;
                await Shell.Current.Navigation.PopToRootAsync(true);
            }
            else // Si no lo es, navegará hasta su posición delate de todos los bloques.
            {
                Flyout.ForceNavigateToRoot = true;
                await Shell.Current.Navigation.PopToRootAsync(false);

                await Shell.Current.GoToAsync($"//main/home", false);
            }

            // A known UserInfo skips the popup even when no IsLogged message reached this page.
            if (!ViewModel.IsLogged && SyvatecService.UserInfo == null)
            {
                ShowFAB(false);
                await _loginPopup.Show();
            }
        }

        private async void ContentPage_Appearing(object sender, EventArgs e)
        {
            Shell.SetBackgroundColor(this, (Color)Syvatec.Forms.Syvatec.App.Resources["SurfacePrimary"]);
            Shell.SetForegroundColor(this, (Color)Syvatec.Forms.Syvatec.App.Resources["OnSurfacePrimary"]);
            Shell.SetTitleColor(this, (Color)Syvatec.Forms.Syvatec.App.Resources["OnSurfacePrimary"]);

            if (RefreshTitleView)
            {
                RefreshTitleView = false;

                // Clearing first makes the rebuilt title view replace the old one.
                Shell.SetTitleView(this, null);
                SetTitleView();
            }

            // Busy is set and the FAB hidden before the popup opens; the IsLogged handler later
            // clears busy and shows the FAB.
            if (!ViewModel.IsLogged && SyvatecService.UserInfo == null)
            {
                ViewModel.IsBusy = true;
                await Task.Delay(50);
                ShowFAB(false);
                await _loginPopup.Show();
            }
            else
            {
                // Coming back with user info already present counts as logged in, even if no
                // IsLogged message reached this page; a search or scan started here is over.
                ViewModel.IsLogged = true;
                ViewModel.IsBusy = false;
                DependencyService.Get<ISoftKeyboard>().Hide();
            }
        }

        private async void Entry_Completed(object sender, EventArgs e)
        {
            var entry = sender as Entry;

            entry.Unfocus();

            var _text = entry.Text;

            // The entry is emptied before the search starts; empty input triggers nothing.
            entry.Text = null;
            if (!string.IsNullOrEmpty(_text))
            {
                ViewModel.IsBusy = true;
                await Task.Delay(50);
                AlreRa.SearchPage.SearchText = _text;

                AlreRa.SearchPage.Parent = null;

                await Syvatec.Forms.Syvatec.Show(AlreRa.SearchPage);
                ViewModel.IsBusy = false;
            }
        }

        private void SfButton_Clicked(object sender, EventArgs e)
        {
            // Scans are refused while busy, and a missing reader service makes the tap do nothing.
            if (!ViewModel.IsBusy)
                barcodeReader?.Scan();
        }
        public void SetTitleView()
        {
            var label = new Label
            {
                Style = (Style)Syvatec.Forms.Syvatec.App.Resources["TITLEHOME"]
            };
            label.SetBinding(Label.TextProperty, "Title", BindingMode.Default);

            var stack = new StackLayout
            {
                Style = (Style)Syvatec.Forms.Syvatec.App.Resources["TITLEVIEWHOME"],
                Children =
                {
                    label
                }
            };
            // The styled stack is wrapped in a plain outer StackLayout to form the title view.
            Shell.SetTitleView(this, new StackLayout
            {
                Children =
                {
                    stack
                }
            });
        }
        
        public bool Updating
        {
            get => ViewModel.Updating;
            // Runs on the main thread and sets IsBusy with Updating, so an update shows the busy
            // state.
            set
            {
                Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                {
                    ViewModel.IsBusy = value;
                    ViewModel.Updating = value;
                });
            }
        }
    }
}
