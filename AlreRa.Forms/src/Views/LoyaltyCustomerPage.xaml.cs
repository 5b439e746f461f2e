/*
 * Shows a loyalty customer through a view model set as the binding context, and reloads that
 * customer whenever a "RefreshLoyaltyCustomer" message arrives carrying a customer id. The
 * constructor subscribes to that message, and CheckIfClose removes the subscription while always
 * allowing the close. StartUpdating hides the main grid, and EndUpdating fades it back in before
 * refreshing the view model.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.Services;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoyaltyCustomerPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        /// <summary>
        /// Token that identifies this page's subscription, so only this page's handler is removed
        /// later; null means it is already unsubscribed.
        /// </summary>
        private object messageSubscriber;
        public LoyaltyCustomerViewModel ViewModel { get; set; }

        public LoyaltyCustomerPage(Result_LoyaltyCustomer customer)
        {
            this.messageSubscriber = new object();
            InitializeComponent();

            // Set the BindingContext
            this.BindingContext = this.ViewModel = new LoyaltyCustomerViewModel(this, customer);

            MessagingCenter.Subscribe<object, string>(messageSubscriber, "RefreshLoyaltyCustomer", RefreshLoyaltyCustomerSubscription);
        }

        /// <summary>
        /// Fetches the customer by id, then clears the app-wide current loyalty customer and
        /// refreshes the bindings.
        /// </summary>
        private async void RefreshLoyaltyCustomerSubscription(object sender, string customer_id)
        {
            ViewModel.CurrentCustomer = await Services.SyvatecService.GetLoyaltyCustomer(customer_id);
            AlreRa.CurrentLoyaltyCustomer = null;
            ViewModel.Refresh();
        }

        public async Task OnAppeared()
        {
        }

        public void StartUpdating()
        {
            if (MainGrid != null)
                MainGrid.Opacity = 0;
        }
        public async void EndUpdating()
        {
            if (MainGrid != null)
                await MainGrid.FadeTo(1, 100, Easing.Linear);
            ViewModel.Refresh();
        }


        public async Task<bool> CheckIfClose()
        {
            // The unsubscribe runs on the main thread, and the null check makes a repeated close
            // request do nothing.
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                if (messageSubscriber != null)
                {
                    MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "RefreshLoyaltyCustomer");
                    messageSubscriber = null;
                }
            });
            return true;
        }
    }
}
