/*
 * Chooses the flyout template for each Shell entry: menu entries get their own template or a
 * shared resource template, and shell items get a resource template when current or else their
 * own.
 */
using Xamarin.Forms;

namespace Syvatec.Forms.Selectors
{
    public class FlyoutItemSelector : DataTemplateSelector
    {
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is IMenuItemController)
            {
                // Is called MenuItem in fflyount even if it shouldn't.
                var menuItem = (MenuItem)item.GetType().GetProperty("MenuItem").GetValue(item, null);
                // A menu item without its own template falls back to the shared resource template.
                return Shell.GetMenuItemTemplate(menuItem)
                    ?? (DataTemplate)Application.Current.Resources["FlyoutMenuTemplates"];
            }

            var shellItem = item as ShellItem;
            var shellItemIsSelected = Shell.Current.CurrentItem == shellItem;
            return shellItemIsSelected
                ? (DataTemplate)Application.Current.Resources["SelectedFlyoutTemplates"]
                : Shell.GetItemTemplate(shellItem);
        }
    }
}
