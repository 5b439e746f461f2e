/*
 * Builds the settings page as a Syncfusion backdrop page that implements IPageHasViewModel and
 * IModalPage, with its layout coming from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using ZXing.Mobile;
using Syvatec.Forms.Models;
using Syvatec.SDK;
using Syvatec.SDK.Models;
using P42.Utils;
using ZXing.Net.Mobile.Forms;
using Syvatec.Forms.Services.Nfc;
using Realms;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel, IModalPage
    {
        public SettingsPage()
        {
            // Loads the XAML-defined layout; named elements are only set once this runs.
            InitializeComponent();
        }
    }
}
