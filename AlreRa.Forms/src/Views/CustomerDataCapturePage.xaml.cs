/*
 * A modal backdrop page that takes customer data over several steps, passing XAML events to a view
 * model that holds the steps, the input values and validation. The constructor builds the view
 * model, then builds the dynamic step pages on a pool thread when enrollment setup data exists.
 * OnAppeared waits on the view model's DynamicPagesCreated signal before clearing Loading and
 * focusing the first input. Scanned codes arrive as "Barcode" messages, are written into the
 * join-card field and validated.
 */
using Plugin.SimpleAudioPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerDataCapturePage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel, IDisposable, IModalPage
    {
        public CustomerDataCaptureViewModel ViewModel { get; set; }

        /// <summary>
        /// DependencyService.Get returns null when nothing is registered, which ScanButton_Clicked
        /// handles with a null-conditional call.
        /// </summary>
        private readonly IBarcodeReaderService barcodeReader;
        /// <summary>
        /// True while a scanned code is being applied, so a "Barcode" message that arrives during
        /// the delay or the validation is ignored instead of overwriting the value.
        /// </summary>
        private bool reading;
        // The "Barcode" subscriber; the view model ends the subscription when the wizard closes after saving.
        internal object messageSubscriber;

        private bool disposed = false;

        public CustomerDataCapturePage(DynamicObject loyalty_customer = null)
        {
            messageSubscriber = new object();
            // Removes the first toolbar item present before InitializeComponent runs; with none,
            // nothing is removed.
            if (ToolbarItems.Count > 0) ToolbarItems.RemoveAt(0);
            InitializeComponent();
            barcodeReader = DependencyService.Get<IBarcodeReaderService>();
            // The view model gets the page itself and becomes the binding context, so XAML
            // bindings resolve against it.
            BindingContext = ViewModel = new CustomerDataCaptureViewModel(this);
            Init(loyalty_customer);
        }

        private async void Init(DynamicObject loyalty_customer)
        {
            // Awaiting here hands control back to the constructor, so construction finishes before
            // the pages are built.
            await Task.Delay(50);
            // The build is not awaited; OnAppeared syncs with it through DynamicPagesCreated. When
            // enrollmentData is null, no pages are built here.
            Task.Run(() =>
            {
                if (AlreRa.Setup?.enrollmentData != null)
                {
                    ViewModel.CreateDynamicPages(MainGrid, loyalty_customer);
                }
            });
        }

        public void Clear(DynamicObject loyalty_customer = null)
        {
            // Resets the view model for a new entry, prefilled from loyalty_customer when one is
            // given, before the barcode handler is registered again on the main thread.
            ViewModel.Clear(loyalty_customer);

            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
            {
                // Subscribes with messageSubscriber as the subscriber, so the Unsubscribe in BackButton_Clicked,
                // which uses the same messageSubscriber, removes this handler (FinishDisplay does it too after a
                // save); any earlier subscription goes first, so there is one per page.
                MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
                MessagingCenter.Subscribe<object, string>(messageSubscriber,"Barcode", BarcodeSubscription);
            });
        }

        private async void BarcodeSubscription(object sender, string code)
        {
            if (!reading)
            {
                reading = true;
                ViewModel.IsBusy = true;
                // Gives the UI a moment to show the busy state before validation runs.
                await Task.Delay(50);

                try
                {
                    // The target key comes from JoinCardIndex; for example, index 3 gives
                    // "card_3". A code with no matching key is dropped, though IsBusy still
                    // toggles.
                    var key = $"card_{ViewModel.JoinCardIndex}";
                    if (ViewModel.AddIn.ContainsKey(key))
                    {
                        ViewModel.AddIn[key].StringValue = code;
                        await ViewModel.Validate();
                    }
                }
                finally
                {
                    // Runs even if validation throws, so the busy state is always cleared.
                    ViewModel.IsBusy = false;
                }

                reading = false;
            }
        }

        /// <summary>
        /// Runs once, because the disposed flag turns repeat calls into no-ops. The binding context
        /// and grid children are released on both paths, but the view model is disposed only
        /// through an explicit Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                BindingContext = null;
                MainGrid?.Children.Clear();
                if (disposing)
                {
                    ViewModel?.Dispose();
                }
                ViewModel = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CustomerDataCapturePage()
        {
            Dispose(false);
        }

        #region Methods
        public void AddIn_Focused(object sender, FocusEventArgs e)
        {
            // Selecting the whole text on focus lets typing replace it; null text gives a
            // selection length of 0.
            var addIn = sender as Entry;
            addIn.CursorPosition = 0;
            addIn.SelectionLength = addIn.Text?.Length ?? 0;
        }

        Syncfusion.XForms.TextInputLayout.SfTextInputLayout GetNextLayout(IList<View> list, ref int index)
        {
            // Moves index forward by one and wraps to 0 past the end; with 4 children, index 3
            // becomes 0. Returns null when that child isn't an SfTextInputLayout.
            index = (index + 1) >= list.Count ? 0 : index + 1;
            return list.ElementAt(index) as Syncfusion.XForms.TextInputLayout.SfTextInputLayout;
        }

        public void AddIn_Completed(object sender, EventArgs e)
        {
            Entry addIn = sender as Entry;
           // The fourth parent of the entry must be the step's StackLayout, and its third parent
           // is the child whose position starts the search.
           var mainStackLayout = addIn.Parent.Parent.Parent.Parent as StackLayout;
            if (mainStackLayout != null)
            {
                int index = mainStackLayout.Children.IndexOf(addIn.Parent.Parent.Parent as View);
                bool found;
                // Walks forward with wrapping: with children [A visible, B hidden, C visible],
                // completing A skips B and focuses C. A child that isn't an input layout counts as
                // found (null ?? true), so the loop stops there without focusing anything.
                do
                {
                    var nextLayout = GetNextLayout(mainStackLayout.Children, ref index);
                    if (nextLayout?.IsVisible == true)
                    {
                        nextLayout?.InputView.Focus();
                    }
                    found = nextLayout?.IsVisible ?? true;
                } while(!found);
            }
        }

        private void ContentPage_SizeChanged(object sender, EventArgs e)
        {
            var page = sender as ContentPage;
            // Puts the sender's size in the title, for example "360 640"; the sender must be a
            // ContentPage.
            this.Title = $"{page.Width} {page.Height}";
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
        }

        private async void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Loading stays true until OnAppeared sees the pages built, so text filled in during
            // setup triggers no validation.
            if (!ViewModel.Loading)
            {
                await ViewModel.Validate();
            }
        }
        private void ScanButton_Clicked(object sender, EventArgs e)
        {
            barcodeReader?.Scan();
        }

        public async Task OnAppeared()
        {
            DependencyService.Get<ISoftKeyboard>().Hide();

            // Raised on every appearance so bindings read reader availability again.
            ViewModel.OnPropertyChanged("BarcodeReaderAvailable");

            if (!ViewModel.FromPdfPage)
            {
                var step = ViewModel.Steps.FirstOrDefault();
                await step.SetCurrent();
            }

            MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
            
            await Task.Run(() =>
            {
                // Blocks a pool thread, not the UI thread, until the pages exist; only after that
                // is Loading cleared.
                ViewModel.DynamicPagesCreated.WaitOne();

                ViewModel.Loading = false;
                // On the first step and when not updating data, the first child gets focus after
                // 200 ms, sent to the main thread because this code runs off it.
                if (!ViewModel.UpdatingData)
                {
                    if(ViewModel.CurrentStep == ViewModel.Steps.FirstOrDefault())
                    {
                        var StackLayout = ViewModel.CurrentStep.ScrollView.Content as StackLayout;
                        var firstInputLayout = StackLayout.Children.FirstOrDefault();

                        if (firstInputLayout is Syncfusion.XForms.TextInputLayout.SfTextInputLayout _input)
                        {
                            Task.Delay(200).ContinueWith(f =>
                            {
                                Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                                {
                                    _input.InputView.Focus();
                                });
                            });
                        }
                    }
                }
            });
        }

        public void StartUpdating()
        {
            if (MainGrid != null)
            {
                // Hides the grid at once; EndUpdating fades it back to full opacity over 200 ms.
                // Both do nothing when MainGrid is null.
                MainGrid.Opacity = 0;
            }
        }

        public async void EndUpdating()
        {
            if (MainGrid != null)
            {
                await MainGrid.FadeTo(1, 200, Easing.Linear);
            }
        }

        private void CloseBackLayer_Clicked(object sender, EventArgs e)
        {
            ViewModel.IsBackLayerRevealed = false;
        }

        public async void BackButton_Clicked(object sender, EventArgs e)
        {
            // After the first step, back reveals the back layer. On the first step it drops the
            // barcode handler, sends "EnableBarcode" again and closes the modal.
            if (ViewModel.CurrentStep.Index > 0)
            {
                ViewModel.IsBackLayerRevealed = true;
            }
            else
            {
                MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
                MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
                await Syvatec.Forms.Syvatec.HideModal();
            }
        }

        private async void Next_Clicked(object sender, EventArgs e)
        {
            await ViewModel.Validate();
            if (ViewModel.Validated)
            {
                ViewModel.NextStep();
            }
        }

        private async void SkipToLastStep_Clicked(object sender, EventArgs e)
        {
            await ViewModel.Validate();
            // Jumps to the last enabled step whatever the validation result.
            ViewModel.GotoLastEnabled();
        }

        public void OnBackButton()
        {
            // The sender is never read, so passing null is fine.
            BackButton_Clicked(null, EventArgs.Empty);
        }
        #endregion
        private async void StepItem_Tapped(object sender, EventArgs e)
        {
            ViewModel.IsBusy = true;
            await Task.Delay(50);

            try
            {
                // Taps on disabled steps, or on grids bound to anything but a StepItem, are
                // ignored; finally still clears IsBusy.
                var sItem = (sender as Grid).BindingContext as ViewModels.StepItem;
                if (sItem != null && sItem.IsEnabled)
                {
                    ViewModel.IsBackLayerRevealed = false;
                    await sItem.SetCurrent();
                }
            }
            finally
            {
                ViewModel.IsBusy = false;
            }
        }
    }
}
