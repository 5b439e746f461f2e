namespace Syvatec.Forms.Views {
    using System.Collections.Generic;
    using Syncfusion.SfChart.XForms;
    using Xamarin.Forms;
    using Xamarin.Forms.Shapes;

    public partial class DashboardView : ContentView {
        private sealed partial class LargeTileTemplate {
            /// <summary>
            /// Ancestors of this template, nearest first. They are used for converter lookup and
            /// are passed on to nested templates.
            /// </summary>
            internal object[] parentValues;
            internal DashboardView root;
            /// <summary>
            /// Builds one large tile: a title, an optional subtitle, and a grid in which the
            /// loading indicator and the chart share the default cell and so overlap.
            /// </summary>
            internal object LoadDataTemplate() {
                var rootLayout = new StackLayout {
                    Spacing = 0D,
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                var titleLabel = new Label {
                    FontSize = 18D,
                    Margin = new Thickness(15D, 9D, 8D, 8D)
                };
                titleLabel.SetBinding(Label.TextProperty, "Title");
                titleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
                rootLayout.Children.Add(titleLabel);

                var subtitleLabel = new Label {
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 14D,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    Margin = new Thickness(15D, 0D, 15D, 8D)
                };
                subtitleLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                subtitleLabel.SetBinding(Label.TextProperty, "Subtitle");
                // The subtitle is hidden when it is null or empty, through the "noisnullorempty"
                // converter.
                subtitleLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Subtitle", converter: FindConverter("noisnullorempty")));
                rootLayout.Children.Add(subtitleLabel);

                var contentGrid = new Grid {
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                var loadingIndicator = new ActivityIndicator {
                    WidthRequest = 48D,
                    HeightRequest = 48D,
                    Margin = new Thickness(16D),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    IsRunning = true,
                    BackgroundColor = Color.Transparent
                };
                loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, "Loading");
                loadingIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "Primary");
                contentGrid.Children.Add(loadingIndicator);

                var outerLayout = new StackLayout {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                var chartLayout = new StackLayout {
                    Margin = new Thickness(8D, 0D, 8D, 16D),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.Transparent
                };
                // The chart area is shown only when HasItemsSource is true.
                chartLayout.SetBinding(VisualElement.IsVisibleProperty, "HasItemsSource");

                var chart = new SfChart {
                    HorizontalOptions = LayoutOptions.Fill,
                    ChartPadding = new Thickness(24D, 24D, 24D, 8D),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.Transparent
                };
                chart.SetBinding(SfChart.PrimaryAxisProperty, "AxisType");
                chart.SetBinding(SfChart.SecondaryAxisProperty, "ValueAxis");
                chart.SetBinding(SfChart.SeriesProperty, "SeriesCollection");

                var legend = new ChartLegend {
                    DockPosition = LegendPlacement.Right,
                    OverflowMode = ChartLegendOverflowMode.None
                };

                var legendItemLoader = new LegendItemTemplate();
                var legendItemTemplate = new DataTemplate(legendItemLoader.LoadDataTemplate);
                // The legend template's parents run from the nearest element (legend, chart,
                // chartLayout, outerLayout, contentGrid, rootLayout) out to this template's own
                // parents, so its resource lookup starts at the closest scope.
                legendItemLoader.parentValues = WithParents(legendItemTemplate, legend, chart, chartLayout, outerLayout, contentGrid, rootLayout);
                legendItemLoader.root = root;
                legend.ItemTemplate = legendItemTemplate;
                chart.Legend = legend;
                chartLayout.Children.Add(chart);

                var compareLayout = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center,
                    Spacing = 8D
                };
                // The compare strip is hidden when Compare is null or empty. Compare is read with
                // the current text at index 0 and the previous text at index 1.
                compareLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Compare", converter: FindConverter("noisnullorempty")));

                var currentLayout = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 4D
                };

                var currentLine = new Line {
                    X1 = 0D,
                    X2 = 14D,
                    Y1 = 9D,
                    Y2 = 9D,
                    StrokeThickness = 2D,
                    StrokeDashArray = new DoubleCollection { 0D }
                };
                currentLine.SetBinding(Shape.StrokeProperty, new Binding("CompareStroke", converter: FindConverter("ColorToSolidColorBrush_ValueConverter")));
                currentLayout.Children.Add(currentLine);

                var currentLabel = new Label {
                    FontSize = 12D,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0D, 0D, 8D, 0D)
                };
                currentLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                currentLabel.SetBinding(Label.TextProperty, "Compare[0]");
                currentLayout.Children.Add(currentLabel);
                compareLayout.Children.Add(currentLayout);

                var previousLayout = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 4D
                };

                var previousSolidLine = new Line {
                    X1 = 0D,
                    X2 = 14D,
                    Y1 = 9D,
                    Y2 = 9D,
                    StrokeThickness = 2D,
                    StrokeDashArray = new DoubleCollection { 0D },
                    Opacity = 0.5D
                };
                previousSolidLine.SetBinding(Shape.StrokeProperty, new Binding("CompareStroke", converter: FindConverter("ColorToSolidColorBrush_ValueConverter")));
                // The solid previous swatch shows when IsLineChart is false and the dashed one
                // when it is true, so exactly one of the two is visible.
                previousSolidLine.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLineChart", converter: FindConverter("inverter")));
                previousLayout.Children.Add(previousSolidLine);

                var previousDashedLine = new Line {
                    X1 = 0D,
                    X2 = 14D,
                    Y1 = 9D,
                    Y2 = 9D,
                    StrokeThickness = 2D,
                    StrokeDashArray = new DoubleCollection { 1D, 1.5D }
                };
                previousDashedLine.SetBinding(Shape.StrokeProperty, new Binding("CompareStroke", converter: FindConverter("ColorToSolidColorBrush_ValueConverter")));
                previousDashedLine.SetBinding(VisualElement.IsVisibleProperty, "IsLineChart");
                previousLayout.Children.Add(previousDashedLine);

                var previousLabel = new Label {
                    FontSize = 12D,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0D, 0D, 8D, 0D)
                };
                previousLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
                previousLabel.SetBinding(Label.TextProperty, "Compare[1]");
                previousLayout.Children.Add(previousLabel);
                compareLayout.Children.Add(previousLayout);

                chartLayout.Children.Add(compareLayout);
                outerLayout.Children.Add(chartLayout);
                contentGrid.Children.Add(outerLayout);
                rootLayout.Children.Add(contentGrid);
                return rootLayout;
            }

            /// <summary>
            /// Returns the given ancestors followed by parentValues; for example, 7 ancestors and 3
            /// parent values give 10 entries, with the new ancestors at indices 0 to 6.
            /// parentValues must be set first.
            /// </summary>
            private object[] WithParents(params object[] ancestors) {
                var result = new object[ancestors.Length + parentValues.Length];
                ancestors.CopyTo(result, 0);
                parentValues.CopyTo(result, ancestors.Length);
                return result;
            }

            /// <summary>
            /// The first ancestor VisualElement holding the key wins, then application resources. A
            /// missing key throws KeyNotFoundException, and a resource that is not an
            /// IValueConverter fails the cast.
            /// </summary>
            private IValueConverter FindConverter(string key) {
                foreach (var parent in parentValues) {
                    if (parent is VisualElement element && element.Resources.TryGetValue(key, out var value))
                        return (IValueConverter)value;
                }
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var applicationValue))
                    return (IValueConverter)applicationValue;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
