/*
 * Offers barcode scanning through the device camera by showing a popup capture page. Start creates
 * the page and hooks its Appearing and Disappearing events to track whether it is shown. Scan
 * pushes it as a popup on the main thread. The page receives this object and reports a read
 * through BarcodeScanned, which raises DataReady and hides the popup. Stop refuses to detach while
 * the page is visible or a scan is pending.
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
using static Android.Provider.MediaStore;
using System.Threading.Tasks;
using ZXing.Net.Mobile.Forms;
using Rg.Plugins.Popup.Extensions;
using Syvatec.Forms;
using ZXing.Mobile;
using ZXing;
using Syvatec.Forms.Views;

namespace AlreRa.Droid.Drivers
{
    public class BarcodeReader_InternalCamera : IBarcodeReaderService, IBarcodeReader_InternalCamera
    {
        #region IBarcodeReaderService
        public event EventHandler<DataReaderEventArgs> DataReady;
        public bool IsAvailable => true;
        public string Name => "InternalCamera";
        #endregion

        #region Fields
        ZXingDataCapturePage ScanPage;
        /// <summary>
        /// Set by the page's Appearing event and cleared by Disappearing, so it follows what is
        /// actually on screen rather than what Scan requested.
        /// </summary>
        bool ShowScanPage;
        /// <summary>
        /// True from Scan until the page disappears, covering the gap before Appearing fires.
        /// </summary>
        bool scanning;
        #endregion

        #region IBarcode_InternalCamera
        public bool IsManualMode { get; set; }
        public bool IsTorchButtonVisible { get; set; }
        #endregion

        #region Methods
        #region IBarcodeReaderService
        public async Task<bool> Init()
        {
            // With manual mode on, ShowView opens the page with its reader disabled.
            IsManualMode = true;
            IsTorchButtonVisible = true;
            return true;
        }
        /// <summary>
        /// Returns false if Start has not created the page or the page is already showing. True
        /// only means the popup was queued on the main thread, not that a barcode was read.
        /// </summary>
        public async Task<bool> Scan()
        {
            if (ScanPage != null && !ShowScanPage)
            {
                // The page object is reused for every scan, so its parent from an earlier push is
                // cleared before it is pushed again.
                ScanPage.Parent = null;
                scanning = true;
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async () => await ShowView());
                return true;
            }
            return false;
        }
        /// <summary>
        /// The continuous_scan flag is ignored. The page is created once and reused across Start
        /// and Stop calls.
        /// </summary>
        public async Task<bool> Start(bool continuous_scan)
        {
            if (ScanPage == null)
            {
                var barcodeFormats = new List<BarcodeFormat> { BarcodeFormat.UPC_A, BarcodeFormat.EAN_8, BarcodeFormat.EAN_13, BarcodeFormat.CODE_39, BarcodeFormat.CODE_128, BarcodeFormat.QR_CODE };
                var scanningOptions = new MobileBarcodeScanningOptions()
                {
                    PossibleFormats = barcodeFormats,
                    UseFrontCameraIfAvailable = false,
                    DelayBetweenContinuousScans = 2000
                };
                if (ScanPage == null)
                {
                    ScanPage = new ZXingDataCapturePage(this);
                }
                // Removing each handler before adding it leaves exactly one subscription of each.
                ScanPage.Appearing -= ScanPage_Appearing;
                ScanPage.Appearing += ScanPage_Appearing;
                ScanPage.Disappearing -= ScanPage_Disappearing;
                ScanPage.Disappearing += ScanPage_Disappearing;
            }
            return true;
        }
        private void ScanPage_Appearing(object sender, EventArgs e)
        {
            ShowScanPage = true;
        }
        private void ScanPage_Disappearing(object sender, EventArgs e)
        {
            ShowScanPage = false;
            scanning = false;
        }
        /// <summary>
        /// Returns false while the popup is shown or a scan is pending. Otherwise it unhooks the
        /// page events and keeps the page for the next Start.
        /// </summary>
        public async Task<bool> Stop()
        {
            if (ShowScanPage || scanning)
                return false;

            if (ScanPage != null)
            {
                ScanPage.Appearing -= ScanPage_Appearing;
                ScanPage.Disappearing -= ScanPage_Disappearing;
            }
            return true;
        }
        public async Task<bool> Sleep()
        {
            if (ScanPage != null)
                await ScanPage.Sleep();
            return true;
        }
        public async Task<bool> Resume()
        {
            if (ScanPage != null)
                await ScanPage.Resume();
            return true;
        }
        #endregion

        #region IBarcodeReader_InternalCamera
        /// <summary>
        /// EnableReader follows IsManualMode, and the camera is resumed before the popup is pushed.
        /// </summary>
        async Task ShowView()
        {
            ScanPage.EnableReader = !IsManualMode;
            await ScanPage.Resume();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(ScanPage);
        }
        /// <summary>
        /// The reader is disabled and the camera put to sleep before the top popup is popped, so no
        /// further reads arrive while it closes.
        /// </summary>
        public async void HideView()
        {
            ScanPage.EnableReader = false;
            await ScanPage.Sleep();
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
        }
        /// <summary>
        /// A null result is sent on as an empty string. DataReady is raised on the caller's thread
        /// before the popup is hidden on the main thread.
        /// </summary>
        public void BarcodeScanned(string data)
        {
            DataReady?.Invoke(this, new DataReaderEventArgs(data ?? string.Empty));
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() => HideView());
        }
        #endregion

        #endregion
    }
}
