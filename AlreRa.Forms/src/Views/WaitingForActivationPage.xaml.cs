/*
 * Shows customer activation tokens and lets the user pick one to fill in an activation form. Taps,
 * text and chip changes, pull-to-refresh and page appearance are all passed on to a view model
 * that the constructor creates. The view model is the binding context and also receives the chip
 * group and the activation layout. Closing the page is refused while a token is selected; the page
 * refreshes and clears the selection instead. StartUpdating hides the main grid, and EndUpdating
 * fades it back in over 100 ms.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlreRa.Forms.Models;
using AlreRa.Forms.ViewModels;
using Syvatec.Forms;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syncfusion.ListView.XForms;
using Syncfusion.XForms.Buttons;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingForActivationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        private WaitingForActivationViewModel ViewModel { get; set; }

        public WaitingForActivationPage()
        {
            InitializeComponent();

            Title = global::AlreRa.Forms.Resources.AppResources.CustomerWaitingForDoubleOptin;
            // The view model gets a reference to this page, and the binding context and the
            // private property point to the same instance.
            BindingContext = ViewModel = new WaitingForActivationViewModel( this );
            ViewModel.AddActivationLayout( chipGroup, ActivateLayout );
        }

        public async Task<bool> CheckIfClose()
        {
            // Returning false cancels the close. The reset is queued and runs after a 50 ms delay
            // on the main thread, so this method returns before the refresh and clearing finish.
            if( ViewModel.HasCurrentToken ) {
                Task.Run( async () => {
                    await Task.Delay( 50 );

                    Syvatec.Forms.Syvatec.InvokeOnMainThread( async () => {
                        // IsBusy stays true while the data reloads, and the token is cleared only
                        // after Refresh completes.
                        ViewModel.IsBusy = true;
                        await Task.Delay( 50 );

                        await ViewModel.Refresh();
                        ViewModel.CurrentToken = null;

                        ViewModel.IsBusy = false;
                    } );
                } );

                return false;
            }

            return true;
        }

        public async void EndUpdating()
        {
            if( MainGrid != null ) {
                await MainGrid.FadeTo( 1d, 100, Easing.Linear );
            }
        }

        public async Task OnAppeared()
        {
            await ViewModel.Refresh();
        }

        public void StartUpdating()
        {
            if( MainGrid != null ) {
                MainGrid.Opacity = 0d;
            }
        }

        private void TokensView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if( e.ItemData is LoyaltyCustomerActivationToken activationToken ) {
                // Scrolls back to the origin without animation. This call is not awaited, so the
                // token is set right away.
                ActivateScroll.ScrollToAsync( 0, 0, false );
                ViewModel.CurrentToken = activationToken;
            }
        }

        private void Email_Completed(object sender, EventArgs e)
        {

        }

        private void Phone_Completed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Selects the entry's whole text on focus; null text gives a selection length of 0.
        /// </summary>
        public void AddIn_Focused(object sender, FocusEventArgs e)
        {
            ( sender as Entry ).CursorPosition = 0;
            ( sender as Entry ).SelectionLength = ( sender as Entry ).Text?.Length ?? 0;
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Validation runs only while the page is visible, so text changes made while it is
            // hidden are not validated.
            if( IsVisible ) {
                ViewModel.Validate();
            }
        }

        private async void chipGroup_SelectionChanged(object sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            await ViewModel.Validate();
        }

        private async void pullToRefresh_Refreshing(object sender, EventArgs e)
        {
            // The refresh indicator is set on before the reload and turned off after Refresh
            // returns.
            pullToRefresh.IsRefreshing = true;
            await Task.Delay( 50 );

            await ViewModel.Refresh();

            pullToRefresh.IsRefreshing = false;
        }
    }
}
