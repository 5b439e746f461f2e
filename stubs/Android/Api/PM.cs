// Stands in for Android.Content.PM (PackageManager, PackageInstaller and its sessions) of Xamarin.Android.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Content.PM
{
    public enum PackageInstallMode { FullInstall = 1, InheritExisting = 2 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, UiMode = 512, SmallestScreenSize = 2048 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>The device setting "install unknown apps" for this app (a managed handheld allows it).</summary>
        public static bool UnknownSourcesAllowed { get; set; } = true;

        /// <summary>
        /// This gives the settable UnknownSourcesAllowed, which is true by default, while on
        /// Android it is false unless the app declares REQUEST_INSTALL_PACKAGES and the user has
        /// allowed installs from it.
        /// </summary>
        public bool CanRequestPackageInstalls() => UnknownSourcesAllowed;
        public PackageInstaller PackageInstaller => PackageInstaller.Instance;
    }

    /// <summary>Install sessions write the package to a file; a committed session is recorded in <see cref="Requests"/>.</summary>
    public class PackageInstaller : Java.Lang.Object
    {
        internal static readonly PackageInstaller Instance = new PackageInstaller();
        readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        int nextId;

        /// <summary>Install requests the app committed, oldest first (what a host shows as "the system installer opened").</summary>
        public static List<InstallRequest> Requests { get; } = new List<InstallRequest>();

        public int CreateSession(SessionParams @params)
        {
            lock (sessions)
            {
                int id = ++nextId;
                string dir = Path.Combine(Xamarin.Essentials.FileSystem.CacheDirectory, "install-sessions", id.ToString());
                Directory.CreateDirectory(dir);
                sessions[id] = new Session(id, @params.Mode, dir);
                return id;
            }
        }

        public Session OpenSession(int sessionId)
        {
            lock (sessions)
                return sessions.TryGetValue(sessionId, out var s) ? s : throw new ArgumentException("Session " + sessionId + " does not exist");
        }

        public class SessionParams : Java.Lang.Object
        {
            public SessionParams(PackageInstallMode mode) { Mode = mode; }
            public PackageInstallMode Mode { get; }
        }

        public class Session : Java.Lang.Object, IDisposable
        {
            readonly List<string> files = new List<string>();
            bool committed;
            internal Session(int id, PackageInstallMode mode, string dir) { Id = id; Mode = mode; Dir = dir; }
            internal int Id { get; }
            internal PackageInstallMode Mode { get; }
            internal string Dir { get; }

            public Stream OpenWrite(string name, long offsetBytes, long lengthBytes)
            {
                if (committed) throw new InvalidOperationException("Session already committed");
                string path = Path.Combine(Dir, name + ".apk");
                files.Add(path);
                var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                s.Position = offsetBytes;
                return s;
            }

            /// <summary>
            /// Commit only records an InstallRequest for each written file and never sends the
            /// status Intent, while Android installs the package and reports the outcome through
            /// statusReceiver.
            /// </summary>
            public void Commit(IntentSender statusReceiver)
            {
                if (committed) throw new InvalidOperationException("Session already committed");
                committed = true;
                foreach (var f in files)
                    lock (Requests)
                        Requests.Add(new InstallRequest(Id, f, new FileInfo(f).Length, Mode, statusReceiver?.Intent));
            }

            public void Dispose() { }
        }
    }

    public sealed record InstallRequest(int SessionId, string PackageFile, long Length, PackageInstallMode Mode, Intent StatusReceiver)
    {
        public override string ToString() => $"install request (session {SessionId}): {PackageFile} ({Length} bytes, {Mode})";
    }
}
