/*
 * Sets the native status bar color, with a flag that makes the bar transparent.
 */
using Xamarin.Forms;
namespace Syvatec.Forms.Services
{
    public interface INativeStatusBar
    {
        void ChangeColor(Color statusbar_color, bool transparent);
    }
}
