/*
 * Shows and hides one popup page on the popup navigation stack, and tracks whether it is open so
 * that repeated Show or Hide calls do nothing. Show and Hide change IsOpen inside a lock, then
 * push or pop the page through Syvatec.InvokeOnMainThreadAsync only if their own call changed it.
 * The button handler sets Cancel before hiding, so a caller can read it after the popup closes.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingNFCPopup : PopupPage
    {
        /// <summary>
        /// Static, so the open-state check is serialized across every instance of this popup.
        /// </summary>
        static object
            lock_obj = new object();

        public bool
            Cancel { get; private set; }
        public bool
            IsOpen { get; private set; }

        public WaitingNFCPopup ()
        {
            InitializeComponent ();
            BindingContext = this;

            var tapGestureRecognizer = new TapGestureRecognizer ();
            tapGestureRecognizer.Tapped += (s, e) => { };
            MainGrid.GestureRecognizers.Add (tapGestureRecognizer);
            tapGestureRecognizer = new TapGestureRecognizer ();
            tapGestureRecognizer.Tapped += (s, e) => { };
            MainFrame.GestureRecognizers.Add (tapGestureRecognizer);
        }

        public async Task Show ()
        {
            var isOpen = false;

            // The local flag records whether this call made the change, so the await runs outside
            // the lock; two concurrent Show calls push only once.
            lock (lock_obj)
            {
                if (!IsOpen)
                {
                    IsOpen = true;
                    isOpen = true;
                }
            }

            if (isOpen)
            {
                Cancel = false;

                await Syvatec.InvokeOnMainThreadAsync (async () =>
                {
                    await PopupNavigation.Instance.PushAsync (this);
                });
            }
        }

        public async Task Hide ()
        {
            var isOpen = false;

            lock (lock_obj)
            {
                if (IsOpen)
                {
                    IsOpen = false;
                    isOpen = true;
                }
            }

            if (isOpen)
            {
                await Syvatec.InvokeOnMainThreadAsync (async () =>
                {
                    await PopupNavigation.Instance.PopAsync ();
                });
            }
        }

        async void SfButton_Clicked (System.Object sender, System.EventArgs e)
        {
            // Set before Hide, so Cancel is already true when the pop completes.
            Cancel = true;

            await Hide ();
        }

        public void Reset ()
        {
            Cancel = false;
        }
    }
}
