// Stands in for Xamarin.Forms.Forms of the Xamarin.Forms Android platform (Forms.Init), plus the hooks through which
// the system side (a host program or a test) drives the UI thread and reads what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        internal static readonly List<Uri> openedUris = new List<Uri>();

        public static bool IsInitialized { get; private set; }
        public static Context Context { get; private set; }
        /// <summary>The activity that loaded the application.</summary>
        public static FormsAppCompatActivity Activity { get; internal set; }

        /// <summary>Installs the Android platform services: call it on the UI thread (see <see cref="Invoke"/>), as OnCreate does.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            UiThread.EnsureStarted();
            Context = activity;
            if (IsInitialized) return;
            DeviceStandIn.IsMainThread = () => UiThread.IsCurrent;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, AndroidSystemResources>();
            PageHost.SubscribeDialogs();
            UiThread.AfterEachMessage = PageHost.Sync;
            IsInitialized = true;
        }

        /// <summary>Runs <paramref name="action"/> on the UI thread and waits for it; its exception is rethrown.</summary>
        public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        public static T Invoke<T>(Func<T> func)
        {
            if (UiThread.IsCurrent) return func();
            var done = new TaskCompletionSource<T>();
            UiThread.Post(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
            try { return done.Task.GetAwaiter().GetResult(); }
            catch (Exception ex) { ExceptionDispatchInfo.Capture(ex).Throw(); throw; }
        }

        /// <summary>Starts <paramref name="func"/> on the UI thread; the task ends when the work it started ends.</summary>
        public static Task RunOnUiThread(Func<Task> func)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiThread.Post(async () => { try { await func(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); } });
            return done.Task;
        }

        /// <summary>Waits until the UI thread has drained its queue and no timer is due soon; false if <paramref name="max"/> passed first.</summary>
        public static bool WaitForIdle(TimeSpan max) => UiThread.WaitForIdle(max);

        /// <summary>The async void handlers and commands started on the UI thread that have not ended yet (e.g. one awaiting a delay).</summary>
        public static int RunningHandlers => UiThread.Running;

        /// <summary>Raised (on the UI thread) for an exception no code caught there; it is also written to standard error.</summary>
        public static event Action<Exception> UnhandledException { add => UiThread.Unhandled += value; remove => UiThread.Unhandled -= value; }

        /// <summary>The page the user sees now: the top modal page, else the current page of the main page's containers. Read it on the UI thread.</summary>
        public static Page CurrentPage => PageHost.VisibleChain().LastOrDefault();

        /// <summary>The visible pages, outermost first (e.g. the Shell, then its current page).</summary>
        public static IReadOnlyList<Page> VisiblePages => PageHost.VisibleChain();

        /// <summary>The modal pages, bottom first.</summary>
        public static IReadOnlyList<Page> ModalPages => PageHost.ModalStack;

        /// <summary>The open alerts, action sheets and prompts, oldest first; answer them on the UI thread.</summary>
        public static IReadOnlyList<PlatformDialog> Dialogs { get { lock (PageHost.Dialogs) return PageHost.Dialogs.ToList(); } }

        /// <summary>The URIs the app asked the system to open (Device.OpenUri / Launcher), oldest first.</summary>
        public static IReadOnlyList<Uri> OpenedUris { get { lock (openedUris) return openedUris.ToList(); } }

        /// <summary>The user presses Back: goes to the activity's OnBackPressed on the UI thread (dialog, flyout, page, modal pop, else the activity closes).</summary>
        public static void PressBack() => Invoke(() =>
        {
            if (Activity != null && !Activity.IsDestroyed) Activity.OnBackPressed();
            else PageHost.BackPressed();
        });
    }
}
