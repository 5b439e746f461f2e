// Stand-in for Syncfusion SfPdfViewer (Syncfusion.SfPdfViewer.XForms): holds the loaded document, counts its
// pages, and pages through it (GoToPage / GoToNextPage raise PageChanged). It draws no page here.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    public class PageChangedEventArgs : EventArgs
    {
        public int PageNumber { get; internal set; }
        public bool IsLastPage { get; internal set; }
    }

    public class SfPdfViewer : View
    {
        public bool IsToolbarVisible { get; set; }
        public bool BookmarkPaneVisible { get; set; }
        public bool BookmarkNavigationEnabled { get; set; }
        public bool IsTextSearchEnabled { get; set; }
        public bool IsTextSelectionEnabled { get; set; }
        public bool AllowHyperlinkNavigation { get; set; }
        public bool EnableFormFilling { get; set; }
        public bool EnableScrollHead { get; set; }
        public bool IsPasswordViewEnabled { get; set; }
        public float ZoomPercentage { get; set; }

        /// <summary>The bytes of the loaded document (null when none).</summary>
        public byte[] Document { get; private set; }
        public int PageCount { get; private set; }
        public int PageNumber { get; private set; }

        public event EventHandler<PageChangedEventArgs> PageChanged;

        public void LoadDocument(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Document = copy.ToArray();
            }
            // The real viewer parses and renders the pages. This stub only counts page objects in
            // the raw bytes read as Latin-1, falls back to the largest /Count value, and keeps at
            // least one page.
            var text = Encoding.Latin1.GetString(Document);
            int pages = Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])").Count;
            if (pages == 0)
                pages = Regex.Matches(text, @"/Count\s+(\d+)").Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(1).Max();
            PageCount = Math.Max(1, pages);
            PageNumber = 0;
        }

        public void Unload()
        {
            Document = null;
            PageCount = PageNumber = 0;
        }

        public void GoToPage(int pageNumber)
        {
            if (Document == null) return;
            pageNumber = Math.Max(1, Math.Min(PageCount, pageNumber));
            if (pageNumber == PageNumber) return;
            PageNumber = pageNumber;
            PageChanged?.Invoke(this, new PageChangedEventArgs { PageNumber = pageNumber, IsLastPage = pageNumber == PageCount });
        }

        public void GoToNextPage() => GoToPage(PageNumber + 1);
    }
}
