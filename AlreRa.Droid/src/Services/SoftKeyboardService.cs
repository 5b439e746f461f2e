/*
 * Hides the soft keyboard: the system input method manager closes input for the window token of
 * the main activity's decor view.
 */
using Android.Content;
using Android.Views.InputMethods;
using Syvatec.Forms.Views;

namespace AlreRa.Droid.Services
{
    public class SoftKeyboardService : ISoftKeyboard
    {
        public void Hide()
        {
            var inputMethodManager = (InputMethodManager)MainActivity.Current.GetSystemService(Context.InputMethodService);
            inputMethodManager.HideSoftInputFromWindow(MainActivity.Current.Window.DecorView.WindowToken, HideSoftInputFlags.None);
        }
    }
}
