/*
 * Applies either the dark or the light theme, and exposes a Splash page.
 */
using Xamarin.Forms;

namespace Syvatec.Forms.Services
{
    public interface IThemeChangerService
    {
        Page Splash { get; }
        void ApplyTheme(bool DarkMode);
    }
}
