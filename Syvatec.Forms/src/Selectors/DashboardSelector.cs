/*
 * Picks a data template for each dashboard item by its size, so one list can show small and large
 * dashboards with different layouts.
 */
using Syvatec.Forms.Views;
using Xamarin.Forms;

namespace Syvatec.Forms.Selectors
{
    public class DashboardSelector : DataTemplateSelector
    {
        public DataTemplate SmallDashboardTemplate { get; set; }
        public DataTemplate LargeDashboardTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var enumValue = (item as Models.DashboardData).Size;

            switch (enumValue)
            {
                case DashboardSizeEnum.Small:
                // Any size other than Large, including values outside the listed cases, gets the
                // small template.
                default:
                    return SmallDashboardTemplate;
                case DashboardSizeEnum.Large:
                    return LargeDashboardTemplate;
            }
        }
    }
}
