/*
 * A camera barcode view: hide it, report scanned data as a string, and toggle manual mode and
 * torch button visibility.
 */
using static Syvatec.Forms.Services.IBarcodeReaderService;

namespace Syvatec.Forms.Views
{
    public interface IBarcodeReader_InternalCamera
    {
        void HideView();
        void BarcodeScanned(string data);
        bool IsManualMode { get; set; }
        bool IsTorchButtonVisible { get; set; }

    }
}
