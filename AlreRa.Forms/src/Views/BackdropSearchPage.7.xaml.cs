/*
 * Page code-behind that clears the CustomerRegistration selection when an item is selected and
 * builds a row template for loyalty customer results. The template shows description and birthday
 * as read-only labels and lets users edit the phone number.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syvatec.Extensions.Object;
using Syvatec.Forms.Global;

using AlreRa.Data.ViewModels;
using AlreRa.Forms.ViewModels;
using AlreRa.Forms.Views.Dialogs;

using System.ComponentModel.DataAnnotations;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BackdropSearchPage 
        : Syncfusion.XForms.Backdrop.SfBackdropPage, Syvatec.Forms.ViewModels.IPageHasViewModel
    {
        private void OnRegisterItemSelected(object sender, EventArgs e) {
            CustomerRegistration.SelectedItem = null;
        }

        private static DataTemplate CreateLoyaltyCustomerTemplate() {
            // The factory runs for each realized item, so every row gets its own controls, bound
            // against that row's context.
            return new DataTemplate(() => {
                var description = new Label();
                description.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.Description));

                var phone = new Entry();
                // TwoWay pushes user edits back to the bound item's Phone property.
                phone.SetBinding(Entry.TextProperty, nameof(Result_LoyaltyCustomer.Phone), BindingMode.TwoWay);

                var birthday = new Label();
                birthday.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.BirthdayToString));

                return new StackLayout {
                    Children = { description, phone, birthday }
                };
            });
        }
    }
}
