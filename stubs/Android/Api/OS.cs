// Stands in for Android.OS (Build.VERSION, BuildVersionCodes, Environment, Bundle) of Xamarin.Android.
using System.IO;
using Xamarin.Essentials;

namespace Android.OS
{
    public enum BuildVersionCodes { JellyBeanMr1 = 17, O = 26, R = 30 }

    public sealed class Bundle : Java.Lang.Object
    {
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The API level of the device's Android version (DeviceStandIn.VersionString).</summary>
            public static BuildVersionCodes SdkInt
            {
                get
                {
                    // SdkInt is worked out here from DeviceStandIn.VersionString, and an empty or
                    // unparsable version gives 30, while on Android it is the level the system was
                    // built with.
                    string v = DeviceStandIn.VersionString ?? "";
                    int dot = v.IndexOf('.');
                    int.TryParse(dot < 0 ? v : v.Substring(0, dot), out int major);
                    bool minor1 = v.StartsWith(major + ".1");
                    int level = major switch
                    {
                        4 => minor1 ? 16 : 14, 5 => minor1 ? 22 : 21, 6 => 23, 7 => minor1 ? 25 : 24,
                        8 => minor1 ? 27 : 26, 9 => 28, 10 => 29, 11 => 30, 12 => 31, 13 => 33, 14 => 34,
                        _ => major > 14 ? 20 + major : 30
                    };
                    if (major == 4 && v.StartsWith("4.2")) level = 17;
                    return (BuildVersionCodes)level;
                }
            }
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        /// <summary>The shared ("external") storage: a folder "sdcard" in the device's app data folder.</summary>
        internal static string ExternalStorageRoot => Path.Combine(Path.GetFullPath(DeviceStandIn.AppDataDirectory), "sdcard");

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            string dir = Path.Combine(ExternalStorageRoot, type ?? "");
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }
    }
}
