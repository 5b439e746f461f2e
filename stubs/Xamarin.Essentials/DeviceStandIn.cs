// Stands in for the phone behind Xamarin.Essentials: the values and events the device gives the app.
// The device stand-in (stubs/Android, the host program) sets them; the defaults suit a run on this machine.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class DeviceStandIn
    {
        /// <summary>What the user answers when the app asks for the camera.</summary>
        public static PermissionStatus CameraPermission { get; set; } = PermissionStatus.Granted;

        /// <summary>The app's private data folder (ALRERA_DATA if set, else ~/.alrera).</summary>
        public static string AppDataDirectory { get; set; } =
            Environment.GetEnvironmentVariable("ALRERA_DATA") is string dir && dir.Length > 0
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrera");

        public static string Model { get; set; } = "Stand-in phone";
        public static string Manufacturer { get; set; } = "Stand-in";
        public static string DeviceName { get; set; } = Environment.MachineName;
        /// <summary>The Android version.</summary>
        public static string VersionString { get; set; } = "11";
        public static string AppName { get; set; } = "AlreRa";
        public static string AppVersion { get; set; } = "1.0";
        public static string AppBuild { get; set; } = "1";

        /// <summary>Tells whether the calling thread is the platform UI thread.</summary>
        public static Func<bool> IsMainThread { get; set; } = () => true;

        /// <summary>The last share request the app made (the share sheet shown to the user).</summary>
        public static ShareFileRequest LastShare { get; set; }

        /// <summary>The network changes: Connectivity.NetworkAccess takes the value and ConnectivityChanged is raised.</summary>
        public static void SetNetworkAccess(NetworkAccess access)
        {
            Connectivity.access = access;
            Connectivity.Raise(access);
        }
    }
}
