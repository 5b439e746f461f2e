/*
 * Shows a message with a progress bar as a popup: construct it with the message, await Show,
 * report fractions through SetProgress, then await Hide.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;
using Syvatec;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatingDBPage : PopupPage
    {
        public UpdatingDBPage(string message)
        {
            InitializeComponent();

            Message.Text = message;
        }

        public async Task Show()
        {
            await PopupNavigation.Instance.PushAsync(this, true);
        }

        public async Task Hide()
        {
            // Pops the topmost popup, animated.
            await PopupNavigation.Instance.PopAsync(true);
        }

        public void SetProgress(double progress)
        {
            Syvatec.InvokeOnMainThread(() =>
            {
                // The first call turns an indeterminate bar into a fixed 0 to 1 range, so progress
                // is a fraction, e.g. 0.25 for a quarter done.
                if (progressBar.IsIndeterminate)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Minimum = 0;
                    progressBar.Maximum = 1;
                }

                progressBar.Progress = progress;
            });
        }
    }
}
