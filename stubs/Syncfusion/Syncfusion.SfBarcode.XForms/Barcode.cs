// Stand-in for Syncfusion SfBarcode (Syncfusion.SfBarcode.XForms): a holder of the Text it encodes and its symbology settings.
using Xamarin.Forms;

namespace Syncfusion.SfBarcode.XForms
{
    public enum BarcodeSymbolType { QRCode }
    public enum ErrorCorrectionLevel { Low, Medium, Quartile, High }
    public enum QRInputMode { NumericMode, AlphaNumericMode, BinaryMode }

    public class QRBarcodeSettings
    {
        public double XDimension { get; set; }
        public ErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRInputMode InputMode { get; set; }
    }

    /// <summary>
    /// This stub draws nothing and never reads Symbology or SymbologySettings, whereas Syncfusion's
    /// SfBarcode renders the encoded barcode.
    /// </summary>
    public class SfBarcode : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfBarcode));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfBarcode), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public BarcodeSymbolType Symbology { get; set; }
        public QRBarcodeSettings SymbologySettings { get; set; }
    }
}
