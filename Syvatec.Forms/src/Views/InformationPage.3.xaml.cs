/*
 * Binds the page to the shared logon view model when no binding context is set, then counts
 * carousel index changes to reveal easter eggs after more than three changes in quick succession.
 */
using System;
using System.Timers;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        private int counter = 0;
        private Timer timer;

        public InformationPage()
        {
            if (BindingContext == null)
            {
                BindingContext = VibeDatabase.LogonViewModel;
            }

            ViewModel.NavigationContext = this;
            ViewModel.ConfigureCommands();
            #region EasterEggs
            // 1000 * 30 = 30000 ms, a 30-second window.
            timer = new Timer(1000 * 30);

            timer.Elapsed += Timer_Elapsed;



            InitializeComponent();
            // Must follow InitializeComponent, which creates mainCarousel.
            mainCarousel.ListView.ListViewLayout.IndexChanged += ListViewLayout_IndexChanged;
            #endregion
        }
        private void Timer_Elapsed(object s, ElapsedEventArgs e)
        {
            // Thirty seconds without an index change clears the streak.
            counter = 0;

        }

        private void ListViewLayout_IndexChanged(object sender, EventArgs e)
        {
            // Stopping then starting restarts the full 30-second window after every change.
            timer.Stop();
            counter++;
            // The fourth quick change makes counter 4, passing this check.
            if (counter > 3)
            {
                ViewModel.ShowEasterEggs = true;
            }
            timer.Start();
        }
    }
}
