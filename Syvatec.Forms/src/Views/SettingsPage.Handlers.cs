/*
 * Event handlers for a stepped settings page that push picker, text and tap input into the view
 * model, run dependency updates and validation, and manage keyboard, barcode messaging and a
 * fade-in of the main grid. Back navigation either reveals the back layer or, once logged in,
 * drops message subscriptions and closes the modal page.
 */
namespace Syvatec.Forms.Views {
  using System;
  using System.Threading.Tasks;
  using global::Syvatec.Forms.Services;
  using global::Syvatec.Forms.ViewModels;
  using Xamarin.Essentials;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;

  public partial class SettingsPage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel, IModalPage {

    void ecStore_SelectedIndexChanged(object sender, EventArgs e) {
      if (ViewModel.IsVisible) {
        var storePicker = sender as ChoicePicker;
        // A null selection leaves the stored value alone, but dependency engagement and validation
        // still run.
        if (storePicker.SelectedValue != null) {
          ViewModel.Values["Store"] = storePicker.SelectedValue;
        }
        // Dependencies for Store are awaited before validation, so the two steps run in order on
        // the main thread.
        Syvatec.InvokeOnMainThread(async () => {
          await ViewModel.EngageDependency("Store");
          await ViewModel.Validate();
        });
      }
    }

    void SfButton_Clicked(object sender, EventArgs e) {
      barcodeReader?.Scan();
    }

    public async Task OnAppeared() {
      DependencyService.Get<ISoftKeyboard>().Hide();
      ViewModel.OnPropertyChanged("BarcodeReaderAvailable");
      if (Logged) {
        MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
      }
      // Tag writing is enabled on every platform except iOS.
      if (Device.RuntimePlatform != "iOS") {
        EnableWriteTag(true);
      }
    }

    public void StartUpdating() {
      // The grid is hidden only before initialisation; EndUpdating later fades it back to full
      // opacity over 200 ms.
      if (!_init && MainGrid != null) {
        this.MainGrid.Opacity = 0;
      }
    }

    public async void EndUpdating() {
      if (this.MainGrid != null) {
        await this.MainGrid.FadeTo(1, 200, Easing.Linear);
      }

      if (testing) {
        ViewModel.IsBusy = true;
      }
    }

    void CloseBackLayer_Clicked(object sender, EventArgs e) {
      ViewModel.IsBackLayerRevealed = false;
    }

    public async void BackButton_Clicked(object sender, EventArgs e) {
      // Past the first step, back reveals the back layer instead of navigating; on the first step
      // while not logged in, nothing happens.
      if (ViewModel.CurrentStep.Index > 0) {
        ViewModel.IsBackLayerRevealed = true;
      } else if (ViewModel.IsLogged) {
        // Barcode and NFC subscriptions are dropped before popping, and messageSubscriber is cleared so a second
        // back press does not unsubscribe again.
        if (messageSubscriber != null) {
          MessagingCenter.Unsubscribe<object, string>(messageSubscriber, "Barcode");
          MessagingCenter.Unsubscribe<object, bool>(messageSubscriber, "NFCEnabled");
          messageSubscriber = null;
        }
        await Navigation.PopModalAsync();
        // Barcode scanning is re-enabled on the hub after the modal page has been popped.
        MessagingCenter.Send<object>(SyvatecService.MessageHub, "EnableBarcode");
      }
    }

    private void Next_Clicked(object sender, EventArgs e) {
      ViewModel.NextStep();
    }

    void ImageButton_Clicked(object sender, EventArgs e) {
      ViewModel.GotoLastEnabled();
    }

    async void ecDeviceName_TextChanged(object sender, TextChangedEventArgs e) {
      if (ViewModel.IsVisible) {
        await ViewModel.Validate();
      }
    }

    public void OnBackButton() {
      // Uses the same logic as the on-screen button, with a null sender.
      BackButton_Clicked(null, EventArgs.Empty);
    }

    async void StepItem_Tapped(object sender, EventArgs e) {
      ViewModel.IsBusy = true;
      // Busy is set and a 50 ms delay awaited before the step changes; the finally block clears
      // busy even if the change throws.
      await Task.Delay(50);
      try {
        var step = (sender as Grid).BindingContext as StepItem;
        if (step != null && step.IsEnabled) {
          ViewModel.IsBackLayerRevealed = false;
          ViewModel.CurrentStep = step;
        }
      } finally {
        ViewModel.IsBusy = false;
      }
    }
  }
}
