/*
 * Holds a scanner's settings (license key, symbologies, manual mode, torch button, driver and
 * reader switch) as one-way bindable properties so page XAML or code can set them. `OnSleep` and
 * `OnResume` do no pausing themselves. They only await whatever handler has been assigned to
 * `PauseScanningRequested` or `ResumeScanningRequested`, so the actual work is done by the code
 * that fills those fields.
 */
using System;
using System.Threading.Tasks;
using P42.Utils;

using F = Xamarin.Forms;

using ZXing;
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
	public class ScanditDataCaptureView : F.View
	{
        /// <summary>
        /// These are public delegate fields, not events, so any code may assign or overwrite them;
        /// `OnSleep` and `OnResume` await whatever is stored here at call time.
        /// </summary>
        public AsyncEventHandler<EventArgs> PauseScanningRequested;
        public AsyncEventHandler<EventArgs> ResumeScanningRequested;

        public static readonly BindableProperty LicenseKeyProperty = BindableProperty.Create ("LicenseKey", typeof (string), typeof (ScanditDataCaptureView), null, BindingMode.OneWay);
        public string LicenseKey
        {
            get => (string)GetValue(LicenseKeyProperty);
            set => SetValue(LicenseKeyProperty, value);
        }


        /// <summary>
        /// The array reference itself is stored, so changing its elements later does not raise a
        /// property change.
        /// </summary>
        public static readonly BindableProperty SymbologiesProperty = BindableProperty.Create("Symbologies", typeof(string[]), typeof(ScanditDataCaptureView), null, BindingMode.OneWay, null, null, null, null, null);
        public string[] Symbologies
        {
            get => (string[])GetValue(SymbologiesProperty);
            set => SetValue(SymbologiesProperty, value);
        }


        public static readonly BindableProperty IsManualModeProperty = BindableProperty.Create("IsManualMode", typeof(bool), typeof(ScanditDataCaptureView), null, BindingMode.OneWay);
        public bool IsManualMode
        {
            get => (bool)GetValue(IsManualModeProperty);
            set => SetValue(IsManualModeProperty, value);
        }


        public static readonly BindableProperty IsTorchButtonVisibleProperty = BindableProperty.Create("IsTorchButtonVisible", typeof(bool), typeof(ScanditDataCaptureView), null, BindingMode.OneWay);
        public bool IsTorchButtonVisible
        {
            get => (bool)GetValue(IsTorchButtonVisibleProperty);
            set => SetValue(IsTorchButtonVisibleProperty, value);
        }


        public static readonly BindableProperty DriverProperty = BindableProperty.Create("Driver", typeof(IBarcodeReader_Scandit), typeof(ScanditDataCaptureView), null, BindingMode.OneWay);
        public IBarcodeReader_Scandit Driver
        {
            get => (IBarcodeReader_Scandit)GetValue(DriverProperty);
            set => SetValue(DriverProperty, value);
        }


        public static readonly BindableProperty EnableReaderProperty = BindableProperty.Create("EnableReader", typeof(bool), typeof(ScanditDataCaptureView), null, BindingMode.OneWay);
        public bool EnableReader
        {
            get => (bool)GetValue(EnableReaderProperty);
            set => SetValue(EnableReaderProperty, value);
        }

        public async Task OnSleep()
        {
            // With no handler assigned, the method completes at once without doing anything.
            if(PauseScanningRequested != null)
                await this.PauseScanningRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Mirrors `OnSleep`, but awaits the resume handler instead.
        /// </summary>
        public async Task OnResume()
        {
            if(ResumeScanningRequested != null)
                await this.ResumeScanningRequested(this, EventArgs.Empty);
        }

    }
}
