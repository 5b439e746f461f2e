/*
 * Shows a barcode scanner as a popup page, configures the `Scanner` view from the driver given to
 * the constructor, and binds the page's XAML to itself. A floating button flips `EnableReader`,
 * which pushes the flag to `Scanner` and refreshes the button glyph. `Sleep` and `Resume` hand off
 * to the view's `OnSleep` and `OnResume`.
 */
using P42.Utils;
using Realms.Sync;
using Rg.Plugins.Popup.Pages;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanditDataCapturePage : PopupPage
    {
        private bool enableReader;
        public bool EnableReader
        {
            get => enableReader;
            set
            {   
                // Stores the flag, forwards it to the scanner view, and then notifies `FABImage`
                // because that glyph is derived from this flag.
                enableReader = value;
                Scanner.EnableReader = value;
                OnPropertyChanged(nameof(FABImage));
            }
        }

        public bool FABIsVisible { get; set; }

 

        public string FABImage
        {
            get
            {
                // Returns one glyph while the reader is off and the other while it is on.
                if (!EnableReader)
                    return "\uF206";
                return "\uE5CD";
            }
        }


        public ScanditDataCapturePage(IBarcodeReader_Scandit driver)
        {
            InitializeComponent();

            // These values are set before `BindingContext` is assigned, so the first binding pass
            // reads them.
            FABIsVisible = driver.IsManualMode;
            Scanner.LicenseKey = driver.LicenseKey;
            Scanner.Symbologies = driver.Symbologies;
            Scanner.IsManualMode = driver.IsManualMode;
            Scanner.IsTorchButtonVisible = driver.IsTorchButtonVisible;
            Scanner.Driver = driver;

            // Bindings in the XAML resolve against this page's own properties.
            BindingContext = this;
        }


        private void FAB_Clicked(object sender, EventArgs e)
        {
            EnableReader = !EnableReader;
        }


        public async Task Sleep()
        {
            await Scanner.OnSleep();
        }

        public async Task Resume()
        {
            await Scanner.OnResume();
        }

        private void SfButton_Clicked(object sender, EventArgs e)
        {
            // Both null checks make this a no-op if no view or driver is set.
            Scanner?.Driver?.HideView();
        }


    }
}
