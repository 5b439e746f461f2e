// Stands in for Xamarin.Essentials (Preferences, AppInfo, DeviceInfo, Connectivity, FileSystem, MainThread,
// DeviceDisplay, HapticFeedback, Share) on a device played by DeviceStandIn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Directory.CreateDirectory(DeviceStandIn.AppDataDirectory).FullName;

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
    }

    /// <summary>Key/value settings kept in preferences.json in the app data folder.</summary>
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        static Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                                  : new Dictionary<string, string>();

        /// <summary>
        /// Only string values are kept, in a JSON file read again on every call; Xamarin.Essentials
        /// also has overloads for bool, int, double and other types and keeps values in the
        /// platform's preference store.
        /// </summary>
        public static string Get(string key, string defaultValue)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>Setting null removes the key.</summary>
        public static void Set(string key, string value)
        {
            lock (gate)
            {
                var all = Load();
                if (value == null) all.Remove(key); else all[key] = value;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
        }
    }

    public static class AppInfo
    {
        public static string Name => DeviceStandIn.AppName;
        public static string VersionString => DeviceStandIn.AppVersion;
        public static string BuildString => DeviceStandIn.AppBuild;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;
        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? string.Empty;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;
        DeviceIdiom(string name) => this.name = name;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString() => name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Always reports Android whatever the host is, where Xamarin.Essentials reports the
        /// platform actually running.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        public static string Model => DeviceStandIn.Model;
        public static string Manufacturer => DeviceStandIn.Manufacturer;
        public static string Name => DeviceStandIn.DeviceName;
        public static string VersionString => DeviceStandIn.VersionString;
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;

        /// <summary>
        /// Unlike Xamarin.Essentials, the arguments carry no ConnectionProfiles, only the access
        /// level.
        /// </summary>
        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        internal static volatile NetworkAccess access = NetworkAccess.Internet;

        public static NetworkAccess NetworkAccess => access;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void Raise(NetworkAccess value) => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value));
    }

    public static class MainThread
    {
        public static bool IsMainThread => DeviceStandIn.IsMainThread();
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        /// <summary>Pixels.</summary>
        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>A 1080 x 2340 phone screen at 440 dpi.</summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2340, 2.75);

        /// <summary>
        /// Stored only: nothing keeps a screen awake, unlike Xamarin.Essentials, where true holds
        /// the display on.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public enum HapticFeedbackType
    {
        Click
    }

    public static class HapticFeedback
    {
        /// <summary>The stand-in device has no vibration motor: the tap is felt nowhere.</summary>
        public static void Perform(HapticFeedbackType type)
        {
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public static class Share
    {
        /// <summary>Opens the share sheet: the request becomes DeviceStandIn.LastShare.</summary>
        public static Task RequestAsync(ShareFileRequest request)
        {
            DeviceStandIn.LastShare = request;
            return Task.CompletedTask;
        }
    }
}
