// Stands in for Android.Provider (Settings.Secure, Settings.Global, MediaStore) of Xamarin.Android.
using System;
using System.IO;
using Android.Content;
using Xamarin.Essentials;

namespace Android.Provider
{
    /// <summary>Only imported (<c>using static</c>) by the drivers.</summary>
    public class MediaStore : Java.Lang.Object
    {
    }

    public static class Settings
    {
        public const string ActionSecuritySettings = "android.settings.SECURITY_SETTINGS";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static int GetInt(ContentResolver cr, string name, int def) => Settings.GetInt(name, def);

            /// <summary>android_id: a 64-bit id made once for this device and kept in the app data folder.</summary>
            public static string GetString(ContentResolver cr, string name)
            {
                if (name != AndroidId) return null;
                string file = Path.Combine(DeviceStandIn.AppDataDirectory, ".android_id");
                lock (typeof(Secure))
                {
                    if (File.Exists(file)) return File.ReadAllText(file).Trim();
                    string id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    Directory.CreateDirectory(DeviceStandIn.AppDataDirectory);
                    File.WriteAllText(file, id);
                    return id;
                }
            }
        }

        public static class Global
        {
            public static int GetInt(ContentResolver cr, string name, int def) => Settings.GetInt(name, def);
        }

        /// <summary>
        /// Every name except install_non_market_apps gives def in this stub, while Android returns
        /// the value stored for that setting.
        /// </summary>
        static int GetInt(string name, int def) =>
            name == "install_non_market_apps" ? (Android.Content.PM.PackageManager.UnknownSourcesAllowed ? 1 : 0) : def;
    }
}
