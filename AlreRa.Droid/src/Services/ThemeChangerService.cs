/*
 * Exposes a blank splash page and forwards theme changes to the main activity on the main thread.
 */
using Syvatec.Forms.Services;

namespace AlreRa.Droid.Services
{
    public class ThemeChangerService : IThemeChangerService
    {
        /// <summary>
        /// A new empty page is created on every read.
        /// </summary>
        public Xamarin.Forms.Page Splash => new Xamarin.Forms.Page();

        public void ApplyTheme(bool DarkMode)
        {
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() => MainActivity.Current.ApplyTheme(DarkMode));
        }
    }
}
