/*
 * Popup page that hosts a login view model, forcing the view model's footer to show whenever one
 * is assigned, and dropping its reference once the popup's Closed event fires.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    /// <summary>
    /// This page is only the Popup wrapper for the Login
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPopupPage : PopupPage, IFABPage
    {
        private LoginViewModel _viewModel;

        public LoginPopupPage()
        {
            InitializeComponent();

            // Assigning null goes through the setter, which skips the footer flag, so the released
            // view model keeps its last ShowFooter value.
            Closed += (s, e) => ViewModel = null;            
        }

        public bool BlockSystemBackButton { get; set; }
        public bool HasSystemPadding => true;

        public LoginViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                if (value != null)
                    value.ShowFooter = true;
            }
        }
    }
}
