using System.Threading;
using Android.Content;
using Android.Content.PM;
using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;
using Syvatec.Forms.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlreRa.Droid.Drivers
{
    /// <summary>
    /// <remarks>2020-04 motorola ET51 tested</remarks>
    /// </summary>
    /// <seealso cref="Java.Lang.Object" />
    /// <seealso cref="Symbol.XamarinEMDK.EMDKManager.IEMDKListener" />
    /// <seealso cref="Syvatec.Forms.Services.IBarcodeReaderService" />
    public class BarcodeReader_Zebra : Java.Lang.Object, EMDKManager.IEMDKListener, IBarcodeReaderService
    {
        #region Attributes
        private EMDKManager EmdkManager; // Declare a variable to store EMDKManager object
        private BarcodeManager BarcodeManager;  // Declare a variable to store Barcode Manager object
        private Scanner CurrentReader;  // Declare a variable to hold scanner device to scan
        ManualResetEvent manualReset;
        private bool ContinuousScan;
        private bool Suspended_ContinuousScan;
        private string DisconnectedName;
        #endregion Attributes

        #region Handlers
        public event EventHandler<DataReaderEventArgs> DataReady;
        #endregion Handlers

        #region Setup
        public bool IsAvailable => true;
        public string Name { get { return "Zebra"; } }
        #endregion Setup

        #region Init
        /// <summary>
        /// Inits this instance and asyncronoulsy  activate the reader (returns true if it is valid).
        /// </summary>
        /// <returns>bool.</returns>
        public async Task<bool> Init()
        {
            CurrentReader = null;
            // The field holds the event so OnOpened can signal it; after this block it refers to a
            // disposed event, and OnOpened only calls Set through a null check.
            using (ManualResetEvent resetEvent = manualReset = new ManualResetEvent(false))
            {
                // The manager arrives in the OnOpened callback, not in the returned result, so a
                // Success status here only means the request was accepted.
                EMDKResults results = EMDKManager.GetEMDKManager(Android.App.Application.Context, this);  // The EMDKManager object will be created and returned in the callback.
                if (results.StatusCode != EMDKResults.STATUS_CODE.Success)
                {
                    return false;
                }
                // Blocks until OnOpened signals. If OnOpened throws before Set, or never runs,
                // this wait does not return.
                manualReset.WaitOne();
                return results.StatusCode == EMDKResults.STATUS_CODE.Success;
            }
        }
        #endregion Init

        #region Start
        /// <summary>
        /// Starts the specified continuous scan.
        /// </summary>
        /// <param name="continuous_scan">configures the reader as continuous reading or triggering reading.</param>
        public async Task<bool> Start(bool continuous_scan)
        {
            // Remembered so BarcodeDataReady can re-arm in the same mode and Sleep can restore it
            // on Resume.
            ContinuousScan = continuous_scan;
            // Start still returns InitScanner's result when no default scanner is found; in that
            // case no read is armed.
            bool result = InitScanner();
            if (CurrentReader != null)
            {
                if (ContinuousScan)
                {
                    // SoftAlways keeps the scanner reading without a trigger press; Hard waits for
                    // the physical trigger.
                    CurrentReader.TriggerType = Scanner.TriggerTypes.SoftAlways;
                    CurrentReader.Read();
                }
                else
                {
                    CurrentReader.TriggerType = Scanner.TriggerTypes.Hard;
                    CurrentReader.Read();
                }
            }
            return result;
        }
        #endregion Start 

        #region Stop
        public async Task<bool> Stop()
        {
            // Returns false when no scanner is held, even though there is nothing to stop.
            return (CurrentReader != null && DeInitScanner());
        }
        #endregion Stop

        #region Scan
        public async Task<bool> Scan()
        {
            if (CurrentReader != null)
            {
                try
                {
                    if (CurrentReader.IsEnabled)
                    {
                        // A pending read is cancelled, so calling Scan again while a read is
                        // active acts as a toggle that stops it.
                        if (CurrentReader.IsReadPending)
                        {
                            CurrentReader.CancelRead();
                        }
                        else
                        {
                            CurrentReader.CancelRead();
                            // Otherwise any read is cancelled and a software-triggered read is
                            // started; once data arrives, BarcodeDataReady re-arms the scanner in
                            // the configured mode.
                            CurrentReader.TriggerType = Scanner.TriggerTypes.SoftAlways;
                            CurrentReader.Read();
                        }
                        return true;
                    }
                    return false;
                }
                catch (ScannerException ex)
                {
                    System.Console.WriteLine("BarcodeReader_Zebra.Scan: Throw Exceptions " + ex.Message);
                    return false;
                }
            }
            return false;
        }
        #endregion Scan 

        #region Sleep

        public async Task<bool> Sleep()
        {
            // Reset first so a later Resume without a held scanner starts in trigger mode.
            Suspended_ContinuousScan = false;
            if (CurrentReader != null)
            {
                // The mode is saved before DeInitScanner drops the reader, so Resume can restore
                // it.
                Suspended_ContinuousScan = ContinuousScan;
                DeInitScanner();

                if (BarcodeManager != null)
                {
                    BarcodeManager.Connection -= BarcodeManager_Connection;
                    BarcodeManager = null;
                }

                if (EmdkManager != null)
                {
                    // Only the barcode feature is released; EmdkManager is kept so Resume can
                    // request the barcode manager again.
                    EmdkManager.Release(EMDKManager.FEATURE_TYPE.Barcode);
                }
            }
            return true;
        }
        #endregion Sleep

        #region Resume
        public async Task<bool> Resume()
        {
            if (EmdkManager != null)
            {
                try
                {
                    // Gets a new barcode manager because Sleep dropped the previous one and
                    // removed its connection handler.
                    BarcodeManager = (BarcodeManager)EmdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Barcode);
                    if (BarcodeManager != null)
                    {
                        BarcodeManager.Connection += BarcodeManager_Connection;
                    }

                    return await Start(Suspended_ContinuousScan);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("BarcodeReader_Zebra.Resume: Throw Exceptions " + ex.Message);
                }
            }
            // Returns true even when there is no manager or restarting failed; only the result of
            // Start is passed on.
            return true;
        }
        #endregion Resume

        /// <summary>
        /// The function GetDefaultScanner will find if a suitable scanner is present in the BarcodeManager.
        /// </summary>
        private void GetDefaultScanner()
        {
            CurrentReader = null;
            if (BarcodeManager != null)
            {
                IList<ScannerInfo> deviceList = BarcodeManager.SupportedDevicesInfo;

                if ((deviceList != null) && (deviceList.Count > 0))
                {
                    foreach (ScannerInfo scnInfo in deviceList)
                    {
                        // No break, so if several entries are marked default, the last one wins;
                        // earlier devices obtained in the loop are not released.
                        if (scnInfo.IsDefaultScanner)
                        {
                            CurrentReader = BarcodeManager.GetDevice(scnInfo);
                        }
                    }
                }
            }
        }

        #region EMDK Management
        /// <summary>
        /// Callback for the EMDK open process. If successful, we will store the EMDKManager object and continue.
        /// </summary>
        /// <param name="emdkManagerInstance"></param>
        public void OnOpened(EMDKManager emdkManagerInstance)
        {
            EmdkManager = emdkManagerInstance;
            try
            {
                // Gets the barcode feature and subscribes to connection changes before signalling
                // the waiting Init, so Init only returns after both are in place.
                BarcodeManager = (BarcodeManager)EmdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Barcode);
                if (BarcodeManager != null) { BarcodeManager.Connection += BarcodeManager_Connection; }
                manualReset?.Set();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("BarcodeReader_Zebra.OnOpened: Throw Exceptions " + ex.Message);
                manualReset?.Set();
            }
        }


        /// <summary>
        /// // Callback for the EMDK close process. Perform resource cleanup here.
        /// </summary>
        public void OnClosed()
        {
            if (EmdkManager != null) // This callback will be issued when the EMDK closes unexpectedly.
            {
                if (BarcodeManager != null)
                {
                    BarcodeManager.Connection -= BarcodeManager_Connection;
                    BarcodeManager = null;
                }
                // Release without a feature type frees the whole manager, which is why it is then
                // set to null and Resume no longer restarts anything.
                EmdkManager.Release();
                EmdkManager = null;
            }
        }


        #endregion EMDK Management

        /// <summary>
        /// Initialize the class to be able to read barcode
        /// </summary>
        private bool InitScanner()
        {
            GetDefaultScanner();

            if (CurrentReader != null)
            {
                // Subscribes before Enable. DeInitScanner removes this handler, so each
                // Init/DeInit pair leaves a single subscription.
                CurrentReader.Data += BarcodeDataReady;

                try
                {
                    CurrentReader.Enable(); // Enable/Disable the scanner
                    return true;
                }
                catch (ScannerException ex)
                {
                    System.Console.WriteLine($"BarcodeReader_Zebra.InitScanner: Throw ScannerException {ex.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// The Data callback monitors the status of the scanner. After a successful scan, this callback will receive the data from the scan and raise DataReady with it.
        /// </summary>
        private void BarcodeDataReady(object sender, Scanner.DataEventArgs e)
        {
            ScanDataCollection scanBarcode = e.P0;

            if (scanBarcode != null)
            {
                if (scanBarcode.Result == ScannerResults.Success)
                {
                    var bcData = scanBarcode.GetScanData();
                    // One scan can hold several codes; DataReady is raised once for each, and a
                    // null code becomes an empty string.
                    foreach (var data in bcData)
                    {
                        string barcode = data.Data;
                        DataReady?.Invoke(sender, new DataReaderEventArgs(barcode ?? string.Empty));
                    }
                }
            }
            // The scanner completes a read after each data event, so a new read is armed here to
            // keep scanning.
            if (CurrentReader != null)
            {
                if (ContinuousScan)
                {
                    CurrentReader.CancelRead();
                    // Runs on the callback thread and waits one second before re-arming, so the
                    // same code is not read again at once in continuous mode.
                    Thread.Sleep(1000);
                    CurrentReader.Read();
                }
                else
                {
                    CurrentReader.CancelRead();
                    // Returns to the hard trigger after a software-triggered read from Scan, so
                    // the next read needs the physical trigger again.
                    CurrentReader.TriggerType = Scanner.TriggerTypes.Hard;
                    CurrentReader.Read();
                }
            }
        }

        /// <summary>
        /// Stops the Barcode reader and free the object (the scanner cannot be re-used).
        /// </summary>
        private bool DeInitScanner()
        {
            if (CurrentReader != null)
            {
                bool result = true;

                try
                {
                    // Cancel and disable are kept in their own try so that a failure there still
                    // lets the handler be removed and the device released.
                    CurrentReader.CancelRead();  // Cancel reader based on Auto cancel flag, or if an ongoing read is carried out, it will be canceled.
                    CurrentReader.Disable();        // Disable the scanner
                }
                catch (ScannerException ex)
                {
                    System.Console.WriteLine("BarcodeReader_Zebra.DeInitScanner: Throw ScannerException " + ex.Message);
                    result = false;
                }

                CurrentReader.Data -= BarcodeDataReady;

                try
                {
                    CurrentReader.Release();        // Release the scanner
                }
                catch (ScannerException ex)
                {
                    System.Console.WriteLine("BarcodeReader_Zebra.DeInitScanner: Throw ScannerException " + ex.Message);
                    result = false;
                }

                // Cleared even when a step failed; the released scanner must not be used again,
                // and the next InitScanner looks up a new one.
                CurrentReader = null;
                return result;
            }
            return false;
        }

        /// <summary>
        /// The SetDecoders function is to demonstrate setting decoders.  It enables several barcode types so that they can be scanned.
        /// </summary>
        private void SetDecoders()
        {
            // Tries to obtain a scanner first when none is held; the config is changed only on an
            // enabled device.
            if (CurrentReader == null) { InitScanner(); }

            if (CurrentReader != null && CurrentReader.IsEnabled)
            {
                try
                {
                    ScannerConfig config = CurrentReader.GetConfig();           // Get the current config
                    config.DecoderParams.Ean8.Enabled = true;                   // Set EAN8 
                    config.DecoderParams.Ean13.Enabled = true;                  // Set EAN13 
                    config.DecoderParams.Code39.Enabled = true;                 // Set Code39 
                    config.DecoderParams.Code128.Enabled = true;                // Set Code128

                    CurrentReader.SetConfig(config);                            // Set the new configuration
                }
                catch (ScannerException ex)
                {
                    System.Console.WriteLine("BarcodeReader_Zebra.SetDecoders: Throw ScannerException " + ex.Message);
                }
            }
        }

        private void BarcodeManager_Connection(object sender, BarcodeManager.ScannerConnectionEventArgs e)
        {
            ScannerInfo scannerInfo = e.P0;
            BarcodeManager.ConnectionState connectionState = e.P1;

            String DecoderName = scannerInfo.FriendlyName;

            // Only reacts when the event concerns the scanner currently held, or the one last
            // disconnected, matched case-insensitively by friendly name.
            if ((CurrentReader != null && CurrentReader.ScannerInfo.FriendlyName.ToLower().Equals(DecoderName.ToLower()))
                || (CurrentReader == null && DecoderName.Equals(DisconnectedName, StringComparison.OrdinalIgnoreCase)))
            {
                if (connectionState == BarcodeManager.ConnectionState.Connected)
                {
                    DisconnectedName = null;
                    // On reconnection the old handle is released and a new one is obtained,
                    // enabled and given its decoder settings. No read is armed here.
                    DeInitScanner();
                    InitScanner();
                    SetDecoders();
                }
                if (connectionState == BarcodeManager.ConnectionState.Disconnected)
                {
                    DisconnectedName = DecoderName;
                    DeInitScanner();
                }
            }
        }
    }
}
