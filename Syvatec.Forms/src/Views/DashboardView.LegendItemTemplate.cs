/*
 * Builds one legend entry for the dashboard's large tile: a horizontal row with a short line
 * sample followed by a label. The line's colour and dash pattern and the label's text are bound to
 * the item's Series, so they resolve against whatever binding context the row is later given. The
 * value converters for those bindings are looked up by FindResource, which searches parentValues
 * before the application's resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace Syvatec.Forms.Views
{
    public partial class DashboardView : ContentView
    {
        private sealed partial class LargeTileTemplate
        {
            internal sealed class LegendItemTemplate
            {
                internal object[] parentValues;

                internal DashboardView root;

                /// <summary>
                /// Each call creates a new, unshared element tree, so every legend item gets its
                /// own controls and bindings.
                /// </summary>
                internal object LoadDataTemplate()
                {
                    var stackLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 4.0
                    };

                    // A 14-unit horizontal segment at y = 13 serves as the series' line sample.
                    var line = new Line
                    {
                        X1 = 0.0,
                        X2 = 14.0,
                        Y1 = 13.0,
                        Y2 = 13.0,
                        StrokeThickness = 2.0
                    };
                    line.SetBinding(Shape.StrokeProperty, new Binding("Series.Color", converter: (IValueConverter)FindResource("ColorToSolidColorBrush_ValueConverter")));
                    line.SetBinding(Shape.StrokeDashArrayProperty, new Binding("Series.StrokeDashArray", converter: (IValueConverter)FindResource("StrokeDashArrayToDoubleCollection_ValueConverter")));
                    stackLayout.Children.Add(line);

                    var label = new Label
                    {
                        FontSize = 12.0
                    };
                    // A dynamic resource keeps the text colour in step if the resource is replaced
                    // at runtime.
                    label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                    label.VerticalTextAlignment = TextAlignment.Center;
                    label.SetBinding(Label.TextProperty, "Series.Label");
                    label.Margin = new Thickness(0.0, 4.0, 8.0, 0.0);
                    stackLayout.Children.Add(label);

                    return stackLayout;
                }

                /// <summary>
                /// The first match wins: parentValues are checked in order, skipping entries that
                /// are not VisualElements. Application resources come next, and null is returned if
                /// the key is absent.
                /// </summary>
                private object FindResource(string key)
                {
                    if (parentValues != null)
                    {
                        foreach (var parent in parentValues)
                        {
                            if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                                return value;
                        }
                    }

                    if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                        return appValue;

                    return null;
                }
            }
        }
    }
}
