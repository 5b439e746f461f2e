using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;

using Syvatec.Forms.Views;
using Syvatec.Forms.Services;
using Syvatec.Forms.Models;

namespace AlreRa.Droid.Drivers
{
    /// <summary>
    /// Common Syvatec barcode reader for Android
    ///  WARNING: applications must call BarcodeReader_Scandit.SetupChange() in their service handler so that barcode reader behavior can be modified based on state server requirements.
    /// </summary>
    /// <seealso cref="Syvatec.Forms.Services.IBarcodeReaderService" />
    public class BarcodeReader_Scandit : IBarcodeReaderService, IBarcodeReader_Scandit
    {
        public ScanditDataCapturePage ScanPage { get; set; }

        /// <summary>
        /// True while the popup is on screen; set and cleared only by the page's Appearing and
        /// Disappearing events.
        /// </summary>
        bool ShowScanPage = false;
        /// <summary>
        /// Set when Scan asks for the popup and cleared when the page disappears; together with
        /// ShowScanPage it makes Stop refuse while a scan is underway.
        /// </summary>
        bool scanning = false;
        /// <summary>
        /// These settings are static, so every instance shares one configuration and SetupChange
        /// can compare against it without an instance.
        /// </summary>
        public static string licenseKey { get; set; }
        public static bool isValid { get; set; }
        public static bool isManualMode { get; set; }
        public static bool isTorchButtonVisible { get; set; }
        public static string[] symbologies { get; set; }

        public string LicenseKey
        {
            get { return licenseKey; }
            set { licenseKey = value; }
        }

        public bool IsValid
        {
            get { return isValid; }
            set { isValid = value; }
        }

        public bool IsManualMode
        {
            get { return isManualMode; }
            set { isManualMode = value; }
        }

        public bool IsTorchButtonVisible
        {
            get { return isTorchButtonVisible; }
            set { isTorchButtonVisible = value; }
        }

        public string[] Symbologies
        {
            get { return symbologies; }
            set { symbologies = value; }
        }


        public bool IsAvailable => true;

        public string Name { get { return "Scandit"; } }
        public event EventHandler<DataReaderEventArgs> DataReady;

        #region Setup 

        /// <summary>
        /// Validates the current linked parameters vs the new one. 
        /// This function is usefull if you want to change on the fly the parameter(s)
        /// e.g: the barcode symbology to read or the license key of the application
        /// <para>NOTE: the reader should be stopped before running SetupChange. 
        /// After running this function the reader should be started: await reader.Stop(); await reader.Start(continuous_scan)</para>
        /// </summary>
        /// <param name="setup">contains parameters that are gonna be analysed for changes compared to the current ones.</param>
        public static bool SetupChange(ScanditSetup setup)
        {
            // Returns true when any setting differs from the current ones, so the caller knows to
            // stop and restart the reader. Symbology lists are compared case-insensitively after
            // joining with commas, which means order still matters: {"ean13","code128"} differs
            // from {"code128","ean13"}.
            if (licenseKey != setup.ScanditLicense_Android || isManualMode != (setup.ScanMode == ScanditScanModeEnum.Manual) || isTorchButtonVisible != setup.TorchButtonVisible || string.Join(",", symbologies).ToLower() != string.Join(",", setup.Symbologies).ToLower())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            ScanPage = null;
        }


        #endregion


        /// <summary>
        /// Inits this instance and asyncronoulsy  activate the reader (returns true if it is valid)
        /// </summary>
        /// <returns>bool</returns>
        public async Task<bool> Init()
        {
            // Blocks on the permission check through .Result instead of awaiting it.
            if (!Syvatec.Forms.Syvatec.ValidateMediaPermission().Result)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts the reader
        /// </summary>
        /// <param name="continuous_scan">not used by this reader</param>
        public async Task<bool> Start(bool continuous_scan)
        {
            if (ScanPage == null)
            {
                ScanPage = new ScanditDataCapturePage(this);
            }
            // Removing before adding keeps a single subscription when Start is called more than
            // once on the same page.
            ScanPage.Appearing -= ScanPage_Appearing;
            ScanPage.Appearing += ScanPage_Appearing;

            ScanPage.Disappearing -= ScanPage_Disappearing;
            ScanPage.Disappearing += ScanPage_Disappearing;

            return true;
        }
        /// <summary>
        /// call this method to keep track when ScanPage is being displayed
        /// </summary>
        private void ScanPage_Appearing(object sender, EventArgs e)
        {
            ShowScanPage = true;
        }

        /// <summary>
        /// call this method to keep track when ScanPage is no longer displayed
        /// </summary>
        private void ScanPage_Disappearing(object sender, EventArgs e)
        {
            ShowScanPage = false;
            scanning = false;
        }

        /// <summary>
        /// Stops the Barcode reader
        /// </summary>
        public async Task<bool> Stop()
        {
            // Stop refuses and returns false while the popup is shown or a scan is pending, so the
            // handlers stay attached until the page disappears.
            if (ShowScanPage | scanning)
            {
                return false;
            }
            if (ScanPage != null)
            {
                ScanPage.Appearing -= ScanPage_Appearing;
                ScanPage.Disappearing -= ScanPage_Disappearing;
            }
            return true;
        }

        /// <summary>
        /// Start the scan of a barcode in triggering mode (call this method each time it is required to read a barcode).
        /// </summary>
        /// <returns>bool</returns>
        public async Task<bool> Scan()
        {
            // Only one popup at a time: a second Scan while the page is shown returns false.
            if (ScanPage != null & !ShowScanPage)
            {
                // Detaching the page from any previous parent before it is pushed again as a
                // popup.
                ScanPage.Parent = null;

                scanning = true;

                // Popup navigation has to run on the UI thread, so Scan returns true before the
                // page is actually shown.
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async()=> {await ShowView();});

                return true;
            }
            return false;
        }

        /// <summary>
        /// Sleeps this instance. This should be treated as if the app has went into the background, and the reader should go into a low power mode.
        /// The reader should not be destroyed here, as it will be woken up again with Resume.
        /// </summary>
        public async Task<bool> Sleep()
        {
            if (ScanPage != null)
            {
                await ScanPage.Sleep();
            }
            return true;
        }

        /// <summary>
        /// Resumes this instance. This should wake up the reader as if returned to the foreground.
        /// </summary>
        public async Task<bool> Resume()
        {
            if (ScanPage != null)
            {
                await ScanPage.Resume();
            }
            return true;
        }

        /// <summary>
        /// raises DataReady when a barcode is scanned
        /// </summary>
        public void BarcodeScanned(string data)
        {

            // Null data is passed on as an empty string, so handlers never receive null.
            DataReady?.Invoke(this, new DataReaderEventArgs(data ?? string.Empty));

        }

        /// <summary>
        /// Shows the view.
        /// </summary>
        private async Task ShowView()
        {
            // In manual mode the page opens with the reader disabled.
            ScanPage.EnableReader = !IsManualMode;
            // The page is resumed before the push so the camera is running when the popup appears.
            await ScanPage.Resume();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(ScanPage);
        }

        public async void HideView()
        {
            // Disabling and sleeping the page before popping it stops the camera before the page
            // disappears, and the Disappearing handler then clears the scan state.
            ScanPage.EnableReader = false;
            await ScanPage.Sleep();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
        }

    }
}
