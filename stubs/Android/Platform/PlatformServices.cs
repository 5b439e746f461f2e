// Stands in for the Xamarin.Forms Android platform services (AndroidPlatformServices, AndroidTicker, the isolated
// store, the device info and the system styles) that Forms.Init installs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Installs the Device services that Forms.Init sets up. Calls that must run on the UI thread,
    /// StartTimer (which re-queues Tick while the callback returns true) and the 16 ms animation
    /// ticker all go through UiThread's queue and its delayed messages. Hashing, HTTP streams and
    /// the folder-backed isolated store call .NET directly.
    /// </summary>
    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !UiThread.IsCurrent;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is fixed at Light here, whereas the real platform follows the device's night
        /// mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => UiThread.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick() { if (callback()) UiThread.PostDelayed(interval, Tick); }
            UiThread.PostDelayed(interval, Tick);
        }

        public Ticker CreateTicker() => new UiTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Hex(SHA1.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
        /// <summary>
        /// This always gives Color.Default, while the real platform looks up Android's named
        /// colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>Android's named font sizes (sp).</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
            _ => typeof(Button).IsAssignableFrom(targetElementType) ? 14 : typeof(Label).IsAssignableFrom(targetElementType) ? 14 : 18
        };

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore(Path.Combine(DeviceStandIn.AppDataDirectory, ".isolated"));
        /// <summary>
        /// This only records the URI for Forms.OpenedUris, whereas the real platform starts an
        /// activity with a view intent.
        /// </summary>
        public void OpenUriAction(Uri uri) { lock (Forms.openedUris) Forms.openedUris.Add(uri); }
        public void QuitApplication() => Forms.Activity?.Finish();

        /// <summary>What a native view would ask for, with the fixed font metric of the TextView stand-in.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var type = view.GetType();
            string text = (type.GetProperty("Text")?.GetValue(view) as string) is { Length: > 0 } t ? t : type.GetProperty("Placeholder")?.GetValue(view) as string;
            double fontSize = type.GetProperty("FontSize")?.GetValue(view) is double f && f > 0 ? f : 14;
            double minHeight = view is Button || view is InputView || view is Picker || view is DatePicker || view is TimePicker || view is SearchBar ? 48 : 0;
            if (view is Switch) return new SizeRequest(new Size(51, 32));
            if (view is ActivityIndicator || view is ProgressBar) return new SizeRequest(new Size(48, 48));
            if (text == null && minHeight == 0) return new SizeRequest(new Size(40, 40));
            double pad = minHeight > 0 ? 16 : 0;
            var (w, lines) = global::Android.Widget.TextView.Layout(text ?? "", fontSize, Math.Max(1, widthConstraint - pad));
            var size = new Size(Math.Min(w + pad, widthConstraint), Math.Max(minHeight, lines * fontSize * global::Android.Widget.TextView.LineHeightEm));
            return new SizeRequest(size, new Size(Math.Min(size.Width, fontSize * 2), size.Height));
        }

        /// <summary>Animation frames every 16 ms on the UI thread while the ticker is on.</summary>
        sealed class UiTicker : Ticker
        {
            int generation;
            protected override void EnableTimer()
            {
                int g = ++generation;
                void Frame() { if (g != generation) return; SendSignals(); UiThread.PostDelayed(TimeSpan.FromMilliseconds(16), Frame); }
                UiThread.PostDelayed(TimeSpan.FromMilliseconds(16), Frame);
            }
            protected override void DisableTimer() => generation++;
        }

        sealed class FolderStore : IIsolatedStorageFile
        {
            readonly string root;
            public FolderStore(string root) { this.root = root; Directory.CreateDirectory(root); }
            string Full(string path) => Path.Combine(root, path.TrimStart('/', '\\'));
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    /// <summary>A phone screen: 1080 x 2160 px at 420 dpi (2.625 px per unit), portrait.</summary>
    internal sealed class AndroidDeviceInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        /// <summary>
        /// The screen size and scale are fixed here, whereas the real platform reads them from the
        /// display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 2160);
        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 2160 / ScalingFactor);
        public override double ScalingFactor => 2.625;
    }

    /// <summary>The system text styles (Device.Styles) as Android's text appearances give them.</summary>
    internal sealed class AndroidSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            void Add(string key, double size, FontAttributes attributes = FontAttributes.None)
            {
                var style = new Style(typeof(Label));
                style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = size });
                style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = attributes });
                dictionary[key] = style;
            }
            Add(Device.Styles.BodyStyleKey, 14);
            Add(Device.Styles.TitleStyleKey, 20, FontAttributes.Bold);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return dictionary;
        }
    }
}
