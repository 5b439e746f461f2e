/*
 * Builds the view in code. Converters and the small and large tile templates, picked by a
 * selector, go into its resources. A tapped grid inside a shadowed frame shows the bound
 * DashboardData.This items and runs its Tapped command.
 */
namespace Syvatec.Forms.Views {
    using global::Syvatec.Forms.Converters;
    using global::Syvatec.Forms.Models;
    using global::Syvatec.Forms.Selectors;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    [XamlFilePathAttribute("Views\\DashboardView.xaml")]
    public partial class DashboardView : global::Xamarin.Forms.ContentView {

        /// <summary>
        /// Refers to the view itself and is set in InitializeComponent.
        /// </summary>
        private global::Xamarin.Forms.ContentView @this;

        public DashboardView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Builds the view in code; the frame background follows the "Elevation" dynamic resource,
        /// so theme changes recolor it.
        /// </summary>
        private void InitializeComponent() {
            if (this.StyleId == null) {
                this.StyleId = "this";
            }
            this.@this = this;

            var converters = new ResourceDictionary {
                { "inverter", new NegateBooleanConverter() },
                { "noisnullorempty", new NoIsNullOrEmptyConverter() }
            };
            this.Resources.Add(converters);

            var smallTemplate = new DataTemplate(() => new DashboardItem());
            this.Resources.Add("smallTemplate", smallTemplate);
            var largeTemplate = new DataTemplate(() => new DashboardItem(true));
            this.Resources.Add("largeTemplate", largeTemplate);

            var dashboardSelector = new DashboardSelector {
                SmallDashboardTemplate = smallTemplate,
                LargeDashboardTemplate = largeTemplate
            };
            this.Resources.Add("dashboardSelector", dashboardSelector);
            this.Resources.Add("ColorToSolidColorBrush_ValueConverter", new ColorToSolidColorBrushValueConverter());
            this.Resources.Add("StrokeDashArrayToDoubleCollection_ValueConverter", new StrokeDashArrayToDoubleCollectionValueConverter());

            var frame = new Forms9Patch.Frame();
            frame.SetDynamicResource(Forms9Patch.ContentView.BackgroundColorProperty, "Elevation");
            frame.SetValue(Forms9Patch.ContentView.BorderRadiusProperty, 4f);
            frame.SetValue(Forms9Patch.ContentView.HasShadowProperty, true);
            frame.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(0));
            frame.SetValue(Xamarin.Forms.Layout.IsClippedToBoundsProperty, true);
            frame.SetValue(View.MarginProperty, new Thickness(3));

            var grid = new Grid();
            grid.SetBinding(BindableLayout.ItemsSourceProperty, nameof(DashboardData.This));
            grid.SetValue(BindableLayout.ItemTemplateSelectorProperty, dashboardSelector);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.SetValue(TapGestureRecognizer.NumberOfTapsRequiredProperty, 1);
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DashboardData.Tapped));
            grid.GestureRecognizers.Add(tapGestureRecognizer);

            frame.SetValue(Forms9Patch.ContentView.ContentProperty, grid);
            this.SetValue(global::Xamarin.Forms.ContentView.ContentProperty, frame);
        }
    }
}
