// Stands in for Android.Views (View, View.MeasureSpec), Android.Widget (TextView, Toast), Android.Util (ComplexUnitType),
// Android.Graphics (Typeface) and Android.Runtime of Xamarin.Android.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1 << 30, AtMost = unchecked((int)0x80000000) }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        /// <summary>The token of the window the view is attached to.</summary>
        public Android.OS.IBinder WindowToken { get; } = new WindowBinder();
        sealed class WindowBinder : Java.Lang.Object, Android.OS.IBinder { }
        public int MeasuredWidth { get; protected set; }
        public int MeasuredHeight { get; protected set; }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // The spec's size is taken here whatever its mode, while Android's View uses its
            // suggested minimum size for an Unspecified spec.
            MeasuredWidth = MeasureSpec.GetSize(widthMeasureSpec);
            MeasuredHeight = MeasureSpec.GetSize(heightMeasureSpec);
        }

        public static class MeasureSpec
        {
            const int ModeMask = unchecked((int)0xC0000000);
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);
            internal static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
            internal static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    /// <summary>A text view measured with a fixed font metric: each character is 0.55 em wide, a line is 1.17 em high.</summary>
    public class TextView : View
    {
        public const double CharWidthEm = 0.55, LineHeightEm = 1.17;
        string text = "";
        float textSizePx = 14 * 2.625f;

        public TextView(Context context) : base(context) { }
        /// <summary>
        /// Typeface is stored but never changes the measured size here, unlike Android, where the
        /// font shapes the text's width.
        /// </summary>
        public Typeface Typeface { get; set; } = Typeface.Default;

        public enum BufferType { Normal, Spannable, Editable }

        public void SetText(string text, BufferType type) => this.text = text ?? "";

        /// <summary>
        /// Dip and Sp are both multiplied by a fixed 2.625 here, while Android scales Dip by the
        /// display density and Sp also by the user's font scale.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) =>
            textSizePx = unit == ComplexUnitType.Px ? size : size * 2.625f;

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var wMode = MeasureSpec.GetMode(widthMeasureSpec);
            double maxWidth = wMode == MeasureSpecMode.Unspecified ? double.PositiveInfinity : MeasureSpec.GetSize(widthMeasureSpec);
            var (width, lines) = Layout(text, textSizePx, maxWidth);
            MeasuredWidth = wMode == MeasureSpecMode.Exactly ? MeasureSpec.GetSize(widthMeasureSpec) : (int)Math.Ceiling(width);
            int height = (int)Math.Ceiling(lines * textSizePx * LineHeightEm);
            var hMode = MeasureSpec.GetMode(heightMeasureSpec);
            int hSize = MeasureSpec.GetSize(heightMeasureSpec);
            MeasuredHeight = hMode == MeasureSpecMode.Exactly ? hSize : hMode == MeasureSpecMode.AtMost ? Math.Min(height, hSize) : height;
        }

        /// <summary>Wraps the text at word boundaries (breaking over-long words) and gives the widest line and the line count.</summary>
        internal static (double Width, int Lines) Layout(string text, double size, double maxWidth)
        {
            double charW = size * CharWidthEm, widest = 0;
            int lines = 0;
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                int perLine = double.IsInfinity(maxWidth) ? int.MaxValue : Math.Max(1, (int)(maxWidth / charW));
                int col = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int len = word.Length;
                    if (col > 0 && col + 1 + len > perLine) { widest = Math.Max(widest, col * charW); lines++; col = 0; }
                    else if (col > 0) col++;
                    while (len > perLine) { lines++; len -= perLine; widest = Math.Max(widest, perLine * charW); }
                    col += len;
                }
                widest = Math.Max(widest, col * charW);
            }
            return (widest, lines);
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>A toast shows on the screen for 2 s (Short) or 3.5 s (Long); the last ones are kept in <see cref="Shown"/>.</summary>
    public sealed class Toast : Java.Lang.Object
    {
        const int Keep = 20;
        static readonly List<Toast> shown = new List<Toast>();

        Toast(string text, ToastLength duration) { Text = text; Duration = duration; }
        public string Text { get; }
        public ToastLength Duration { get; }
        public DateTime ShownAt { get; private set; }
        public bool IsShowing => ShownAt != default && DateTime.UtcNow < ShownAt.AddMilliseconds(Duration == ToastLength.Long ? 3500 : 2000);

        /// <summary>The last toasts shown (at most 20), oldest first.</summary>
        public static IReadOnlyList<Toast> Shown { get { lock (shown) return shown.ToList(); } }
        /// <summary>Raised when a toast shows.</summary>
        public static event Action<Toast> Showing;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

        /// <summary>
        /// Show only records the toast and raises Showing at once on the calling thread, so nothing
        /// is drawn, whereas Android queues toasts so each waits for the one before.
        /// </summary>
        public void Show()
        {
            ShownAt = DateTime.UtcNow;
            lock (shown)
            {
                shown.Add(this);
                if (shown.Count > Keep) shown.RemoveAt(0);
            }
            Showing?.Invoke(this);
        }

        public override string ToString() => Text;
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }
}

namespace Android.Graphics
{
    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public sealed class Typeface : Java.Lang.Object
    {
        Typeface(string family, TypefaceStyle style) { Family = family; Style = style; }
        public string Family { get; }
        public TypefaceStyle Style { get; }
        public static Typeface Default { get; } = new Typeface("sans-serif", TypefaceStyle.Normal);
        public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(familyName, style);
    }
}

namespace Android.Runtime
{
    /// <summary>Only imported by the drivers; the namespace needs a type.</summary>
    public static class JNIEnv
    {
    }
}
