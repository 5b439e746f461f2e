// Stands in for SignaturePad.Forms: SignaturePadView (a pad that collects pen strokes and renders
// them to an image), SignatureImageFormat and ImageConstructionSettings. Strokes come from the
// device stand-in through SignaturePadView.DrawStroke.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        /// <summary>
        /// Only Png is defined in this stub; the SignaturePad.Forms enum also has Jpeg.
        /// </summary>
        Png
    }

    public class ImageConstructionSettings
    {
        public Color? StrokeColor { get; set; }
        public Color? BackgroundColor { get; set; }
        public float? StrokeWidth { get; set; }
    }

    public class SignaturePadView : ContentView
    {
        /// <summary>
        /// All strokes' points in drawing order; Point.Zero separates two strokes.
        /// </summary>
        public static readonly BindableProperty PointsProperty =
            BindableProperty.Create(nameof(Points), typeof(IEnumerable<Point>), typeof(SignaturePadView), Array.Empty<Point>(),
                propertyChanged: (b, o, n) => ((SignaturePadView)b).OnPointsChanged((IEnumerable<Point>)n));

        static readonly List<WeakReference<SignaturePadView>> pads = new List<WeakReference<SignaturePadView>>();

        readonly List<Point[]> strokes = new List<Point[]>();
        bool updating;

        public SignaturePadView()
        {
            lock (pads)
            {
                pads.RemoveAll(w => !w.TryGetTarget(out _));
                pads.Add(new WeakReference<SignaturePadView>(this));
            }
        }

        public event EventHandler StrokeCompleted;
        public event EventHandler Cleared;

        public IEnumerable<Point> Points
        {
            get => (IEnumerable<Point>)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public bool IsBlank => strokes.Count == 0;

        public void Clear()
        {
            strokes.Clear();
            SetPointsFromStrokes();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A finger draws one stroke (device stand-in hook): it lands on every signature pad on screen
        /// (it and its ancestors visible and enabled, its page attached to the application). Returns
        /// whether any pad took it.
        /// </summary>
        public static bool DrawStroke(IEnumerable<Point> stroke)
        {
            var points = stroke?.ToArray() ?? Array.Empty<Point>();
            if (points.Length == 0)
                return false;
            SignaturePadView[] visible;
            lock (pads)
                visible = pads.Select(w => w.TryGetTarget(out var p) ? p : null).Where(p => p != null && p.IsOnScreen()).ToArray();
            foreach (var pad in visible)
            {
                pad.strokes.Add(points);
                pad.SetPointsFromStrokes();
                pad.StrokeCompleted?.Invoke(pad, EventArgs.Empty);
            }
            return visible.Length > 0;
        }

        /// <summary>
        /// The strokes drawn as an image (null when the pad is blank): the strokes' bounding box with
        /// a margin, black strokes on white unless the settings say otherwise.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, ImageConstructionSettings settings = null)
        {
            if (IsBlank)
                return Task.FromResult<Stream>(null);
            var all = strokes.ToArray();
            // The format argument is not read here: this stub always encodes a PNG, whereas the
            // library encodes the image in the format it is asked for.
            return Task.Run<Stream>(() => new MemoryStream(SignatureImage.Png(all,
                settings?.StrokeColor ?? Color.Black, settings?.BackgroundColor ?? Color.White, settings?.StrokeWidth ?? 2f)));
        }

        void OnPointsChanged(IEnumerable<Point> points)
        {
            if (updating)
                return;
            strokes.Clear();
            var current = new List<Point>();
            foreach (var p in points ?? Enumerable.Empty<Point>())
            {
                if (p == Point.Zero)
                {
                    if (current.Count > 0) strokes.Add(current.ToArray());
                    current.Clear();
                }
                else
                    current.Add(p);
            }
            if (current.Count > 0) strokes.Add(current.ToArray());
        }

        void SetPointsFromStrokes()
        {
            updating = true;
            try
            {
                Points = strokes.SelectMany((s, i) => i == 0 ? s : new[] { Point.Zero }.Concat(s)).ToArray();
            }
            finally { updating = false; }
        }

        bool IsOnScreen()
        {
            Element e = this;
            for (; e != null && !(e is Application); e = e.Parent)
                if (e is VisualElement ve && (!ve.IsVisible || !ve.IsEnabled))
                    return false;
            return e != null;
        }
    }

    /// <summary>Draws strokes into an RGBA bitmap and writes it as a PNG.</summary>
    static class SignatureImage
    {
        const int Margin = 8;
        const int MaxSide = 1024;

        public static byte[] Png(Point[][] strokes, Color stroke, Color background, float strokeWidth)
        {
            var pts = strokes.SelectMany(s => s).ToArray();
            double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
            double w = pts.Max(p => p.X) - minX, h = pts.Max(p => p.Y) - minY;
            double scale = Math.Min(1, (MaxSide - 2 * Margin) / Math.Max(1, Math.Max(w, h)));
            int width = (int)Math.Ceiling(w * scale) + 2 * Margin + 1, height = (int)Math.Ceiling(h * scale) + 2 * Margin + 1;
            var pixels = new byte[width * height * 4];
            byte[] bg = Rgba(background), fg = Rgba(stroke);
            for (int i = 0; i < pixels.Length; i += 4)
                Buffer.BlockCopy(bg, 0, pixels, i, 4);
            int r = Math.Max(0, (int)Math.Round(strokeWidth / 2));
            foreach (var s in strokes)
            {
                var mapped = s.Select(p => ((int)Math.Round((p.X - minX) * scale) + Margin, (int)Math.Round((p.Y - minY) * scale) + Margin)).ToArray();
                for (int i = 0; i < mapped.Length; i++)
                {
                    var a = mapped[i];
                    var b = i + 1 < mapped.Length ? mapped[i + 1] : a;
                    int steps = Math.Max(Math.Abs(b.Item1 - a.Item1), Math.Abs(b.Item2 - a.Item2));
                    for (int k = 0; k <= steps; k++)
                    {
                        int x = steps == 0 ? a.Item1 : a.Item1 + (b.Item1 - a.Item1) * k / steps;
                        int y = steps == 0 ? a.Item2 : a.Item2 + (b.Item2 - a.Item2) * k / steps;
                        for (int dy = -r; dy <= r; dy++)
                            for (int dx = -r; dx <= r; dx++)
                                if (x + dx >= 0 && x + dx < width && y + dy >= 0 && y + dy < height)
                                    Buffer.BlockCopy(fg, 0, pixels, ((y + dy) * width + x + dx) * 4, 4);
                    }
                }
            }
            return Encode(width, height, pixels);
        }

        static byte[] Rgba(Color c) => new[] { (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255), (byte)(c.A * 255) };

        static byte[] Encode(int width, int height, byte[] rgba)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++)
                {
                    z.WriteByte(0); // no filter
                    z.Write(rgba, y * width * 4, width * 4);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, width);
            BigEndian(ihdr, 4, height);
            ihdr[8] = 8;  // bits per channel
            ihdr[9] = 6;  // RGBA
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
