// Stands in for ZXing.Net.Mobile.Forms' ZXingScannerView (a camera view that reports the barcodes it
// reads) and ZXing.Mobile's MobileBarcodeScanningOptions. The codes come from the device stand-in
// through ZXingScannerView.Deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        public bool? UseFrontCameraIfAvailable { get; set; }
        /// <summary>Milliseconds between two results in continuous scanning.</summary>
        public int DelayBetweenContinuousScans { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public static readonly BindableProperty IsScanningProperty =
            BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false);
        public static readonly BindableProperty IsAnalyzingProperty =
            BindableProperty.Create(nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), false);
        public static readonly BindableProperty IsTorchOnProperty =
            BindableProperty.Create(nameof(IsTorchOn), typeof(bool), typeof(ZXingScannerView), false);
        public static readonly BindableProperty OptionsProperty =
            BindableProperty.Create(nameof(Options), typeof(MobileBarcodeScanningOptions), typeof(ZXingScannerView), null);

        static readonly List<WeakReference<ZXingScannerView>> views = new List<WeakReference<ZXingScannerView>>();

        public ZXingScannerView()
        {
            lock (views)
            {
                views.RemoveAll(w => !w.TryGetTarget(out _));
                views.Add(new WeakReference<ZXingScannerView>(this));
            }
        }

        public event ScanResultDelegate OnScanResult;

        /// <summary>The camera runs.</summary>
        public bool IsScanning
        {
            get => (bool)GetValue(IsScanningProperty);
            set => SetValue(IsScanningProperty, value);
        }

        /// <summary>Frames are decoded; off, the preview runs but nothing is read.</summary>
        public bool IsAnalyzing
        {
            get => (bool)GetValue(IsAnalyzingProperty);
            set => SetValue(IsAnalyzingProperty, value);
        }

        public bool IsTorchOn
        {
            get => (bool)GetValue(IsTorchOnProperty);
            set => SetValue(IsTorchOnProperty, value);
        }

        public MobileBarcodeScanningOptions Options
        {
            get => (MobileBarcodeScanningOptions)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        /// <summary>
        /// The camera sees a code (device stand-in hook): every scanner view on screen (it and its
        /// ancestors visible, its page attached to the application) that is scanning and analysing,
        /// and whose Options allow the format, raises OnScanResult. Returns whether any took it.
        /// </summary>
        public static bool Deliver(string text, BarcodeFormat format = BarcodeFormat.QR_CODE)
        {
            ZXingScannerView[] active;
            lock (views)
                active = views.Select(w => w.TryGetTarget(out var v) ? v : null)
                              .Where(v => v != null && v.IsScanning && v.IsAnalyzing && v.IsOnScreen()
                                          && (v.Options == null || v.Options.PossibleFormats == null || v.Options.PossibleFormats.Count == 0 || v.Options.PossibleFormats.Contains(format)))
                              .ToArray();
            var result = new Result(text, System.Text.Encoding.UTF8.GetBytes(text ?? ""), new ResultPoint[0], format);
            foreach (var view in active)
                view.OnScanResult?.Invoke(result);
            return active.Length > 0;
        }

        bool IsOnScreen()
        {
            Element e = this;
            for (; e != null && !(e is Application); e = e.Parent)
                if (e is VisualElement ve && !ve.IsVisible)
                    return false;
            return e != null;
        }
    }
}
