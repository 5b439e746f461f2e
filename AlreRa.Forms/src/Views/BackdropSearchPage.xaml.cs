/*
 * Runs a search screen on a backdrop page whose settings and fields sit on a back layer while
 * results show in a list on the front. Searches reach the view model through the SearchText
 * property, the entry and button handlers, and a "RefreshSearch" message that only sets a flag so
 * that OnAppeared refreshes and rescrolls later. OnAppeared opens a loyalty customer left in
 * AlreRa.CurrentLoyaltyCustomer first, and clears it, before any pending refresh. StartUpdating
 * hides the main grid and EndUpdating fades it back in, so the two are called as a pair in that
 * order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.ListView.XForms.Control.Helpers;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Essentials;
using Backdrop = Syncfusion.XForms.Backdrop;
using Syncfusion.XForms.Buttons;
using Syncfusion.ListView.XForms;

namespace AlreRa.Forms.Views
{
    public partial class BackdropSearchPage : Backdrop.SfBackdropPage, IPageHasViewModel
    {
        /// <summary>
        /// Set by the "RefreshSearch" message and consumed, then reset, by OnAppeared; the
        /// SearchText setter clears it because that setter starts its own search.
        /// </summary>
        bool reload_results = false;
        private readonly IBarcodeReaderService barcodeReader;

        public BackdropSearchViewModel ViewModel { get; private set; }

        public BackdropSearchPage()
        {
            Title = Syvatec.Forms.Resources.AppResources.Search;

            InitializeComponent();

            ToolbarItems.Clear();


            barcodeReader = DependencyService.Get<IBarcodeReaderService>();
            BindingContext = ViewModel = new BackdropSearchViewModel(this);

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), false);

                // Screen height is in pixels, so dividing by density gives device-independent
                // units; for example 2436 / 3 = 812, and with a top inset of 44 the grid asks for
                // 812 - 104 - 44 = 664.
                var mainDisplayInfo = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                var height = mainDisplayInfo.Height / mainDisplayInfo.Density;
                
                MainGrid.HeightRequest = height - 104 - ViewModel.iOS_SafeAreaInset.Top;
            }

            // The handler does no work beyond raising the flag, so a message that arrives while
            // the page is hidden only takes effect on the next OnAppeared.
            MessagingCenter.Subscribe<object>(SyvatecService.MessageHub, "RefreshSearch", RefreshSearchSubscription);
        }

        private void RefreshSearchSubscription(object sender)
        {
            reload_results = true;
        }


        private void Tuning_Clicked(object sender, EventArgs e)
        {
            ViewModel.IsBackLayerRevealed = true;
        }

        private void Entry_Completed(object sender, EventArgs e)
        {
            ViewModel.SearchText = string.Empty;
            ViewModel.RefreshSearch();
        }

        /// <summary>
        /// Selects the whole current text, so typing replaces it; a null Text gives a selection
        /// length of 0.
        /// </summary>
        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            (sender as Entry).CursorPosition = 0;
            (sender as Entry).SelectionLength = (sender as Entry).Text?.Length ?? 0;
        }

        private void SearchByName_Completed(object sender, EventArgs e)
        {
        }

        private void SearchBySurname_Completed(object sender, EventArgs e)
        {
        }

        private void SearchByEmail_Completed(object sender, EventArgs e)
        {
        }

        private void SearchByPhone_Completed(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// When a field group becomes visible, its first child gets focus if that child is an
        /// SfTextInputLayout; any other first child is ignored through the null-conditional call.
        /// </summary>
        private void StackLayout_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var view = sender as StackLayout;
            if (e.PropertyName.Equals("IsVisible") && view.IsVisible)
            {
                (view.Children.ElementAt(0) as Syncfusion.XForms.TextInputLayout.SfTextInputLayout)?.InputView.Focus();
            }
        }


        public double GetTopIndex()
        {
            return resultsView.GetScrollView().ScrollY;
        }

        public async Task OnAppeared()
        {
            // A waiting loyalty customer wins over a pending reload, and the reload flag is left
            // set for a later appearance.
            if (AlreRa.CurrentLoyaltyCustomer != null)
            {
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                {
                    IsBusy = true;

                    await Task.Delay(50);

                    ViewModel.OpenLoyaltyCustomerPage(AlreRa.CurrentLoyaltyCustomer);
                    AlreRa.CurrentLoyaltyCustomer = null;
                });
            }
            else if (reload_results)
            {
                // Cleared before the refresh starts, so a message arriving during it schedules
                // another reload.
                reload_results = false;
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                {
                    await ViewModel.RefreshSearch();
                    
                    if (ViewModel.TopIndex.HasValue)
                    {
                        resultsView.ScrollTo(ViewModel.TopIndex.Value, true);
                    }
                    else
                    {
                        // With no saved position the list scrolls to index 1.
                        resultsView.ScrollTo(1, true);
                    }
                });
            }
        }

        public void StartUpdating()
        {
            // Sets the flag to the opposite value and straight back, so it ends unchanged while
            // each assignment still passes through the view model's setter.
            if (ViewModel.IsBackLayerRevealed)
            {
                ViewModel.IsBackLayerRevealed = false;
                ViewModel.IsBackLayerRevealed = true;
            }
            else
            {
                ViewModel.IsBackLayerRevealed = true;
                ViewModel.IsBackLayerRevealed = false;
            }

            if (MainGrid != null)
            {
                // Hidden here and faded back to full opacity over 200 ms by EndUpdating.
                MainGrid.Opacity = 0;
            }

            ViewModel.RefreshSelection();
        }

        public async void EndUpdating()
        {
            if (ViewModel.Searching)
            {
                ViewModel.IsBusy = true;
            }

            if (MainGrid != null)
            {
                await MainGrid.FadeTo(1, 200, Easing.Linear);
            }
        }

        private async void AddLoyaltyCustomer_Clicked(object sender, EventArgs e)
        {
            // Ignores taps while busy, so a double tap opens the capture screen only once.
            if (ViewModel.IsBusy)
            {
                return;
            }

            ViewModel.IsBusy = true;
            await Task.Delay(50);

            // Cleared so that OnAppeared does not reopen an earlier customer when this page shows
            // again.
            AlreRa.CurrentLoyaltyCustomer = null;
            ViewModel.DisableAppeared = true;
            AlreRa.ShowCustomerDataCapture(null);
        }

        private void EngageSearch_Clicked(object sender, EventArgs e)
        {
            Entry_Completed(null, null);
        }

        public string SearchText
        {
            get { return ViewModel.SearchText; }
            set
            {
                reload_results = false;

                // Any non-empty value hides the back layer and searches at once; an empty or null
                // value leaves SearchText null.
                ViewModel.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    ViewModel.IsBackLayerRevealed = false;
                    ViewModel.SearchText = value;
                    ViewModel.RefreshSearch();
                }
                else
                {
                    ViewModel.SearchText = null;
                }
            }
        }

        private void resultsView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (e.ItemData != null)
            {
                // Item data that is not an ISearch reaches the view model as null.
                ViewModel.EngageResultSelected(e.ItemData as ISearch);
            }
        }

        private async void bFAB_Clicked(object sender, EventArgs e)
        {
            if (ViewModel.IsBusy)
            {
                return;
            }

            // If no barcode reader service is registered, barcodeReader is null and no scan is started.
            if (barcodeReader != null)
            {
                await barcodeReader.Scan();
            }
        }
    }
}
