// Stand-in placeholders for Syncfusion namespaces the code imports but uses nothing from
// (Syncfusion.Licensing, Syncfusion.XForms.PopupLayout, Syncfusion.XForms.BadgeView). No licence is registered here.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider { }
}

namespace Syncfusion.XForms.PopupLayout
{
    public class SfPopupLayout : Xamarin.Forms.ContentView { }
}

namespace Syncfusion.XForms.BadgeView
{
    public class SfBadgeView : Xamarin.Forms.ContentView { }
}
