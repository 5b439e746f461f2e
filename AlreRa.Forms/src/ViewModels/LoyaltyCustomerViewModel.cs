/*
 * Presents one loyalty customer and lets the user open that customer for editing.
 * EditCustomerCommand uses the Modify flag both as a reentrancy guard and as its CanExecute
 * condition. It sets the flag, refreshes CanExecute, waits briefly, passes the customer's
 * REST_data to AlreRa.Edit when HasCDCForms is true, then clears the flag and refreshes again.
 * Refresh re-raises change notices for the computed visibility properties, which raise none of
 * their own.
 */
using System;
using Forms = Xamarin.Forms;
using Syvatec.Forms.ViewModels;

namespace AlreRa.Forms.ViewModels
{
    public class LoyaltyCustomerViewModel : BaseViewModel
    {
        #region Properties

        public bool Modify = false;

        public Xamarin.Forms.Command EditCustomerCommand { get; set; }

        private bool hasCDCForms = false;
        public bool HasCDCForms
        {
            get { return hasCDCForms; }
            set { SetProperty(ref hasCDCForms, value); }
        }

        private Result_LoyaltyCustomer current;
        public Result_LoyaltyCustomer CurrentCustomer
        {
            get { return current; }
            set { SetProperty(ref current, value); }
        }

        #endregion Properties

        #region Constructors

        public LoyaltyCustomerViewModel(IPageHasViewModel page, Result_LoyaltyCustomer customer) : base(page)
        {
            CurrentCustomer = customer;

            EditCustomerCommand = new Xamarin.Forms.Command(async () =>
            {
                // A second tap that arrives while an edit is starting is turned away here, and
                // also by CanExecute once the command has been refreshed.
                if (!this.Modify)
                {
                    this.Modify = true;

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        EditCustomerCommand.ChangeCanExecute();
                    });

                    IsBusy = true;

                    await System.Threading.Tasks.Task.Delay(50);

                    if (HasCDCForms)
                    {
                        DisableAppeared = true;
                        AlreRa.Edit(CurrentCustomer.REST_data);
                    }

                    this.Modify = false;

                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                    {
                        EditCustomerCommand.ChangeCanExecute();
                    });
                }
            }, () =>
            {
                return !this.Modify && CurrentCustomer != null;
            });

            // Set after the command is built, so every instance starts with the edit path enabled
            // even though the field defaults to false.
            HasCDCForms = true;
        }

        #endregion Constructors

        /// <summary>
        /// Call this after the current customer's fields change in place, since assigning
        /// CurrentCustomer raises a notice only for that property.
        /// </summary>
        public void Refresh()
        {
            this.OnPropertyChanged(nameof(Birthday_IsVisible));
            this.OnPropertyChanged(nameof(Email_IsVisible));
            this.OnPropertyChanged(nameof(Phone_IsVisible));
            this.OnPropertyChanged(nameof(Cards_IsVisible));
        }

        /// <summary>
        /// False without a customer and when Birthday is still at its minimum value (no birthday).
        /// </summary>
        public bool Birthday_IsVisible => CurrentCustomer != null && CurrentCustomer.Birthday != DateTime.MinValue;

        public bool Email_IsVisible => !string.IsNullOrEmpty(CurrentCustomer?.Email);

        public bool Phone_IsVisible => !string.IsNullOrEmpty(CurrentCustomer?.Phone);

        /// <summary>
        /// Gives false for a null customer, a null Cards list or an empty one.
        /// </summary>
        public bool Cards_IsVisible => CurrentCustomer?.Cards != null && CurrentCustomer.Cards.Count > 0;
    }
}
