// Stands in for Android.App (Application, Activity with its life cycle, PendingIntent) of Xamarin.Android.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    /// <summary>Declares an activity in the app's manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        static Context context;
        static string packageName;

        /// <summary>The application context of the running app.</summary>
        public static Context Context { get => context ??= new Application(); set => context = value; }

        /// <summary>The package name; by default made from the app's name (DeviceStandIn.AppName). A host may set it.</summary>
        public static string PackageNameValue
        {
            get => packageName ??= "app." + Xamarin.Essentials.DeviceStandIn.AppName.ToLowerInvariant().Replace(' ', '_');
            set => packageName = value;
        }
    }

    /// <summary>
    /// An activity with Android's life cycle. The system side (a host) drives it through the Perform* methods,
    /// which call the protected callbacks in the order Android does.
    /// </summary>
    public class Activity : Context
    {
        /// <summary>Intents the app started with StartActivityForResult (e.g. a settings screen), oldest first.</summary>
        public static List<(Intent Intent, int RequestCode)> StartedIntents { get; } = new List<(Intent, int)>();

        Android.Views.Window window;
        public Android.Views.Window Window => window ??= new Android.Views.Window(this);
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed { get; private set; }
        public bool IsResumed { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>Back with nothing left to go back to closes the activity.</summary>
        public virtual void OnBackPressed() => Finish();

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            lock (StartedIntents)
                StartedIntents.Add((intent, requestCode));
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            if (IsResumed) PerformPause();
            PerformStop();
            PerformDestroy();
        }

        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformResume() { OnResume(); IsResumed = true; }
        public void PerformPause() { IsResumed = false; OnPause(); }
        public void PerformStop() => OnStop();
        public void PerformDestroy() { IsDestroyed = true; OnDestroy(); }
        public void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) { IntentSender = new IntentSender(intent); }
        public IntentSender IntentSender { get; }
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864 }
}
