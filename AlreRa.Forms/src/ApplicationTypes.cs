/*
 * Declares two enumerations of flyout entries, four menu items and one flyout item, with implicit
 * values counting up from zero.
 */
using Essentials=Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Extensions;
using AlreRa.Forms.ViewModels;

namespace AlreRa.Forms
{
    public enum FlyoutMenuItemsEnum
    {
        Search,
        CustomerDataCapture,
        CustomerWaitingForDoubleOptin,
        Logout
    }

    public enum FlyoutItemsEnum
    {
        Home
    }
}
