// Stand-in for Syncfusion PDF (Syncfusion.Pdf, Syncfusion.Pdf.Barcode): a document of A4 pages that saves as a
// real PDF file; PdfQRBarcode draws its Text as a QR code (matrix from ZXing.Net) onto a page.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Syncfusion.Pdf
{
    public abstract class PdfPageBase
    {
        internal const float Width = 595, Height = 842;
        internal readonly StringBuilder Contents = new StringBuilder();
    }

    /// <summary>
    /// This page has no Graphics, so only PdfQRBarcode.Draw can put content on it, while
    /// Syncfusion's PdfPage offers Graphics for text, images and shapes.
    /// </summary>
    public class PdfPage : PdfPageBase { }

    public class PdfPageCollection
    {
        internal readonly List<PdfPage> Items = new List<PdfPage>();

        public PdfPage Add()
        {
            var page = new PdfPage();
            Items.Add(page);
            return page;
        }
    }

    public class PdfDocument
    {
        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        public void Save(Stream stream)
        {
            var objects = new List<string> { null, null };
            var kids = new StringBuilder();
            foreach (var page in Pages.Items)
            {
                string content = page.Contents.ToString();
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PdfPageBase.Width} {PdfPageBase.Height}] /Contents {objects.Count + 2} 0 R >>"));
                kids.Append(objects.Count).Append(" 0 R ");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {Pages.Items.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            var bytes = Encoding.Latin1.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Close(bool completely)
        {
            // Here Close(true) only empties the page list, while Syncfusion's
            // PdfDocument.Close(true) also disposes the document and its resources.
            if (completely) Pages.Items.Clear();
        }
    }

    static class FormattableString
    {
        public static string Invariant(System.FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Syncfusion.Pdf.Barcode
{
    public class PdfQRBarcode
    {
        public float XDimension { get; set; } = 1;
        public string Text { get; set; }

        /// <summary>Draws the code's dark modules as filled squares from the page's top-left corner.</summary>
        public void Draw(PdfPageBase page)
        {
            var matrix = new ZXing.QrCode.QRCodeWriter().encode(Text ?? string.Empty, ZXing.BarcodeFormat.QR_CODE, 0, 0);
            var sb = page.Contents.Append("0 0 0 rg\n");
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y])
                        sb.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {2} re\n", x * XDimension, PdfPageBase.Height - (y + 1) * XDimension, XDimension));
            sb.Append("f\n");
        }
    }
}
