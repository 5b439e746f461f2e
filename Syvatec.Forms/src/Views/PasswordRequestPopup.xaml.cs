/*
 * Shows a password popup whose Show call waits on a completion source that Hide completes with the
 * view model's Auth value. The back button runs the cancel command instead of closing the popup
 * directly.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    /// <summary>
    /// Asks the logged user for the password again before a QR code or NFC tag with the
    /// credentials is made. Show returns once the popup is closed; ViewModel.Auth tells whether the
    /// password was right.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordRequestPopup : PopupPage
    {
        public PasswordRequestViewModel ViewModel { get; private set; }

        TaskCompletionSource<bool> closed;

        public PasswordRequestPopup()
        {
            InitializeComponent();
            BindingContext = ViewModel = new PasswordRequestViewModel(this);
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            return true;
        }

        public async Task Show()
        {
            // Each Show creates a fresh source before the push, so each call waits for its own
            // close.
            closed = new TaskCompletionSource<bool>();
            await PopupNavigation.Instance.PushAsync(this);
            await closed.Task;
        }

        public async Task Hide()
        {
            // The page is removed only while it is still on the stack, so a Hide after it was
            // popped elsewhere still completes the waiting Show.
            if (System.Linq.Enumerable.Contains(PopupNavigation.Instance.PopupStack, this))
                await PopupNavigation.Instance.RemovePageAsync(this);
            // TrySetResult lets a repeated Hide pass without throwing, and closed is null if Show
            // never ran.
            closed?.TrySetResult(ViewModel.Auth);
        }

        private void PopupPage_Appearing(object sender, EventArgs e)
        {
            Syvatec.InvokeOnMainThread(() => ecPassword.Focus());
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.NextCommand.ChangeCanExecute();
        }

        private void ecPassword_Completed(object sender, EventArgs e)
        {
            if (ViewModel.NextCommand.CanExecute(null))
                ViewModel.NextCommand.Execute(null);
        }
    }
}
