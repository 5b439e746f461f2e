/*
 * Measures how tall text becomes when wrapped to a maximum width, using an unattached TextView and
 * caching the typeface of the last named font.
 */
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using Syvatec.Forms.Services;

namespace AlreRa.Droid.Services
{
    public class TextMeterService : ITextMeterService
    {
        private Typeface textTypeface;
        private string textTypefaceName;

        /// <summary>
        /// The font size is applied in pixels. The width is an upper bound and the height is
        /// unconstrained, so MeasuredHeight is the wrapped text's natural height.
        /// </summary>
        public double MeasureTextSize(string text, double width, double fontSize, string fontName = null)
        {
            var textView = new TextView(Android.App.Application.Context) { Typeface = GetTypeface(fontName) };
            textView.SetText(text, TextView.BufferType.Normal);
            textView.SetTextSize(ComplexUnitType.Px, (float)fontSize);
            int widthMeasureSpec = View.MeasureSpec.MakeMeasureSpec((int)width, MeasureSpecMode.AtMost);
            int heightMeasureSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            textView.Measure(widthMeasureSpec, heightMeasureSpec);
            return textView.MeasuredHeight;
        }

        /// <summary>
        /// A null name gives the default typeface and leaves the cache alone; a different name
        /// replaces the cached typeface.
        /// </summary>
        private Typeface GetTypeface(string fontName)
        {
            if (fontName == null)
                return Typeface.Default;
            if (textTypeface == null || textTypefaceName != fontName)
            {
                textTypeface = Typeface.Create(fontName, TypefaceStyle.Normal);
                textTypefaceName = fontName;
            }
            return textTypeface;
        }
    }
}
