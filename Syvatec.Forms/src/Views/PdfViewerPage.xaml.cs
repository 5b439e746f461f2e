/*
 * Loads a PDF into a viewer built in code and keeps the bytes in PdfStream. OnAppeared asks
 * GetStream for a stream, and GetStream calls DownloadPdfStream when the bytes are missing.
 * DownloadPdfStream moves off the main thread, then reads a cached file from the documents folder
 * or calls Download to fetch and write it. Files or buffers under 100 bytes count as invalid and
 * are fetched again. SharePdf shares a file through the platform share sheet.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.SfPdfViewer.XForms;
using Syvatec.Forms.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms.Views {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class PdfViewerPage : global::Xamarin.Forms.ContentPage, global::Syvatec.Forms.ViewModels.IPageHasViewModel {
        
        private global::Syncfusion.SfPdfViewer.XForms.SfPdfViewer pdfViewerControl;
        
        /// <summary>
        /// Holds the cached PDF bytes; GetStream fills them on first load and reuses them while
        /// they hold 100 bytes or more.
        /// </summary>
        public byte[] PdfStream { get; set; }

        public string PdfUrl { get; set; }
        
        public string PdfFileName { get; set; }
        
        public global::Syvatec.Forms.ViewModels.PdfViewerViewModel ViewModel { get; set; }

        public PdfViewerPage(string title, string subtitle, string pdfUrl) {
            this.InitializeComponent();

            this.PdfUrl = pdfUrl;

            this.BindingContext = this.ViewModel = new global::Syvatec.Forms.ViewModels.PdfViewerViewModel(this, title, subtitle);
        }

        public void SharePdf(string fileName, global::Xamarin.Forms.View element)
        {
            // Nothing happens when the file is absent, for example before DownloadPdfStream has
            // set and written PdfFileName.
            if (File.Exists(fileName))
            {
                try
                {
                    // The bounds are taken from the element before the thread switch and passed as
                    // the share sheet's presentation anchor.
                    var bounds = SyvatecHelpers.GetAbsoluteBounds(element);
                    Syvatec.InvokeOnMainThread(async () =>
                    {
                        DependencyService.Get<Services.IFileSystemService>()?.ShareCorrection();

                        await Xamarin.Essentials.Share.RequestAsync(new Xamarin.Essentials.ShareFileRequest
                        {
                            Title = Syvatec.Name,
                            File = new Xamarin.Essentials.ShareFile(fileName),
                            PresentationSourceBounds = SyvatecHelpers.ToSystemRectangle(bounds)
                        });
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine($"PdfViewerPage.SharePdf: {e.Message}");
                }
            }
        }

        protected override void OnDisappearing()
        {
            pdfViewerControl.Unload();
            base.OnDisappearing();
        }

        /// <summary>
        /// Blocks the calling thread until WebClient signals completion through the event, so
        /// DownloadPdfStream keeps it off the main thread. Returns null on a download error.
        /// </summary>
        public static Stream Download(string url, string full_path)
        {
            var uri = new Uri(Services.RestService.UrlImage(url));
            Stream result = null;
            using (var waitingEvent = new ManualResetEvent(false))
            using (var wc = new WebClient())
            {
                wc.DownloadDataCompleted += (s, e) =>
                {
                    if (e.Error != null) { Console.WriteLine($"PdfViewerPage.Download: Download error - {e.Error.Message}"); waitingEvent.Set(); return; }
                    // A body under 100 bytes is logged as UTF-8 text but is still written, and the
                    // next DownloadPdfStream call deletes and fetches that file again.
                    if (e.Result.Length < 100)
                    {
                        Console.WriteLine($"PdfViewerPage.Download: Download error - {Encoding.UTF8.GetString(e.Result, 0, e.Result.Length)}");
                    }

                    File.WriteAllBytes(full_path, e.Result);
                    // The result is read back from the file into memory, so no file handle stays
                    // open.
                    result = new MemoryStream(File.ReadAllBytes(full_path));
                    waitingEvent.Set();
                };
                wc.DownloadDataAsync(uri);
                waitingEvent.WaitOne();
                return result;
            }
        }

        public async Task<System.IO.Stream> DownloadPdfStream(string url)
        {
            // Download waits on a blocking event, so a call from the main thread reruns itself on
            // the thread pool, where this check is false.
            if (MainThread.IsMainThread)
            {
                return await Task.Run(() => DownloadPdfStream(url));
            }

            var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The cache file is named after the title with slashes replaced; for example, title
            // "Orders/2" gives Orders_2.pdf in the documents folder.
            PdfFileName = Path.Combine(path, $"{this.ViewModel.Title.Replace("/", "_")}.pdf");
            if (File.Exists(PdfFileName))
            {
                var stream = new MemoryStream(File.ReadAllBytes(PdfFileName));
                // A cached file under 100 bytes is treated as a failed download, so it is deleted
                // and fetched again.
                if (stream != null && stream.Length < 100)
                {
                    File.Delete(PdfFileName);
                    return Download(url, PdfFileName);
                }
                return stream;
            }
            else
            {
                return Download(url, PdfFileName);
            }
        }

        private async Task<Stream> GetStream() 
        {
            if (PdfStream == null || PdfStream.Length < 100)
            {
                var stream = await DownloadPdfStream(PdfUrl);
                PdfStream = (stream as MemoryStream).ToArray();                
            }

            var mem = new MemoryStream(PdfStream);
            mem.Seek(0, SeekOrigin.Begin);
            return mem;
        }

        public async Task OnAppeared()
        {
            // On iOS an existing viewer is removed and a new one built on each appearance; other
            // platforms reuse the first viewer.
            if (DeviceInfo.Platform == DevicePlatform.iOS && this.pdfViewerControl != null)
            {
                this.pdfViewGrid.Children.Remove(this.pdfViewerControl);
                pdfViewerControl = null;
            }

            if (this.pdfViewerControl == null)
            {
                pdfViewerControl = new SfPdfViewer
                {
                    IsToolbarVisible = false,
                    BookmarkPaneVisible = false,
                    IsEnabled = true,
                    IsTextSearchEnabled = false,
                    IsTextSelectionEnabled = false,
                    AllowHyperlinkNavigation = false,
                    EnableFormFilling = false,
                    EnableScrollHead = false,
                    BookmarkNavigationEnabled = false,
                    IsPasswordViewEnabled = false,
                    ZoomPercentage = 100f,
                };

                this.pdfViewGrid.Children.Add(pdfViewerControl);
            }

            // Each appearance loads a new MemoryStream over the cached bytes and starts at page 1.
            this.pdfViewerControl.LoadDocument(await GetStream());
            this.pdfViewerControl.GoToPage(1);
            this.pdfViewerControl.Focus();
        }

        public void StartUpdating()
        {
            if (this.pdfViewGrid != null)
            {
                // The grid stays hidden until EndUpdating fades it back in over 200 ms.
                this.pdfViewGrid.Opacity = 0;
            }

            ViewModel.IsBusy = true;
        }

        public async void EndUpdating()
        {
            if (this.pdfViewGrid != null)
            {
                await this.pdfViewGrid.FadeTo(1, 200, Easing.Linear);
            }
        }
    }
}
