/*
 * Loads the page's XAML at runtime, then binds each named element in the loaded tree to its field,
 * so code behind can reach the main grid, three tab buttons, title stack, calendar grid, bubble
 * layout and chart.
 */
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    public partial class DashboardDateTimeNavigationPage : ContentPage, IPageHasViewModel
    {
        private void __InitComponentRuntime()
        {
            // This must run first, because the FindByName lookups below search the name scope that
            // loading the XAML creates.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::Syvatec.Forms.Views.DashboardDateTimeNavigationPage));
            this.MainGrid = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Grid>(this, "MainGrid");
            // Each field's type must match the element type declared in the XAML, or the cast
            // inside FindByName fails.
            this.Tab1 = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Syncfusion.XForms.Buttons.SfButton>(this, "Tab1");
            this.Tab2 = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Syncfusion.XForms.Buttons.SfButton>(this, "Tab2");
            this.Tab3 = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Syncfusion.XForms.Buttons.SfButton>(this, "Tab3");
            this.NavTitles = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout>(this, "NavTitles");
            this.CalendarGrid = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Grid>(this, "CalendarGrid");
            this.Bubbles = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.AbsoluteLayout>(this, "Bubbles");
            this.chart = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Syncfusion.SfChart.XForms.SfChart>(this, "chart");
        }
    }
}
