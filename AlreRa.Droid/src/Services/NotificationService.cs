/*
 * Shows non-empty text as a long Android toast on the main thread; null or empty text is ignored.
 */
using Android.Widget;
using Syvatec.Forms.Services;

namespace AlreRa.Droid.Services
{
    public class NotificationService : INotificationService
    {
        public void Show(string body)
        {
            if (string.IsNullOrEmpty(body))
                return;
            Syvatec.Forms.Syvatec.InvokeOnMainThread(() =>
                Toast.MakeText(Android.App.Application.Context, body, ToastLength.Long).Show());
        }
    }
}
