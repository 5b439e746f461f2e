/*
 * Colours the status bar of the main activity's window and sets or clears its translucent-status
 * flag as transparent asks.
 */
using Android.Views;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AlreRa.Droid.Services
{
    public class NativeStatusBarService : INativeStatusBar
    {
        public void ChangeColor(Color statusbar_color, bool transparent)
        {
            var window = MainActivity.Current.Window;
            if (transparent)
                window.AddFlags(WindowManagerFlags.TranslucentStatus);
            else
                window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            // The colour applies whether or not the bar is translucent.
            window.SetStatusBarColor(statusbar_color.ToAndroid());
        }
    }
}
