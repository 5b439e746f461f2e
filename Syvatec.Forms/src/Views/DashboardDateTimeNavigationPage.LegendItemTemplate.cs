/*
 * Builds the data template for chart legend entries, each a horizontal row with a short line drawn
 * in its series' color and dash pattern, followed by the series label; the converters come from
 * FindResource.
 */
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Extensions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Shapes;
using Realms;
namespace Syvatec.Forms.Views{
	public partial class DashboardDateTimeNavigationPage : ContentPage, IPageHasViewModel{
	
		DataTemplate CreateLegendItemTemplate()
		{		
			return new DataTemplate(() =>
			{
				var stackNav = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 4 };

				var line = new Line{X1 = 0, X2 = 14, Y1 = 9, Y2 = 9, StrokeThickness = 2};
				// Bindings resolve against each item's BindingContext, which must expose Series
				// with Color, StrokeDashArray and Label.
				line.SetBinding(Shape.StrokeProperty, new Binding("Series.Color", converter: (IValueConverter)FindResource("ColorToSolidColorBrush_ValueConverter")));
				line.SetBinding(Shape.StrokeDashArrayProperty, new Binding("Series.StrokeDashArray", converter: (IValueConverter)FindResource("StrokeDashArrayToDoubleCollection_ValueConverter")));
				stackNav.Children.Add(line);

				var label = new Label {FontSize = 12, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(0,0,8,0)};
				// A dynamic resource lets the text color follow theme changes at runtime.
				label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
				label.SetBinding(Label.TextProperty, "Series.Label");
				stackNav.Children.Add(label);

				return stackNav;
			});
		}

		/// <summary>
		/// The page's own dictionary wins; otherwise the application dictionary's indexer is used,
		/// which fails if the key is absent there too.
		/// </summary>
		object FindResource(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value;
			return Application.Current.Resources[key];
		}

	}
}
