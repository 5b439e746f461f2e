/*
 * Supplies part of a backdrop search page: a list-cell template built in code that shows a loyalty
 * customer's description, phone and birthday text, and tap handlers that copy a tapped gesture's
 * parameter into the view model's search field.
 */
using System;

using Syvatec.Forms.ViewModels;
using Syvatec;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlreRa.Forms.ViewModels;

namespace AlreRa.Forms.Views 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Views\\BackdropSearchPage.xaml")]
    public partial class BackdropSearchPage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel {

        private static DataTemplate CreateCustomerItemTemplate() {
            // The factory runs for each realized cell, so every cell gets its own three labels,
            // bound by property name to that row's BindingContext.
            return new DataTemplate(() => {
                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.Description));

                var phoneLabel = new Label();
                phoneLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.Phone));

                var birthdayLabel = new Label();
                birthdayLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.BirthdayToString));

                return new ViewCell {
                    View = new StackLayout {
                        Children = { descriptionLabel, phoneLabel, birthdayLabel }
                    }
                };
            });
        }

        private void OnSearchCustomerPhoneNumberTapped(object sender, TappedEventArgs e) {
            // The tap gesture's parameter must be a string or null, since any other type makes
            // this cast throw.
            ViewModel.SearchCustomerPhoneNumber = (string)e.Parameter;
        }

        private void OnSearchCustomerBirthdayTapped(object sender, TappedEventArgs e) {
            // A null parameter becomes an empty nullable, so null is assigned below. A
            // non-DateTime value throws, and "d" formats a real date in the current culture's
            // short pattern.
            var birthday = (DateTime?)(e.Parameter);
            ViewModel.SearchCustomerPhoneNumber = birthday.HasValue ? birthday.Value.ToString("d") : null;
        }

    }
}
