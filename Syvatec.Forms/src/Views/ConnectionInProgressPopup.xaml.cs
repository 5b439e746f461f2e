/*
 * Shows a modal popup while a connection runs, pushing and popping it through PopupNavigation on
 * the main thread. Show and Hide flip IsOpen under a shared lock, so repeated Show calls push once
 * and Hide pops only while open. The button sets Cancel for callers to read, and Reset clears it.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ConnectionInProgressPopup : PopupPage {
    /// <summary>
    /// Static, so IsOpen checks are serialized across every instance.
    /// </summary>
    static object lock_obj = new object();

    public bool Cancel { get; private set; }
    public bool IsOpen { get; private set; }

    public ConnectionInProgressPopup() {
      InitializeComponent();
      BindingContext = this;

      var tap1 = new TapGestureRecognizer();
      tap1.Tapped += (s, e) => { };
      MainGrid.GestureRecognizers.Add(tap1);

      var tap2 = new TapGestureRecognizer();
      tap2.Tapped += (s, e) => { };
      MainFrame.GestureRecognizers.Add(tap2);
    }

    public async Task Show() {
      var show = false;
      lock (lock_obj) {
        if (!IsOpen) {
          IsOpen = true;
          show = true;
        }
      }
      if (show) {
        // Cleared only when this call pushes the popup.
        Cancel = false;
        await Syvatec.InvokeOnMainThreadAsync(async () => {
          await PopupNavigation.Instance.PushAsync(this);
        });
      }
    }

    public async Task Hide() {
      bool hide = false;
      lock (lock_obj) {
        if (IsOpen) {
          IsOpen = false;
          hide = true;
        }
      }
      if (hide) {
        await Syvatec.InvokeOnMainThreadAsync(async () => {
          await PopupNavigation.Instance.PopAsync();
        });
      }
    }

    async void SfButton_Clicked(object sender, EventArgs e) {
      // Set before hiding, so Cancel is already true once the popup closes.
      Cancel = true;
      await Hide();
    }

    public void Reset() {
      Cancel = false;
    }
  }
}
