/*
 * Shows a ZXing camera scanner in a popup and passes decoded text to the driver given at
 * construction. The driver's manual-mode flag decides whether reading starts at once or waits for
 * the floating button, which toggles EnableReader. That flag drives both the scanner's analysis
 * and whether results are forwarded. Sleep and Resume stop and restart the camera.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace Syvatec.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZXingDataCapturePage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public bool EnableReader
        {
            get => enableReader;
            set
            {
                enableReader = value;
                // Keeps scanner analysis in step with the flag, and signals FABImage so the button
                // icon swaps too.
                Scanner.IsAnalyzing = value;
                OnPropertyChanged(nameof(FABImage));
                OnPropertyChanged(nameof(EnableReader));
            }
        }
        public bool FABIsVisible { get; set; }
        public bool IsManualMode { get; set; }

        public bool IsTorchButtonVisible { get; set; }
        IBarcodeReader_InternalCamera Driver { get; set; }

        public string FABImage => EnableReader ? global::Syvatec.Forms.Resources.Alias.close : global::Syvatec.Forms.Resources.Alias.qr_code_scanner;
        bool enableReader;
        public ZXingDataCapturePage(IBarcodeReader_InternalCamera driver)
        {
            InitializeComponent();

            FABIsVisible = driver.IsManualMode;
            IsManualMode = driver.IsManualMode;
            ShowLight.IsVisible = IsTorchButtonVisible = driver.IsTorchButtonVisible;

            Driver = driver;
            // In automatic mode reading starts immediately, while in manual mode it stays off
            // until the button is pressed.
            if (!IsManualMode)
                EnableReader = true;
            BindingContext = this;
        }


        private void FAB_Clicked(object sender, EventArgs e)
        {
            EnableReader = !EnableReader;
        }
        public async Task Sleep()
        {
            Scanner.IsAnalyzing = false;
            Scanner.IsScanning = false;
        }
        public async Task Resume()
        {
            Scanner.IsScanning = true;
            // Analysis resumes only if reading was on or no toggle button exists to turn it on.
            if (enableReader || !FABIsVisible)
                Scanner.IsAnalyzing = true;
        }
        private void SfButton_Clicked(object sender, EventArgs e)
        {
            Driver?.HideView();
        }
        private void Scanner_OnScanResult(Result result)
        {
            // Results that arrive while reading is off are dropped, as is null or empty text.
            if (EnableReader)
            {
                if (!string.IsNullOrEmpty(result?.Text))
                    Driver.BarcodeScanned(result.Text);
            }
        }

        private void ShowLight_Clicked(object sender, EventArgs e)
        {
            Scanner.IsTorchOn = !Scanner.IsTorchOn;
        }
    }
}
