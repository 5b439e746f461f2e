/*
 * Measures the size text needs at a given width and font size. fontName defaults to null.
 */
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Services
{
    public interface ITextMeterService
    {
        double MeasureTextSize(
            string text,
            double width,
            double fontSize,
            string fontName = null
        );
    }
}
