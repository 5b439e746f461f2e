/*
 * Builds in code the visual row for one module entry. It is a three-column grid holding an icon,
 * the bound name and the bound last version, and tapping the row runs a command taken from a named
 * element. Both helper lookups walk parentValues to find that element and the style resource, and
 * style lookup falls back to application resources. parentValues must be set before
 * LoadDataTemplate runs, because both helpers iterate it.
 */
using Xamarin.Forms;

namespace Syvatec.Forms.Views
{
    public partial class InformationPage : ContentPage, ViewModels.IPageHasViewModel, Services.ICanCancelClosePage
    {
        private sealed partial class ModuleRowTemplate
        {
            /// <summary>
            /// Searched in array order by both lookups; entries of other types are skipped, so only
            /// Element or VisualElement instances count.
            /// </summary>
            internal object[] parentValues;
            internal object LoadDataTemplate()
            {
                // Fixed 48-unit row: a 32-unit icon column, a star column that takes the remaining
                // width for the name, and an auto-sized column for the version.
                var grid = new Grid() {
                    HeightRequest = 48,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Margin = new Thickness(0),
                    ColumnSpacing = 16,
                    Padding = new Thickness(0),
                    RowSpacing = 0,

                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength (32) },
                        new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
                };

                var tap = new TapGestureRecognizer();
                // The source is the element named ModuleList, so the path reads the command from
                // that element's BindingContext rather than from the row item.
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding ("BindingContext.ModuleCommand",
                        source: FindReference("ModuleList")));
                // The "." path passes the row's own binding context, the item itself, as the
                // command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty,
                    new Binding ("."));
                grid.GestureRecognizers.Add(tap);

                var iconLabel = new Label
                {
                    Text = global::Syvatec.Forms.Resources.Alias.history,
                    Style = (Style)FindResource("ICON"),
                    VerticalOptions = LayoutOptions.Center
                };
                // Dynamic resource, so the color follows later changes to that resource key.
                iconLabel.SetDynamicResource (Label.TextColorProperty, "OnSurface_Inactive");
                grid.Children.Add(iconLabel);

                var nameLabel = new Label
                {
                    FontSize = 16,
                    VerticalOptions = LayoutOptions.Center,
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.MiddleTruncation,
                };
                Grid.SetColumn(nameLabel, 1);
                nameLabel.SetBinding (Label.TextProperty,
                    nameof (ViewModels.ReleaseNotes.Name));
                nameLabel.SetDynamicResource (Label.TextColorProperty, "OnSurface_Active");
                grid.Children.Add(nameLabel);

                var versionLabel = new Label
                {
                    FontSize = 14,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    HorizontalTextAlignment = TextAlignment.End
                };
                Grid.SetColumn(versionLabel, 2);
                versionLabel.SetBinding (Label.TextProperty,
                    nameof (ViewModels.ReleaseNotes.LastVersion));
                versionLabel.SetDynamicResource (Label.TextColorProperty, "OnSurface_Inactive");
                grid.Children.Add(versionLabel);

                return grid;
            }

            /// <summary>
            /// Returns the first non-null FindByName match across parentValues; null if none
            /// matches.
            /// </summary>
            private object FindReference(string name)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is Element element)
                    {
                        var found = element.FindByName<object>(name);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }

            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null
                        && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                // Fallback when no VisualElement holds the key; yields null if there is no
                // application or no such key.
                var appResources = Application.Current?.Resources;
                return appResources != null && appResources.TryGetValue(key, out var appValue) ? appValue : null;
            }
        }
    }
}
