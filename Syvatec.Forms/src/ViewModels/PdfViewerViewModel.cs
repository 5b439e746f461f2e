/*
 * Holds the title, subtitle and share command for a PDF viewer page. ShareCommand takes a view,
 * waits 100 ms on a background task, then asks the owning page to share its PdfFileName using that
 * view.
 */
using System.Threading.Tasks;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Syvatec.Forms.Syvatec;

namespace Syvatec.Forms.ViewModels
{
    public class PdfViewerViewModel : BaseViewModel
    {
        string subtitle;

        public string SubTitle
        {
            get => subtitle;
            set
            {
                SetProperty(ref subtitle, value);
            }
        }

        PdfViewerPage Owner;

        public Command ShareCommand { get; private set; }

        public PdfViewerViewModel(IPageHasViewModel page, string title, string subtitle): base(page)
        {
            Title = title;
            SubTitle = subtitle;
            // Owner is null when the page is not a PdfViewerPage.
            Owner = page as PdfViewerPage;

            ShareCommand = new Command<View>(view => 
                Task.Run(async () => 
                {
                    await Task.Delay(100);
                    Owner.SharePdf(Owner.PdfFileName, view);
                })
            );
        }
    }
}
