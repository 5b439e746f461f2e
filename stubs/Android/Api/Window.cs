// Stands in for Android.Views.Window (status bar colour and flags), Android.Views.InputMethods.InputMethodManager
// (the soft keyboard), Android.Graphics.Color and Xamarin.Forms' ColorExtensions.ToAndroid of Xamarin.Android.
using System;
using Android.Content;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { TranslucentStatus = 0x04000000, DrawsSystemBarBackgrounds = unchecked((int)0x80000000) }

    /// <summary>The activity's window: it keeps the flags and the status bar colour the app sets.</summary>
    public sealed class Window : Java.Lang.Object
    {
        internal Window(Context context) { DecorView = new View(context); }
        public View DecorView { get; }
        public WindowManagerFlags Flags { get; private set; }
        public Android.Graphics.Color StatusBarColor { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    /// <summary>The soft keyboard: it opens when the user types into a field (the host sets <see cref="Shown"/>).</summary>
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();
        public static bool Shown { get; set; }

        /// <summary>Closes the keyboard; true if it was open.</summary>
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            bool was = Shown;
            Shown = false;
            return was;
        }
    }
}

namespace Android.OS
{
    public interface IBinder { }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        public Color(int argb) { Argb = argb; }
        public int Argb { get; }
        public override string ToString() => "#" + Argb.ToString("X8");
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            new global::Android.Graphics.Color(((int)(color.A * 255) << 24) | ((int)(color.R * 255) << 16) | ((int)(color.G * 255) << 8) | (int)(color.B * 255));
    }
}
