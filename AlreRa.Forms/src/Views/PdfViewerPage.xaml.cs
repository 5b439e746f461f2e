/*
 * Shows a privacy PDF in a Syncfusion viewer and keeps the agree button disabled until the reader
 * reaches the last page. Each time the page appears, it takes the PDF bytes from PrivacyPdf, or
 * downloads them from PrivacyUrl through a cached file. It then loads the document, moves to page
 * 1 and clears IAgree. Page changes and the down button switch the agree button on or off and hide
 * the down button once agree is on. Both button handlers set IAgree before raising Click, so
 * subscribers can read it inside their handler.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlreRa.Forms.Resources;
using AlreRa.Forms.Services;

// ReSharper disable once CheckNamespace
namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfViewerPage
    {
        private SfPdfViewer pdfViewerControl;

        public event EventHandler Click;

        public byte[] PrivacyPdf { get; set; }
        public string PrivacyUrl { get; set; }

        /// <summary>
        /// When true, the down button jumps straight to the last page; otherwise it moves forward
        /// one page.
        /// </summary>
        private readonly bool scrollToEnd;


        public PdfViewerPage()
        {
            InitializeComponent();
            var agree = AlreRa.Setup.setup["Privacy_ShowInApp_Button_Text"]?.ToString();
            if (string.IsNullOrEmpty(agree))
            {
                agree = AppResources.IAgree.ToUpper();
            }

            epAgree.Text = agree;
            // Only the exact setup value "ToLastPage" turns this on; any other value, or a missing
            // entry, means page-by-page.
            scrollToEnd = AlreRa.Setup.setup["Privacy_ShowInApp_ScrollMode"]?.ToString() == "ToLastPage";
        }

        public void LoadDocument(Stream pdf_stream)
        {
            try
            {
                pdfViewerControl.LoadDocument(pdf_stream);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDisappearing()
        {
            // Unloads the document when the page goes away; outside iOS the same control is kept
            // and reused at the next appearing.
            pdfViewerControl.Unload();
            base.OnDisappearing();
        }

        private void PdfViewerControl_PageChanged(object sender, PageChangedEventArgs args)
        {
            // For example, on page 3 of 5 agree stays disabled and the down button stays visible.
            epAgree.IsEnabled = args.IsLastPage;
            epDown.IsVisible = !epAgree.IsEnabled;
        }

        private void EpAgree_Clicked(object sender, EventArgs e)
        {
            IAgree = true;
            Click?.Invoke(this, e);
        }

        private void MaterialButton_Clicked(object sender, EventArgs e)
        {
            // Raises the same Click event as agree, with IAgree false, so subscribers can tell
            // refusal from agreement.
            IAgree = false;
            Click?.Invoke(this, e);
        }

        public bool IAgree { get; set; }


        public async Task<Stream> DownloadPdfStream(string url)
        {
            // On the main thread the method calls itself again on a thread-pool thread, so the
            // file and network work runs off the UI thread.
            if (MainThread.IsMainThread) return await Task.Run(async () => { return await DownloadPdfStream(url); });

            // The cache file name comes from the URL's hash code, giving each URL its own Privacy_
            // file in the documents folder.
            var key = url.GetHashCode();
            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var filename = $"Privacy_{key}.pdf";
            string localFilename = Path.Combine(folderPath, filename);

            if (File.Exists(localFilename))
            {
                var bytes = File.ReadAllBytes(localFilename);
                var memStream = new MemoryStream(bytes);
                // A cached file under 100 bytes is treated as unusable: it is deleted and
                // downloaded again to the same path.
                if (memStream != null && memStream.Length < 100)
                {
                    File.Delete(localFilename);
                    return SyvatecService.Download(url, localFilename);
                }

                return memStream;
            }

            return SyvatecService.Download(url, localFilename);
        }

        async Task<Stream> GetStream()
        {
            // The same 100-byte threshold applies to bytes set from outside; for example, a
            // 40-byte array triggers a download that replaces it.
            if (PrivacyPdf == null || PrivacyPdf.Length < 100)
            {
                var stream = await DownloadPdfStream(PrivacyUrl);
                // Keeping the downloaded bytes in PrivacyPdf lets later appearances skip the
                // download.
                PrivacyPdf = (stream as MemoryStream).ToArray();
            }

            var ms = new MemoryStream(PrivacyPdf);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        async void ContentPage_Appearing(object sender, System.EventArgs e)
        {
            // On iOS the viewer is thrown away and rebuilt on every appearing. PageChanged is
            // unhooked first, so the old control no longer updates the buttons.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                if (pdfViewerControl != null)
                {
                    pdfViewerControl.PageChanged -= PdfViewerControl_PageChanged;
                    pdfViewGrid.Children.Remove(pdfViewerControl);
                    pdfViewerControl = null;
                }
            }

            if (pdfViewerControl == null)
            {
                pdfViewerControl = new SfPdfViewer()
                {
                    IsToolbarVisible = false,
                    BookmarkPaneVisible = false,
                    BookmarkNavigationEnabled = false,
                    IsEnabled = true,
                    IsTextSearchEnabled = false,
                    IsTextSelectionEnabled = false,
                    AllowHyperlinkNavigation = false,
                    EnableFormFilling = false,
                    EnableScrollHead = false,
                    IsPasswordViewEnabled = false,
                    ZoomPercentage = 100.0f
                };
                pdfViewerControl.PageChanged += PdfViewerControl_PageChanged;
                pdfViewGrid.Children.Add(pdfViewerControl);
            }

            pdfViewerControl.LoadDocument(await GetStream());
            pdfViewerControl.GoToPage(1);
            // A one-page document enables agree at once; longer ones need PageChanged or the down
            // button to reach the end.
            epAgree.IsEnabled = pdfViewerControl.PageCount == 1;
            epDown.IsVisible = !epAgree.IsEnabled;
            IAgree = false;

            pdfViewerControl.Focus();
        }

        private void EpDown_Clicked(object sender, EventArgs e)
        {
            if (scrollToEnd)
            {
                pdfViewerControl.GoToPage(pdfViewerControl.PageCount);
            }
            else
            {
                pdfViewerControl.GoToNextPage();
            }

            // Going from page 2 to page 3 of 3 makes PageNumber equal PageCount, so agree is
            // enabled and the down button is hidden.
            epAgree.IsEnabled = pdfViewerControl.PageCount == pdfViewerControl.PageNumber;
            epDown.IsVisible = !epAgree.IsEnabled;
            IAgree = false;
        }
    }
}
