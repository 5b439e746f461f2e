/*
 * Styles a Syncfusion data grid by returning, from each override, a color read by key from the
 * application's resources, so the grid's borders, header, rows and selection follow the theme
 * entries. Only horizontal grid lines are drawn. The casts fail at run time if a key holds
 * something other than a Color.
 */
using Syncfusion .SfDataGrid .XForms ;
using Xamarin.Forms;
using static Syncfusion.GridCommon.ScrollAxis.VisibleLinesCollection;

namespace Syvatec.Forms.Views
{
    public class CustomStyle : DataGridStyle
    {
        public CustomStyle()
            : base()
        {

        }

        public override GridLinesVisibility GetGridLinesVisibility()
        {
            // Only row separators are drawn, with no vertical lines between columns.
            return GridLinesVisibility.Horizontal;
        }

        public override Color GetBorderColor()
        {
            // The value is read on each call and not cached, so the grid gets the entry the
            // resources hold at that moment.
            return (Color) Syvatec.App.Resources["Divider"];
        }

        public override Color GetHeaderBorderColor()
        {
            return (Color) Syvatec.App.Resources["Divider"];
        }

        public override Color GetHeaderBackgroundColor()
        {
            return (Color) Syvatec.App.Resources["Elevation"];
        }

        public override Color GetHeaderForegroundColor()
        {
            return (Color) Syvatec.App.Resources["OnSurface"];
        }

        public override Color GetRecordBackgroundColor()
        {
            return (Color) Syvatec.App.Resources["Surface"];
        }

        public override Color GetRecordForegroundColor()
        {
            return (Color) Syvatec.App.Resources["OnSurface"];
        }

        public override Color GetSelectionBackgroundColor()
        {
            // Selected rows use the primary color, with OnPrimary as the matching text color.
            return (Color) Syvatec.App.Resources["Primary"];
        }

        public override Color GetSelectionForegroundColor()
        {
            return (Color) Syvatec.App.Resources["OnPrimary"];
        }
    }
}
