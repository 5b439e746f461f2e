/*
 * Builds a page whose view model comes from the binding context set up by its XAML and is exposed
 * through PageViewModel. It can also build a row template that shows an icon, an email and its
 * type for each bound item.
 */
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoyaltyCustomerPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        /// <summary>
        /// Null when the XAML binding context is not a LoyaltyViewModel, because the `as` cast
        /// yields null instead of throwing.
        /// </summary>
        readonly LoyaltyViewModel _viewModel;

        public ViewModel PageViewModel => _viewModel;

        public LoyaltyCustomerPage()
        {
            InitializeComponent();
            // Reads BindingContext after InitializeComponent so that any context declared in the
            // XAML is already in place.
            _viewModel = BindingContext as LoyaltyViewModel;
        }

        Xamarin.Forms.DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                var resultLayout = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Fill, Padding = new Thickness(16, 8) };

                // The indexer looks in this page's resources and throws if ICON is missing, unlike
                // the dynamic lookups below.
                var iconLabel = new Label { Text = "\uE158", Style = (Style)this.Resources["ICON"], HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
                // A dynamic resource lets the colour follow runtime resource changes.
                iconLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                resultLayout.Children.Add(iconLabel);

                var resultDetailsLayout = new StackLayout() { Margin = new Thickness(16, 0) };

                var emailLabel = new Label { FontSize = 16 };
                // nameof keeps the binding path in step with the Result_Email property. The
                // binding resolves against each row's item.
                emailLabel.SetBinding(Label.TextProperty, nameof(Result_Email.Email));
                emailLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
                resultDetailsLayout.Children.Add(emailLabel);

                var typeLabel = new Label { FontSize = 14 };
                typeLabel.SetBinding(Label.TextProperty, nameof(Result_Email.TypeRaw));
                typeLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                resultDetailsLayout.Children.Add(typeLabel);

                resultLayout.Children.Add(resultDetailsLayout);

                return resultLayout;
            });
        }
    }
}
