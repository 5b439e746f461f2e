/*
 * Wraps a root page in a navigation bar themed from resource keys, with no separator line on iOS.
 */
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public class NavigationPageEx : NavigationPage
    {
        public NavigationPageEx(Page page) : base(page) 
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.NavigationPage.SetHideNavigationBarSeparator(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            // A dynamic resource updates the bar if the resource entry is replaced later.
            this.SetDynamicResource(BarTextColorProperty, @"OnSurfacePrimary");
            this.SetDynamicResource(BarBackgroundColorProperty, @"SurfacePrimary");
        }
    }
}
