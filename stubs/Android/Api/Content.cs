// Stands in for Android.Content (Context, Intent, IntentSender, ContentResolver) and Android.Net.Uri of Xamarin.Android.
using System;
using System.IO;
using Android.Content.PM;

namespace Android.Content
{
    /// <summary>An app context: its package, its package manager, content resolver and external files folder.</summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        /// <summary>
        /// Other names give null in this stub, while Android returns the matching system service.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) => name == InputMethodService ? Android.Views.InputMethods.InputMethodManager.Instance : null;
        public virtual string PackageName => Android.App.Application.PackageNameValue;
        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public Java.Lang.Class Class => Java.Lang.Class.FromType(GetType());

        /// <summary>The app's folder on the shared storage: Android/data/&lt;package&gt;/files[/type].</summary>
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            string dir = Path.Combine(Android.OS.Environment.ExternalStorageRoot, "Android", "data", PackageName, "files", type ?? "");
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Java.Lang.Class type) { Component = type?.Name; }
        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Component { get; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public override string ToString() => "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Component != null ? "cmp=" + Component + " " : "") + "}";
    }

    public sealed class IntentSender : Java.Lang.Object
    {
        internal IntentSender(Intent intent) { Intent = intent; }
        public Intent Intent { get; }
    }

    /// <summary>Opens the files behind file: URIs and the content: URIs that FileProvider hands out.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            string path = AndroidX.Core.Content.FileProvider.PathOf(uri);
            // Only URIs that FileProvider.PathOf maps to a path can be opened here, while
            // Android's resolver also reaches other content providers.
            if (path == null)
                throw new FileNotFoundException("No content provider: " + uri);
            return File.OpenRead(path);
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        public string Scheme { get { int i = text.IndexOf(':'); return i > 0 ? text.Substring(0, i) : null; } }
        public string Authority { get { var u = Hierarchical; return u?.IsFile == false ? u.Authority : u == null ? null : ""; } }
        /// <summary>The decoded path of a hierarchical URI (null for opaque ones such as package:name).</summary>
        public string Path { get { var u = Hierarchical; return u == null ? null : System.Uri.UnescapeDataString(u.AbsolutePath); } }
        /// <summary>
        /// Without "://" a URI is opaque here, so "file:/a" has a null Path, while Android treats
        /// any part after the scheme that starts with a slash as hierarchical.
        /// </summary>
        System.Uri Hierarchical => text.Contains("://") && System.Uri.TryCreate(text, UriKind.Absolute, out var u) ? u : null;
        public override string ToString() => text;
    }
}
