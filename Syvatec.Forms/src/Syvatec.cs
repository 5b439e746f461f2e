using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Plugin.SimpleAudioPlayer;
using Realms;
using Syvatec.Forms.Models;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms
{
    /// <summary>
    /// The framework hub: the running app, its add-ins and their hooks, the app's Realm and local
    /// settings, the sync queue, navigation and dialogs on the current page, the main thread, the
    /// connectivity level and the brand colours and styles that pages read from App.Resources.
    /// </summary>
    public static partial class Syvatec
    {
        /// <summary>
        /// Network levels. Syvatec means the configured server answers a ping, which the offline
        /// sync and polling commands require.
        /// </summary>
        public enum NetworkAccessEnum
        {
            Unknown,
            None,
            Local,
            ConstrainedInternet,
            Internet,
            Syvatec
        }

        #region Application

        public static IDisplay App { get; private set; }

        public static string Name => App?.Name ?? AppInfo.Name;

        /// <summary>
        /// Dot-separated integers, e.g. "1.2.34", compared part by part by SyvatecService.IsUpgrade.
        /// </summary>
        public static string Version => App?.Version ?? AppInfo.VersionString + "." + AppInfo.BuildString;

        /// <summary>
        /// While the app is loading, validation is skipped.
        /// </summary>
        public static bool Loading => App?.Loading ?? false;

        /// <summary>
        /// Loaded assemblies; the value tells whether the module is the main application.
        /// </summary>
        public static Dictionary<Assembly, bool> Modules { get; } = new Dictionary<Assembly, bool>();

        /// <summary>
        /// The json* classes of every module, keyed by the type name without "json", lower-cased,
        /// so JsonInterfaceConverter finds "data" types in any assembly.
        /// </summary>
        public static Dictionary<string, Type> JsonClasses { get; } = new Dictionary<string, Type>();

        /// <summary>
        /// Opened by the splash page once its fade is done.
        /// </summary>
        public static ManualResetEvent loading = new ManualResetEvent(false);

        public static List<Func<Task>> AfterLogged { get; } = new List<Func<Task>>();
        public static List<Func<Task>> AfterLoading { get; } = new List<Func<Task>>();
        public static List<SyvatecSyncObj> SyncObj_Subscriptions { get; } = new List<SyvatecSyncObj>();

        public static IHomePage HomePage { get; set; }

        public static bool SettingsMode { get; set; }
        public static bool OfflinePageIsVisible { get; set; }
        public static bool QuickMode { get; set; }

        /// <summary>
        /// Stores the app, registers the core module and its json classes, applies the saved
        /// UISetup (the splash reads it at once), runs the add-in inits and shows the splash.
        /// </summary>
        public static void Init(IDisplay app, Action[] addinInits)
        {
            App = app;

            var core = typeof(Syvatec).GetTypeInfo().Assembly;
            if (!Modules.ContainsKey(core)) Modules.Add(core, false);
            foreach (var type in core.GetTypes().Where(t => t.Name.StartsWith("json") && t.Name.Length > 4))
            {
                JsonClasses[type.Name.Substring(4).ToLower()] = type;
            }

            // The server level is known only once a login has passed, so it is probed again
            // before the first sync starts.
            AfterLogged.Add(async () => await GetConnectivityStatus(false));

            // Device logs and device settings reach the server through the OfflineREST table.
            SyncObj_Subscriptions.Add(new SyvatecSyncObj
            {
                SyncObjs = new string[] { nameof(OfflineREST) },
                IsLoading = () => true,
                Init = InitCoreSyncObj
            });

            Connectivity.ConnectivityChanged += async (s, e) => await GetConnectivityStatus(true);

            Models.UISetup.Load();

            foreach (var init in addinInits ?? Array.Empty<Action>())
            {
                init?.Invoke();
            }

            App.ShowSplash();
        }

        /// <summary>
        /// After the splash: the configured add-ins get their tables, the shell opens (its home
        /// page shows the login when nobody is logged in) and the network level is probed.
        /// </summary>
        public static void StartApp()
        {
            InvokeOnMainThread(async () =>
            {
                try
                {
                    InitSyncObj(false);
                    App.StartShell();
                    await GetConnectivityStatus(true);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Syvatec.StartApp: Throw Exceptions " + ex.Message);
                }
            });
        }

        public static async Task OnStart()
        {
            await GetConnectivityStatus(true);
        }

        /// <summary>
        /// The socket is closed while the app sleeps and opened again on resume.
        /// </summary>
        public static async Task OnSleep()
        {
            try
            {
                await SyvatecService.WebSocketService.Close();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Syvatec.OnSleep: Throw Exceptions " + ex.Message);
            }
        }

        public static async Task OnResume()
        {
            await GetConnectivityStatus(true);
            if (SyvatecService.UserInfo != null && SyvatecService.SystemInfo != null && SyvatecService.Connection.StoreId != null)
            {
                SyvatecService.WebSocketReconnect();
            }
        }

        /// <summary>
        /// A module is visible once it is loaded and, for add-ins with settings, once its mandatory
        /// settings hold a value.
        /// </summary>
        public static bool ModuleIsVisible(string module)
        {
            if (!Modules.Keys.Any(i => i.GetName().Name == module || i.GetName().Name.EndsWith("." + module) || i.GetName().Name.StartsWith(module + ".")))
                return false;
            if (!Connection.AddInSettings.TryGetValue(module, out AddInSetting setting))
                return true;
            return setting.Properties.Values.All(i => !i.Mandatory || !string.IsNullOrEmpty(i.Value?.ToString()));
        }

        /// <summary>
        /// Text of an embedded resource, or null when the assembly has none by that name.
        /// </summary>
        public static string ReadResource(Assembly asm, string resourceName)
        {
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Registers an add-in's settings; values saved earlier are read back into them.
        /// </summary>
        public static void AddInSettings(string key, AddInSetting setting)
        {
            Connection.AddInSettings[key] = setting;
            Connection.LoadAddInSettings(key, setting);
        }

        /// <summary>
        /// Runs each add-in's Init, which creates its SyncObj rows. With force every subscription
        /// runs; otherwise only those whose IsLoading says the add-in is configured.
        /// </summary>
        public static void InitSyncObj(bool force)
        {
            foreach (var subscription in SyncObj_Subscriptions)
            {
                try
                {
                    if (force || (subscription.IsLoading?.Invoke() ?? true))
                        subscription.Init?.Invoke();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Syvatec.InitSyncObj: Throw Exceptions " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Tells the listeners of "TableChanged" that the rows of a local table changed outside a
        /// sync (e.g. the table was truncated), so they read it again.
        /// </summary>
        public static void ExecuteTriggerOn(string name)
        {
            MessagingCenter.Send<object, string>(SyvatecService.MessageHub, "TableChanged", name);
        }

        static bool InitCoreSyncObj()
        {
            var result = false;
            RealmDB(realm =>
            {
                realm.Write(() =>
                {
                    if (realm.Find<SyncObj>(nameof(OfflineREST)) == null)
                    {
                        result = true;
                        realm.Add(new SyncObj { AddIn = "Syvatec.Forms", Name = nameof(OfflineREST), Priority = -1, Mode = SyncTypeEnum.OneWayToServer });
                    }
                });
            });
            return result;
        }

        #endregion

        #region Threading

        public static void InvokeOnMainThread(Action a)
        {
            if (MainThread.IsMainThread)
                a();
            else
                Device.BeginInvokeOnMainThread(a);
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> f)
        {
            return MainThread.IsMainThread ? f() : Device.InvokeOnMainThreadAsync(f);
        }

        public static Task InvokeOnMainThreadAsync(Action a)
        {
            if (MainThread.IsMainThread)
            {
                a();
                return Task.CompletedTask;
            }
            return Device.InvokeOnMainThreadAsync(a);
        }

        static Task<T> OnMainThread<T>(Func<Task<T>> f)
        {
            return MainThread.IsMainThread ? f() : Device.InvokeOnMainThreadAsync(f);
        }

        #endregion

        #region Dialogs and navigation

        static Page CurrentPage => App?.CurrentPage ?? Application.Current?.MainPage;

        /// <summary>
        /// The navigation of the shell's current section, or of the main page.
        /// </summary>
        static INavigation Navigation => (Shell.Current ?? App?.MainPage ?? Application.Current?.MainPage)?.Navigation;

        public static Task<bool> DisplayAlert(string message)
        {
            return DisplayAlert(Name, message, null, AppResources.Ok);
        }

        /// <summary>
        /// True when accept is pressed.
        /// </summary>
        public static Task<bool> DisplayAlert(string message, string accept)
        {
            return DisplayAlert(Name, message, accept, AppResources.Cancel);
        }

        /// <summary>
        /// A null accept shows the cancel button alone, and the answer is then false.
        /// </summary>
        public static Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return OnMainThread(async () =>
            {
                var page = CurrentPage;
                if (page == null) return false;
                if (accept == null)
                {
                    await page.DisplayAlert(title, message, cancel);
                    return false;
                }
                return await page.DisplayAlert(title, message, accept, cancel);
            });
        }

        /// <summary>
        /// Returns the chosen button, or the upper-cased Cancel text.
        /// </summary>
        public static Task<string> DisplayActionSheet(string title, string[] buttons)
        {
            return OnMainThread(async () =>
            {
                var cancel = AppResources.Cancel.ToUpper();
                var page = CurrentPage;
                if (page == null) return cancel;
                return await page.DisplayActionSheet(title, cancel, null, buttons) ?? cancel;
            });
        }

        public static Task Show(Page page)
        {
            return InvokeOnMainThreadAsync(async () => await Navigation.PushAsync(page));
        }

        public static Task Hide()
        {
            return InvokeOnMainThreadAsync(async () =>
            {
                var navigation = Navigation;
                if (navigation != null && navigation.NavigationStack.Count > 1)
                    await navigation.PopAsync();
            });
        }

        public static Task ShowModal(Page page)
        {
            return InvokeOnMainThreadAsync(async () => await Navigation.PushModalAsync(page));
        }

        public static Task HideModal()
        {
            return InvokeOnMainThreadAsync(async () =>
            {
                var navigation = Navigation;
                if (navigation != null && navigation.ModalStack.Count > 0)
                    await navigation.PopModalAsync();
            });
        }

        /// <summary>
        /// Asks the logged user for the password again; true when it was right.
        /// </summary>
        public static async Task<bool> PasswordRequest()
        {
            PasswordRequestPopup popup = null;
            await InvokeOnMainThreadAsync(async () =>
            {
                popup = new PasswordRequestPopup();
                await popup.Show();
            });
            return popup?.ViewModel.Auth ?? false;
        }

        /// <summary>
        /// Pushes a modal page from the given owner, e.g. a page that is itself modal.
        /// </summary>
        public static Task PushModalAsync(Page page, Page owner)
        {
            return InvokeOnMainThreadAsync(async () => await (owner?.Navigation ?? Navigation).PushModalAsync(page));
        }

        #endregion

        #region Shell menu

        /// <summary>
        /// Adds a core entry to the shell menu, titled by its icon glyph and text: Settings opens the
        /// settings wizard, Inbox the offline tables, About the information page.
        /// </summary>
        public static void AddMenuItem(Shell shell, FlyoutMenuItemsEnum item)
        {
            string icon, text;
            Func<Task> open;
            switch (item)
            {
                case FlyoutMenuItemsEnum.MenuSettings:
                    icon = Resources.Alias.settings; text = AppResources.Settings;
                    open = () => ShowModal(new NavigationPageEx(new SettingsPage(false)));
                    break;
                case FlyoutMenuItemsEnum.MenuInbox:
                    icon = Resources.Alias.inbox; text = AppResources.Inbox;
                    open = () => Show(new OfflinePage());
                    break;
                case FlyoutMenuItemsEnum.MenuAbout:
                    icon = Resources.Alias.info; text = AppResources.Information;
                    open = () => Show(new InformationPage());
                    break;
                default:
                    return;
            }

            shell.Items.Add(new MenuItem
            {
                Text = $"{icon} {text}",
                Command = new Command(async () =>
                {
                    Shell.Current.FlyoutIsPresented = false;
                    await Task.Delay(300);
                    try
                    {
                        await open();
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("Syvatec.AddMenuItem: Throw Exceptions " + ex.Message);
                    }
                })
            });
        }

        #endregion

        #region Database and settings

        static Realm realm;
        static string realmPath;
        static readonly object realmLock = new object();

        /// <summary>
        /// The app's one Realm, in the app data folder. It stays open, so objects read through
        /// RealmDB stay usable; a changed data folder opens the store found there.
        /// </summary>
        static Realm AppRealm
        {
            get
            {
                lock (realmLock)
                {
                    var path = Path.Combine(FileSystem.AppDataDirectory, "Syvatec.realm");
                    if (realm == null || realmPath != path)
                    {
                        realm = Realm.GetInstance(path);
                        realmPath = path;
                    }
                    return realm;
                }
            }
        }

        public static void RealmDB(Action<Realm> a)
        {
            a(AppRealm);
        }

        public static T RealmDB<T>(Func<Realm, T> f)
        {
            return f(AppRealm);
        }

        /// <summary>
        /// Local settings that travel with the login so the server knows this device.
        /// </summary>
        public static IEnumerable<string> ArrayLocalPreferences { get; } = new string[] { "DeviceId", "DeviceNo" };

        /// <summary>
        /// Reads a local setting from the Realm; a key never saved there falls back to Preferences
        /// (DeviceId is created there). Null when the key is missing.
        /// </summary>
        public static string Load_LocalSettings(string key)
        {
            var value = RealmDB(realm => realm.Find<LocalSettings>(key)?.Value);
            return value ?? Preferences.Get(key, null);
        }

        /// <summary>
        /// Writes a local setting (null removes it), mirrors it into Preferences, and with sync
        /// queues it for the server as a device setting.
        /// </summary>
        public static void Save_LocalSettings(string key, string value, bool sync = false)
        {
            RealmDB(realm =>
            {
                realm.Write(() =>
                {
                    var setting = realm.Find<LocalSettings>(key);
                    if (value == null)
                    {
                        if (setting != null) realm.Remove(setting);
                    }
                    else
                    {
                        realm.Add(new LocalSettings { Key = key, Value = value }, true);
                    }
                });
            });

            Preferences.Set(key, value);

            if (sync)
            {
                try
                {
                    OfflineREST_LocalSettings.Send(key, value);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Syvatec.Save_LocalSettings: Throw Exceptions " + ex.Message);
                }
            }
        }

        public static SyncTaskQueue SyncQueue { get; } = new SyncTaskQueue();

        /// <summary>
        /// Copies the app's Realm file into the documents folder. Throws on failure.
        /// </summary>
        public static void ExportDB()
        {
            var source = Path.Combine(FileSystem.AppDataDirectory, "Syvatec.realm");
            var folder = DependencyService.Get<IFileSystemService>()?.GetDocumentsFolder() ?? FileSystem.CacheDirectory;
            Directory.CreateDirectory(folder);
            File.Copy(source, Path.Combine(folder, $"{ReplaceInvalidChars(Name)}_{DateTime.Now:yyyyMMddHHmmss}.realm"), true);
        }

        #endregion

        #region Network and device status

        public static NetworkAccessEnum IsConnected => App?.IsConnected ?? isConnected;
        static NetworkAccessEnum isConnected = NetworkAccessEnum.Unknown;

        /// <summary>
        /// Works out the network level: the device's network access, raised to Syvatec when the
        /// configured server answers a ping. With notify the level is sent as "ConnectivityStatus".
        /// </summary>
        public static async Task GetConnectivityStatus(bool notify)
        {
            NetworkAccessEnum status;
            switch (Connectivity.NetworkAccess)
            {
                case NetworkAccess.Internet: status = NetworkAccessEnum.Internet; break;
                case NetworkAccess.ConstrainedInternet: status = NetworkAccessEnum.ConstrainedInternet; break;
                case NetworkAccess.Local: status = NetworkAccessEnum.Local; break;
                case NetworkAccess.None: status = NetworkAccessEnum.None; break;
                default: status = NetworkAccessEnum.Unknown; break;
            }

            if (status != NetworkAccessEnum.None && !string.IsNullOrEmpty(SyvatecService.Connection?.SyvatecHost))
            {
                try
                {
                    if (await SyvatecService.Ping()) status = NetworkAccessEnum.Syvatec;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Syvatec.GetConnectivityStatus: Throw Exceptions " + ex.Message);
                }
            }

            isConnected = status;
            if (App != null) App.IsConnected = status;

            if (notify)
            {
                InvokeOnMainThread(() =>
                {
                    MessagingCenter.Send<object, NetworkAccessEnum>(SyvatecService.MessageHub, "ConnectivityStatus", status);
                });
            }
        }

        /// <summary>
        /// Battery LED: green above 50%, orange above 20% or while charging, red below.
        /// </summary>
        public static void GetBatteryStatus(bool notify)
        {
            var level = Battery.ChargeLevel;
            var color = level < 0 ? Color.Gray
                : level > 0.5 || Battery.State == BatteryState.Charging || Battery.State == BatteryState.Full ? Color.Green
                : level > 0.2 ? Color.Orange : Color.Red;
            if (notify)
            {
                InvokeOnMainThread(() =>
                {
                    MessagingCenter.Send<object, Color>(SyvatecService.MessageHub, "BatteryStatus", color);
                });
            }
        }

        /// <summary>
        /// Offline storage LED: gray while no table holds data, red when a table failed, orange
        /// while some are never updated, waiting, updating or warned, green when all are updated.
        /// </summary>
        public static Color GetStorageStatus()
        {
            try
            {
                var statuses = RealmDB(realm => realm.All<SyncObj>().ToList().Select(i => i.Status).ToList());
                if (statuses.Count == 0 || statuses.All(i => i == SyncStatusEnum.NeverUpdate || i == SyncStatusEnum.None))
                    return Color.Gray;
                if (statuses.Any(i => i == SyncStatusEnum.WithError))
                    return Color.Red;
                if (statuses.Any(i => i != SyncStatusEnum.Updated && i != SyncStatusEnum.None))
                    return Color.Orange;
                return Color.Green;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Syvatec.GetStorageStatus: Throw Exceptions " + ex.Message);
                return Color.Red;
            }
        }

        /// <summary>
        /// Asks for the camera permission the scanners need; true when it is granted.
        /// </summary>
        public static async Task<bool> ValidateMediaPermission()
        {
            return await Permissions.RequestAsync<Permissions.Camera>().ConfigureAwait(false) == PermissionStatus.Granted;
        }

        #endregion

        #region Theme, UI and files

        public static bool DarkMode => Application.Current?.RequestedTheme == OSAppTheme.Dark;

        /// <summary>
        /// The user's date format (from getuserinfo, already in .NET notation) reduced to a short
        /// date with dd, MM and yyyy; dd/MM/yyyy before anybody logged in.
        /// </summary>
        public static string ShortDatePattern
        {
            get
            {
                var format = SyvatecService.UserInfo?.dateformat;
                if (string.IsNullOrEmpty(format)) return "dd/MM/yyyy";
                var separator = SyvatecService.UserInfo.dateseparator;
                if (string.IsNullOrEmpty(separator)) separator = new string(format.FirstOrDefault(c => !char.IsLetter(c)), 1).Trim('\0');
                var parts = new List<string>();
                foreach (var c in format.Where(char.IsLetter).Select(char.ToLower).Distinct())
                {
                    switch (c)
                    {
                        case 'd': parts.Add("dd"); break;
                        case 'm': parts.Add("MM"); break;
                        case 'y': parts.Add("yyyy"); break;
                    }
                }
                return parts.Count == 3 ? string.Join(separator, parts) : "dd/MM/yyyy";
            }
        }

        public static UISetup UISetup { get; set; }
        public static ScanditSetup ScanditSetup { get; set; }
        public static string HeaderImagePath { get; set; }
        public static bool HeaderImageIsDark { get; set; }
        public static ImageSource DefaultHeaderImage { get; set; }

        /// <summary>
        /// Mixes overlay into c by amount (0 keeps c, 1 gives overlay); c keeps its alpha.
        /// </summary>
        public static Color ColorOverlay(Color c, Color overlay, double amount)
        {
            return new Color(
                c.R + (overlay.R - c.R) * amount,
                c.G + (overlay.G - c.G) * amount,
                c.B + (overlay.B - c.B) * amount,
                c.A);
        }

        /// <summary>
        /// Pushes the brand colours into App.Resources, with the shades, styles and templates the
        /// pages read by key.
        /// </summary>
        public static void SetupResourceColor(CustomUI ui)
        {
            var resources = App?.Resources ?? Application.Current?.Resources;
            if (resources == null) return;
            SetColors(resources, ui);
            SetStyles(resources, ui);
        }

        /// <summary>
        /// An image from a setup value: a server path, a web address, an embedded resource of a
        /// loaded module, or a file.
        /// </summary>
        public static ImageSource GetImageSource(object resource)
        {
            var name = resource?.ToString();
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("/")) return ImageSource.FromUri(new Uri(RestService.UrlImage(name)));
            if (Uri.TryCreate(name, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                return ImageSource.FromUri(uri);
            var module = Modules.Keys.FirstOrDefault(i => i.GetManifestResourceNames().Contains(name));
            if (module != null) return ImageSource.FromResource(name, module);
            return ImageSource.FromFile(name);
        }

        static ISimpleAudioPlayer beep;
        static ISimpleAudioPlayer wrongBeep;

        /// <summary>
        /// Short tones played on a good and on a rejected scan.
        /// </summary>
        public static ISimpleAudioPlayer Beep => beep ?? (beep = CreateTone(2400, 0.12));
        public static ISimpleAudioPlayer WrongBeep => wrongBeep ?? (wrongBeep = CreateTone(400, 0.35));

        static ISimpleAudioPlayer CreateTone(double frequency, double seconds)
        {
            const int rate = 16000;
            int samples = (int)(rate * seconds);
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray()); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                    writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / rate) * short.MaxValue * 0.5));
            }
            stream.Position = 0;
            var player = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            player.Load(stream);
            return player;
        }

        /// <summary>
        /// Downloads into the app data folder under fileName and returns the local path, or null
        /// when the download fails.
        /// </summary>
        public static async Task<string> DownloadImage(Uri uri, string fileName)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var bytes = await client.GetByteArrayAsync(uri);
                    var path = Path.Combine(FileSystem.AppDataDirectory, ReplaceInvalidChars(fileName));
                    File.WriteAllBytes(path, bytes);
                    return path;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Syvatec.DownloadImage: Throw Exceptions " + ex.Message);
                return null;
            }
        }

        public static void RemoveFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Syvatec.RemoveFile: Throw Exceptions " + ex.Message);
            }
        }

        public static bool DownloadAndInstall(string apkUrl, bool isUpgrade)
        {
            return DependencyService.Get<IFileSystemService>()?.DownloadAndInstall(apkUrl, isUpgrade) ?? false;
        }

        /// <summary>
        /// Replaces the characters a file name may not hold with "_".
        /// </summary>
        public static string ReplaceInvalidChars(string s)
        {
            if (s == null) return null;
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '/', '\\' }).ToArray();
            return new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        #endregion
    }

    /// <summary>
    /// The core entries of the shell menu.
    /// </summary>
    public enum FlyoutMenuItemsEnum
    {
        MenuSettings,
        MenuInbox,
        MenuAbout
    }
}
