/*
 * Builds a one-page PDF that holds a QR code of the login text, then opens the platform share
 * sheet for it, anchored to a view. Setting LoginQrCode chooses between the small and large
 * layouts from the text length. ShareCommand draws the barcode, writes the PDF to the cache
 * directory and clears IsBusy. A background task then hands the file to SharePdf, which computes
 * the view's bounds and calls Share.RequestAsync through Syvatec.InvokeOnMainThread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Barcode;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rectangle = Xamarin.Forms.Rectangle;

namespace Syvatec.Forms.ViewModels
{
    internal class QRCodeViewModel : BaseViewModel
    {
        string loginQrCode;

        public Command ShareCommand { get; set; }

        /// <summary>
        /// False when there is no current user or the user has no store operator.
        /// </summary>
        public bool IsSupervisor => SyvatecService.CurrentUser?.StoreOperator?.IsSupervisor ?? false;

        public bool IsSmall
        {
            get => isSmall;

            set
            {
                SetProperty( ref isSmall, value );

                // IsLarge is computed from isSmall, so bindings must be told it changed as well.
                OnPropertyChanged( nameof(IsLarge) );
            }
        }

        public bool IsLarge => !isSmall;

        private bool isSmall = true;

        public QRCodeViewModel()
        {
            ShareCommand = new Command<View>( async ( view) =>
            {
                IsBusy = true;

                // Yields before the synchronous PDF work that follows.
                await Task.Delay( 50 );

                var qrCode = new PdfQRBarcode
                {
                    XDimension = IsSmall ? 6 : 4,
                    Text = loginQrCode
                };

                PdfDocument doc = new PdfDocument();
                PdfPage page = doc.Pages.Add();

                qrCode.Draw( (PdfPageBase)page );

                // The file name is fixed and FileMode.Create truncates, so each share overwrites
                // the previous PDF.
                string fileName = Path.Combine( FileSystem.CacheDirectory, "QrCode.pdf" );

                using( FileStream fileStream = new FileStream( fileName, FileMode.Create, FileAccess.Write ) )
                {
                    doc.Save( fileStream );
                    doc.Close( true );
                }

                IsBusy = false;

                // Not awaited. The command finishes first, and the share starts about 100 ms later
                // on a pool thread.
                Task.Run( async () =>
                {
                    await Task.Delay( 100 );

                    SharePdf( fileName, view );
                } );
            } );
        }

        public string LoginQrCode
        {
            get => loginQrCode;

            set
            {
                SetProperty( ref loginQrCode, value );

                // The threshold is strict: 299 characters is small, and 300 is large.
                IsSmall = value.Length < 300;
            }
        }

        public void SharePdf( string fileName, Xamarin.Forms.View element )
        {
            // If the file is missing, the method returns without any sharing or logging.
            if( !File.Exists( fileName ) )
                return;

            try
            {
                // These bounds become PresentationSourceBounds, which anchor the share popover to
                // the tapped view.
                var bounds = element.GetAbsoluteBounds();

                Syvatec.InvokeOnMainThread(async () =>
                {
                    DependencyService.Get<IFileSystemService>()?.ShareCorrection();

                    await Share.RequestAsync( new ShareFileRequest
                    {
                        Title = Syvatec.Name,
                        File = new ShareFile( fileName ),
                        PresentationSourceBounds = bounds.ToSystemRectangle()
                    } );
                });
            }
            catch( Exception ex )
            {
                System.Console.WriteLine( $"QRCodeViewModel.SharePdf: {ex.Message}" );
            }                
        }
    }
}
