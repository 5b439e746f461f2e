/*
 * Wraps the first connected Honeywell scanner so the app can open it, configure symbologies and
 * trigger mode, trigger scans and receive barcodes through DataReady. Init must run first: it
 * creates the reader, keeps it disabled and subscribes to its data event. Start opens the reader
 * and applies settings; Stop releases the trigger, disables and closes it. Scan toggles the
 * software trigger in one-shot mode only. Sleep and Resume close and reopen the reader while
 * remembering, in a separate field, whether continuous mode was active.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Java.IO;
using Xamarin.Forms;
using Syvatec.Forms.Services;
using Plugin.NFC;
using Honeywell.AIDC.CrossPlatform;
using System.Collections;
using static Android.Provider.MediaStore;
using System.Threading.Tasks;
using System.Linq;

namespace AlreRa.Droid.Drivers
{
    public class BarcodeReader_Honeywell : IBarcodeReaderService
    {
        #region IBarcodeReaderService
        public event EventHandler<DataReaderEventArgs> DataReady;
        public bool IsAvailable => true;
        public string Name => "Honeywell";
        #endregion

        #region Fields
        /// <summary>
        /// Null until Init succeeds; every other method returns false or does nothing while it
        /// stays null.
        /// </summary>
        Honeywell.AIDC.CrossPlatform.BarcodeReader CurrentReader;
        /// <summary>
        /// Read by SetScannerAndSymbologySettings, BarcodeDataReady and Scan, so Start sets it
        /// before the settings are applied.
        /// </summary>
        bool ContinuousScan;
        /// <summary>
        /// Mirrors the software trigger state in one-shot mode: true between a Scan that pressed
        /// the trigger and either a second Scan or a delivered barcode.
        /// </summary>
        bool scanning;
        /// <summary>
        /// Holds the ContinuousScan value saved by Sleep, because Stop clears ContinuousScan before
        /// Resume can read it.
        /// </summary>
        bool Suspended_ContinuousScan;
        #endregion

        #region Methods
        #region IBarcodeReaderService
        /// <summary>
        /// Calls after a successful Init change nothing and return true. Only the first reader in
        /// the connected list is used; an empty list leaves CurrentReader null and returns false.
        /// </summary>
        public async Task<bool> Init()
        {
            if (CurrentReader == null)
            {
                try
                {
                    var readers = await BarcodeReader.GetConnectedBarcodeReaders();
                    IList<BarcodeReaderInfo> info = readers;
                    var readerInfo = info.FirstOrDefault();
                    if (readerInfo != null)
                    {
                        CurrentReader = new BarcodeReader(readerInfo.ScannerName);
                        if (CurrentReader != null)
                        {
                            // The reader is created disabled so nothing is decoded until Start
                            // applies settings and enables it.
                            await CurrentReader.EnableAsync(false);
                            CurrentReader.BarcodeDataReady += BarcodeDataReady;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("BarcodeReader_Honeywell.Init: Throw Exceptions " + ex.Message);
                    // Any exception from discovery, construction or enabling discards the reader,
                    // so Init reports false and may be called again.
                    CurrentReader = null;
                }
            }
            return CurrentReader != null;
        }
        /// <summary>
        /// In one-shot mode each barcode ends the scan. The trigger is released and scanning is
        /// cleared, so the next Scan presses the trigger again instead of releasing it. The sender
        /// passed on to DataReady is the Honeywell reader, not this wrapper.
        /// </summary>
        async void BarcodeDataReady(object sender, BarcodeDataArgs e)
        {
            var barcode = e.Data;

            if (!ContinuousScan)
            {
                scanning = false;
                await CurrentReader.SoftwareTriggerAsync(false);
            }
            DataReady?.Invoke(sender, new DataReaderEventArgs(barcode));
        }
        /// <summary>
        /// Returns false without changing anything unless the reader is already open. The steps are
        /// chained: set the properties, enable the reader, then, in continuous mode only, press the
        /// software trigger. Each step runs only if the previous one succeeded, and the code of the
        /// last step tried decides the result. Exceptions are logged and give false.
        /// </summary>
        async Task<bool> SetScannerAndSymbologySettings()
        {
            try
            {
                if (CurrentReader.IsReaderOpened)
                {
                    var settings = new Dictionary<string, object> {
                        //UPCA
                        {CurrentReader.SettingKeys.UpcAEnable, true},
                        {CurrentReader.SettingKeys.UpcACheckDigitTransmitEnabled, true},

                        //Code128
                        {CurrentReader.SettingKeys.Code128Enabled, true},

                        //Code39
                        {CurrentReader.SettingKeys.Code39Enabled,true},

                        //EAN8
                        {CurrentReader.SettingKeys.Ean8Enabled, true},
                        {CurrentReader.SettingKeys.Ean8CheckDigitTransmitEnabled, true},

                        //EAN13
                        {CurrentReader.SettingKeys.Ean13Enabled, true},
                        {CurrentReader.SettingKeys.Ean13CheckDigitTransmitEnabled, true},

                        //ITF
                        {CurrentReader.SettingKeys.Interleaved25Enabled, true},
                        {CurrentReader.SettingKeys.Interleaved25MaximumLength, 100},

                        //USPS
                        {CurrentReader.SettingKeys.Postal2DMode, CurrentReader.SettingValues.Postal2DMode_Usps},

                        //Scanner Settings
                        {CurrentReader.SettingKeys.NotificationVibrateEnabled, true},
                        {CurrentReader.SettingKeys.NotificationGoodReadEnabled, false},
                        {CurrentReader.SettingKeys.NotificationBadReadEnabled, false},
                    };
                    if (ContinuousScan)
                    {
                        settings.Add(CurrentReader.SettingKeys.TriggerScanMode, CurrentReader.SettingValues.TriggerScanMode_Continuous);
                        // With the timeout enabled below, the same symbol is not reported again
                        // within this 1000 window while the trigger stays down in continuous mode.
                        settings.Add(CurrentReader.SettingKeys.TriggerScanSameSymbolTimeout, 1000);
                        settings.Add(CurrentReader.SettingKeys.TriggerScanSameSymbolTimeoutEnabled, true);
                    }
                    else
                    {
                        settings.Add(CurrentReader.SettingKeys.TriggerScanMode, CurrentReader.SettingValues.TriggerScanMode_OneShot);
                    }
                    var results = await CurrentReader.SetAsync(settings);
                    if (results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS)
                    {
                        results = await CurrentReader.EnableAsync(true);
                    }
                    if (ContinuousScan && results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS)
                    {
                        results = await CurrentReader.SoftwareTriggerAsync(true);
                    }
                    return results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("BarcodeReader_Honeywell.SetScannerAndSymbologySettings: Throw Exceptions " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// scanning is reset and the mode stored even when the reader is already open. In that case
        /// the method returns true at once and does not apply the settings again, so the reader
        /// keeps the trigger mode it was opened with. With no reader, because Init was not called
        /// or failed, it returns false.
        /// </summary>
        public async Task<bool> Start(bool continuous_scan)
        {
            scanning = false;
            ContinuousScan = continuous_scan;
            if (CurrentReader != null)
            {
                if (!CurrentReader.IsReaderOpened)
                {
                    var results = await CurrentReader.OpenAsync();
                    // An already opened reader counts as success, so settings are still applied.
                    if (results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS || results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.READER_ALREADY_OPENED)
                    {
                        return await SetScannerAndSymbologySettings();
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the reader is already closed and false when there is no reader. The
        /// trigger is released before disabling, and ContinuousScan is cleared. The reader is
        /// closed only if disabling succeeded, and the last code tried becomes the result.
        /// </summary>
        public async Task<bool> Stop()
        {
            scanning = false;
            if (CurrentReader != null)
            {
                if (CurrentReader.IsReaderOpened)
                {
                    if (ContinuousScan)
                    {
                        await CurrentReader.SoftwareTriggerAsync(false);
                        ContinuousScan = false;
                    }
                    var results = await CurrentReader.EnableAsync(false);
                    if (results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS)
                    {
                        results = await CurrentReader.CloseAsync();
                    }
                    return results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only one-shot mode with an open reader is handled; otherwise it returns false. Each call
        /// flips the trigger: starting from false, the first call presses it (scanning true) and a
        /// second releases it. A barcode in between resets scanning through BarcodeDataReady.
        /// </summary>
        public async Task<bool> Scan()
        {
            if (CurrentReader != null)
            {
                if (CurrentReader.IsReaderOpened && !ContinuousScan)
                {
                    scanning = !scanning;
                    var results = await CurrentReader.SoftwareTriggerAsync(scanning);
                    return results.Code == Honeywell.AIDC.CrossPlatform.BarcodeReader.Result.Codes.SUCCESS;
                }
                return false;
            }
            return false;
        }
        public async Task<bool> Sleep()
        {
            // Cleared first so that sleeping while the reader is closed resumes in one-shot mode.
            Suspended_ContinuousScan = false;
            if (CurrentReader != null && CurrentReader.IsReaderOpened)
            {
                // Saved before Stop, which sets ContinuousScan to false.
                Suspended_ContinuousScan = ContinuousScan;
                return await Stop();
            }
            return true;
        }
        /// <summary>
        /// Reopens with the mode saved by Sleep only when a reader exists and is closed; an open
        /// reader or a missing one returns true without action.
        /// </summary>
        public async Task<bool> Resume()
        {
            if (CurrentReader != null && !CurrentReader.IsReaderOpened)
            {
                return await Start(Suspended_ContinuousScan);
            }
            return true;
        }
        #endregion
        #endregion
    }
}
