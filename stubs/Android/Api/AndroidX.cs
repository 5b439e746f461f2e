// Stands in for AndroidX.Core.Content.FileProvider (AndroidX Core) of Xamarin.Android.
using System;
using Android.Content;

namespace AndroidX.Core.Content
{
    /// <summary>Hands out content: URIs for files (content://authority/root/absolute-path), which ContentResolver opens again.</summary>
    public class FileProvider : Java.Lang.Object
    {
        const string Root = "/root";

        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + Root + new Uri(file.AbsolutePath).AbsolutePath);

        internal static string PathOf(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file") return uri.Path;
            if (uri.Scheme == "content" && uri.Path?.StartsWith(Root + "/") == true) return uri.Path.Substring(Root.Length);
            return null;
        }
    }
}
