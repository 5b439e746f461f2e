/*
 * A licensed barcode scanner view with the same hide, scan and toggle members, plus a license key,
 * a validity flag and a symbology list.
 */
namespace Syvatec.Forms.Views
{
    public interface IBarcodeReader_Scandit
    {
        void HideView();
        void BarcodeScanned(string data);
        string LicenseKey { get; set; }
        bool IsValid { get; set; }
        bool IsManualMode { get; set; }
        bool IsTorchButtonVisible { get; set; }
        string[] Symbologies { get; set; }

    }
}
