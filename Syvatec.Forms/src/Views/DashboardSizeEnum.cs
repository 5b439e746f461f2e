/*
 * Dashboard item sizes. None is zero, so an unset value means no size.
 */
namespace Syvatec.Forms.Views
{
    public enum DashboardSizeEnum
    {
        None = 0,
        Small = 1,
        Large = 2,
    }
}
