/*
 * Code-behind for a page that binds an InformationViewModel, fills a module list through a row
 * template, turns on extra options after rapid logo taps, and refreshes the view model's options
 * when a "ConnectivityStatus" message arrives. The message subscription is made in the constructor
 * and removed in CheckIfClose. StartUpdating hides the main grid and EndUpdating fades it back in
 * over 200 ms, so they are used as a pair.
 */
using System;
using System.Threading.Tasks;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using NetworkAccessEnum = global::Syvatec.Forms.Syvatec.NetworkAccessEnum;

namespace Syvatec.Forms.Views
{
#pragma warning disable
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        public InformationViewModel ViewModel { get; private set; }
        /// <summary>
        /// Counts consecutive logo taps and is reset to zero by tapResetTimer.
        /// </summary>
        int logoTapCount;

        System.Timers.Timer tapResetTimer;

        /// <summary>
        /// Private token object, so this page's subscription can be removed later without touching
        /// other subscribers.
        /// </summary>
        object messageSubscriber;
        public InformationPage()
        {
            messageSubscriber = new object();

            InitializeComponent();
            BindingContext = ViewModel = new InformationViewModel(this);
            BindableLayout.SetItemTemplate(ModuleList, new DataTemplate(() => new ModuleRowTemplate { parentValues = new object[] { this } }.LoadDataTemplate()));

            tapResetTimer = new System.Timers.Timer(1000.0d)
            {
                Enabled = false,
                AutoReset = false
            };

            tapResetTimer.Elapsed += (s, e) => { logoTapCount = 0; };

            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) =>
            {
                // Restarting the one-shot timer on each tap means the count survives only while
                // taps are under a second apart. For example, four quick taps bring the count to
                // 4, which is above 3 and sets ShowEasterEggs.
                tapResetTimer.Stop();
                logoTapCount++;

                if (logoTapCount > 3)
                {
                    ViewModel.ShowEasterEggs = true;
                }
                tapResetTimer.Start();
            };
            logo.GestureRecognizers.Add(tapGesture);

            MessagingCenter.Subscribe<Object, NetworkAccessEnum>(
                messageSubscriber, "ConnectivityStatus", ConnectivityStatusSubscription);
        }

        private void ConnectivityStatusSubscription(object sender, NetworkAccessEnum status)
        {
            ViewModel.RefreshOptions();
        }
        public async Task OnAppeared()
        {

        }

        public void StartUpdating()
        {
            if (MainGrid != null)
            {
                MainGrid.Opacity = 0f;
            }
        }

        public async void EndUpdating()
        {
            if (MainGrid != null)
            {
                await MainGrid.FadeTo(1.00f, 200, Easing.Linear);
            }
        }

        public async Task<bool> CheckIfClose()
        {

            MessagingCenter.Unsubscribe<Object, NetworkAccessEnum>(
                messageSubscriber, "ConnectivityStatus");
            // Closing is always allowed once the subscription is removed.
            return true;
        }
    }
}
