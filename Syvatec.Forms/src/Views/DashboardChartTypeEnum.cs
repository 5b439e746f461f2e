/*
 * Chart styles for dashboard items. None is zero, so it is the default.
 */
namespace Syvatec.Forms.Views
{
    public enum DashboardChartTypeEnum
    {
        None = 0,
        Line = 1,
        Column = 2,
    }
}
