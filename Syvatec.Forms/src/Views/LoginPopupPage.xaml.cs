/*
 * Runs the login popup. It offers either a saved account or a user name and password form, and it
 * accepts encrypted login codes from barcode scans and NFC tags. Show loads the most recently used
 * LocalAccount from Realm, attaches the connectivity, message and NFC handlers, picks the starting
 * tab and pushes the page only when no popup is open. Decoded barcode and tag payloads go through
 * CheckLogin to the view model's EngageQRCode, and a beep reports the result. Hide and the
 * settings button detach the handlers and pop the page. CS4014 is silenced because several tasks
 * here are started without being awaited.
 */
#pragma warning disable CS4014
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.XForms.Buttons;
using System;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPopupPage : PopupPage, IFABPage
    {
        /// <summary>
        /// May be null if no implementation is registered, which is why SfButton_Clicked calls Scan
        /// with a null-conditional.
        /// </summary>
        readonly IBarcodeReaderService barcodeReader;

        public LoginViewModel ViewModel { get; private set; }

        object messageSubscriber = new object();

        public LoginPopupPage()
        {
            this.InitializeComponent();
            this.barcodeReader = DependencyService.Get<IBarcodeReaderService>();

            // The login view and ViewModel share one LoginViewModel, and it receives this page so
            // it can call back into it.
            login.BindingContext = this.ViewModel = new LoginViewModel(this);
        }

        /// <summary>
        /// Always returns true, so the back button never closes the popup; on tab 1 it only goes
        /// back to tab 0.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (ViewModel.TabSelected == 1)
            {
                ViewModel.TabSelected = 0;
            }
            return true;
        }

        /// <summary>
        /// Remembers the visibility the page last set itself, so calls from outside cannot bring
        /// back a FAB the page has hidden.
        /// </summary>
        bool internal_fab_visible;

        public void ShowFAB(bool visible, bool internal_set = true)
        {
            if (internal_set)
            {
                internal_fab_visible = visible;
            }
            else
            {
                // If the page hid the FAB, an outside ShowFAB(true, false) returns here, while an
                // outside ShowFAB(false, false) still fades it out and leaves the flag unchanged.
                if (visible && !internal_fab_visible)
                {
                    return;
                }
            }

            if (visible)
            {
                // The 200 ms fades are not awaited, so ShowFAB returns before the animation ends.
                FAB.FadeTo(1, 200, Easing.Linear);
            } else
            {
                FAB.FadeTo(0, 200, Easing.Linear);
            }
        }

        public async Task Show()
        {
            ViewModel.Refresh();

            // Any password typed earlier is cleared each time the popup is shown.
            if (!String.IsNullOrEmpty(ViewModel.Password.Value))
            {
                ViewModel.Password.Clear();
            }

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            Syvatec.RealmDB(realm =>
            {
                // The account with the latest LastLogin is preselected; with no stored accounts,
                // CurrentUser is null and the form tab is used.
                var last = realm.All<LocalAccount>().OrderByDescending(i => i.LastLogin).FirstOrDefault();
                if (last != null)
                {
                    ViewModel.CurrentUser = last;
                    ViewModel.UserName.Value = last.UserCode;
                    ViewModel.HasAccount = true;
                }
                else
                {
                    ViewModel.CurrentUser = null;
                }

            });

            ViewModel.Connection.Reload();

            // The footer follows Internet access, and Connectivity_ConnectivityChanged keeps it
            // current afterwards.
            ViewModel.ShowFooter = Connectivity.NetworkAccess == NetworkAccess.Internet;

            // Pushing and subscribing happen only when no popup is on the stack, so a second Show
            // does not stack this page twice.
            if (PopupNavigation.Instance.PopupStack.Count == 0)
            {
                // These subscriptions are keyed on messageSubscriber, and Hide and the settings button
                // unsubscribe with the same key; a different key would leave handlers attached.
                MessagingCenter.Subscribe<object, string>(messageSubscriber, "Barcode", BarcodeSubscription);
                MessagingCenter.Subscribe<object, bool>(messageSubscriber, "NFCEnabled", NFCEnabledSubscription);
                // Reads login tags while shown (Disappearing stops it); NFCEnabled only tells of later switches.
                EnableReadTag(true);

                ShowFAB(true);

                // Tab 0 is the saved account with its password entry, and tab 2 is the user name
                // form (see SetFocus).
                if (ViewModel.CurrentUser != null)
                {
                    ViewModel.TabSelected = 0;
                }
                else
                {
                    ViewModel.TabSelected = 2;
                }

                await PopupNavigation.Instance.PushAsync(this);

                // The saved account is offered the fingerprint when biometric login is set (OfferBiometricLogin).
                if (ViewModel.TabSelected == 0)
                {
                    // Setting scanning makes NFC_OnMessageReceived ignore tags while the biometric
                    // prompt is offered.
                    scanning = true;
                    OfferBiometricLogin(Task.CompletedTask);
                }
            }
        }

        private void NFCEnabledSubscription(object sender, bool isEnabled)
        {
            EnableReadTag(isEnabled);
        }

        /// <summary>
        /// Detaching each handler before attaching it keeps exactly one subscription when this is
        /// called repeatedly. On iOS the reading-session-cancelled event is also tracked. Nothing
        /// happens when NFC is not available.
        /// </summary>
        private void EnableReadTag(bool enabled)
        {
            if (NFC.IsAvailable)
            {
                if (enabled)
                {
                    NFC.OnMessageReceived -= NFC_OnMessageReceived;
                    NFC.OnMessageReceived += NFC_OnMessageReceived;
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                        NFC.OnReadingSessionCancelled += NFC_OnReadingSessionCancelled;
                    }
                }
                else
                {
                    NFC.OnMessageReceived -= NFC_OnMessageReceived;
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        NFC.OnReadingSessionCancelled -= NFC_OnReadingSessionCancelled;
                    }
                }
            }
        }

        private void NFC_OnReadingSessionCancelled(object sender, EventArgs e)
        {
            ViewModel.NfcReadingSessionCancelled();
        }

        /// <summary>
        /// Sets IsBusy and waits 50 ms before decrypting. A failed login clears IsBusy in
        /// CheckLogin, and a successful one leaves it set.
        /// </summary>
        private async void BarcodeSubscription(object sender, string code)
        {
            ViewModel.IsBusy = true;
            await Task.Delay(50);
            var json = SyvatecHelpers.Decrypt(code);
            CheckLogin(json);
        }


        /// <summary>
        /// Makes overlapping Hide calls return at once until the pop has finished.
        /// </summary>
        bool busy = false;

        public async Task Hide()
        {
            if (busy)
            {
                return;
            }
            busy = true;

            // CurrentUser is published to SyvatecService before the IsLogged message goes out, so
            // receivers see the logged user.
            SyvatecService.CurrentUser = ViewModel.CurrentUser;

            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

            MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, "IsLogged", true);
            MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
            MessagingCenter.Unsubscribe<object, bool>(messageSubscriber, "NFCEnabled");

            // Pops only when a popup is on the stack, so calling Hide on a page that was never
            // pushed does not fail.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync();
            }

            busy = false;
        }

        private void ecUserName_Completed(object sender, EventArgs e)
        {
            ecPassword.Focus();
        }

        private async void ecPassword_Completed(object sender, EventArgs e)
        {
            (sender as Entry).Unfocus();
            await ViewModel.Connect();
        }

        /// <summary>
        /// Clears the list selection, then on the main thread hides all four grids and shows and
        /// focuses only the one matching TabSelected. Any other tab value leaves every grid hidden.
        /// </summary>
        public void SetFocus()
        {
            Users.SelectedItem = null;

            Syvatec.InvokeOnMainThread(() =>
            {
                ViewModel.OnPropertyChanged("BottomMargin");
                Grid0.IsVisible = Grid1.IsVisible = Grid2.IsVisible = Grid3.IsVisible = false;

                switch (ViewModel.TabSelected)
                {
                    case 0:
                         Grid0.IsVisible = true;
                        ecPassword2.Focus();
                        break;
                    case 1:
                        Grid1.IsVisible = true; 
                        break;
                    case 2:
                        Grid2.IsVisible = true;
                        ecUserName.Focus();
                        break;
                    case 3:
                        Grid3.IsVisible = true;
                        ecEmail.Focus();
                        break;
                }
            });
        }

        /// <summary>
        /// On tab 3 the reset command is re-evaluated on every change. Elsewhere the login command
        /// is re-evaluated only when the text goes between empty and non-empty: "" to "a" or "a" to
        /// "" triggers it, "a" to "ab" does not. A null text counts as length 0.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ViewModel.TabSelected == 3)
            {
                ViewModel.ResetPasswordCommand.ChangeCanExecute();
            } else
            {
                var s = e.OldTextValue?.Length ?? 0;
                var n = e.NewTextValue?.Length ?? 0;
                if ((s == 0 && n > 0) || (s > 0 && n == 0))
                {
                    ViewModel.LoginCommand.ChangeCanExecute();
                }
            }
        }

        public void HidePassword()
        {
            this.ecPassword.IsPassword = true;
            this.ecPassword2.IsPassword = true;
        }

        /// <summary>
        /// json may be null for an empty NFC payload. On success the entries lose focus and IsBusy
        /// and scanning stay as they are. On failure both are cleared so another scan or tag can be
        /// accepted.
        /// </summary>
        private void CheckLogin(string json)
        {
            var result = ViewModel.EngageQRCode(json);
            if (result)
            {
                Syvatec.InvokeOnMainThread(() =>
                {
                    Syvatec.Beep.Play();
                    ecUserName.Unfocus();
                    ecPassword.Unfocus();
                    ecPassword2.Unfocus();
                });
            }
            else
            {
                scanning = false;
                ViewModel.IsBusy = false;
                Syvatec.InvokeOnMainThread(() => { Syvatec.WrongBeep.Play(); });
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // The value is read on the event's thread, and only the property update is marshalled
            // to the main thread.
            var wifi = e.NetworkAccess == NetworkAccess.Internet;

            Syvatec.InvokeOnMainThread(() =>
            {
                ViewModel.ShowFooter = wifi;
            });
        }

        /// <summary>
        /// Set during camera scans, the biometric offer and tag handling, and cleared by a failed
        /// CheckLogin or the end of NFC_OnMessageReceived.
        /// </summary>
        bool scanning;

        private async void NFC_OnMessageReceived(object sender, NFC_TagInfo tagInfo)
        {
            // Tags that arrive during another scan or while busy are dropped, not queued.
            if (scanning || ViewModel.IsBusy)
            {
                return;
            }
            scanning = true;
            ViewModel.IsBusy = true;
            await Task.Delay(50);
            var json = tagInfo.Payload != null ? SyvatecHelpers.Decrypt(tagInfo.Payload) : null;
            CheckLogin(json);
            // Cleared after CheckLogin whatever the result, so later tags are accepted again.
            scanning = false;
        }

        private void SfButton_Clicked(object sender, EventArgs e)
        {
            // The scan result comes back through the "Barcode" message, and tags are ignored until
            // CheckLogin fails.
            scanning = true;
            barcodeReader?.Scan();
        }

        private void PopupPage_Disappearing(object sender, EventArgs e)
        {
            // Disappearing is where NFC reading stops, including when the page closes through the
            // settings path.
            EnableReadTag(false);
        }

        private async void ecEmail_Completed(object sender, EventArgs e)
        {
            (sender as Entry).Unfocus();
            await ViewModel.ResetPassword();
        }

        private void SfButton_Clicked_1(object sender, EventArgs e)
        {
            ViewModel.TabSelected = 1;
        }

        bool showing = false;

        /// <summary>
        /// The showing flag blocks repeated taps. After delays of 50 ms and 200 ms, the main thread
        /// detaches the same handlers as Hide, but without setting CurrentUser or sending IsLogged.
        /// It then opens SettingsPage modally and pops this popup once that task completes.
        /// </summary>
        private async void SfButton_Clicked_2(object sender, EventArgs e)
        {
            if (showing)
            {
                return;
            }
            showing = true;

            ViewModel.IsBusy = true;
            await Task.Delay(50);
            Task.Run(async () =>
            {
                await Task.Delay(200).ContinueWith((f) =>
                {
                    Syvatec.InvokeOnMainThread(async () =>
                    {
                        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

                        MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
                        MessagingCenter.Unsubscribe<object, bool>(messageSubscriber, "NFCEnabled");

                        await Syvatec.ShowModal(new NavigationPageEx(new SettingsPage(false)));

                        await PopupNavigation.Instance.PopAsync(true);
                        showing = false;
                        ViewModel.IsBusy = false;
                    });
                });
            });
        }

        private void ListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // After a 10 ms delay the selection is applied on the main thread. A null item goes to
            // the form tab 2, and any account goes to tab 0 with that account selected.
            Task.Delay(10).ContinueWith((i) =>
            {
                Syvatec.InvokeOnMainThread(() =>
                {
                    ViewModel.CurrentUser = e.ItemData as LocalAccount;
                    ViewModel.TabSelected = e.ItemData == null ? 2 : 0;
                    ViewModel.ShowUsers = false;
                });
            });
        }

        /// <summary>
        /// Set while swiping and read once the swipe ends.
        /// </summary>
        bool delete = false;

        private void ListView_Swiping(object sender, Syncfusion.ListView.XForms.SwipingEventArgs e)
        {
            // Becomes true once the offset reaches SwipeWidthAction and turns false again if the
            // swipe is pulled back below it.
            this.delete = e.SwipeOffSet >= ViewModel.SwipeWidthAction;
        }

        private async void ListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            var listView = sender as Syncfusion.ListView.XForms.SfListView;

            // The swipe is reset and the flag cleared before the account is removed, so the next
            // swipe starts fresh.
            if (delete)
            {
                delete = false;
                listView.ResetSwipe(false);
                ViewModel.IsBusy = true;
                await Task.Delay(50);
                ViewModel.Remove((LocalAccount)e.ItemData);
            }
            else
            {
                // A short swipe is held at 56, so an offset of 80 ends at 56.
                if (e.SwipeOffset > 56)
                {
                    e.SwipeOffset = 56;
                }
            }
        }
    }
}
