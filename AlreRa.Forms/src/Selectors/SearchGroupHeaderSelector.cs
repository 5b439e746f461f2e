/*
 * Shows a group header only for a Result_SearchGroup that has a title. Every other item gets the
 * invisible header template.
 */
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;

namespace AlreRa.Forms.Selectors
{
    public class SearchGroupHeaderSelector : DataTemplateSelector
    {
        public DataTemplate VisibleGroupHeaderTemplate { get; set; }
        public DataTemplate InvisibleGroupHeaderTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A null or empty Title, or an item of any other type, falls through to the invisible
            // template.
            if (item is Result_SearchGroup group && !string.IsNullOrEmpty(group.Title))
                return VisibleGroupHeaderTemplate;
            return InvisibleGroupHeaderTemplate;
        }
    }
}
