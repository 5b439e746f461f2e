/*
 * Builds in code the row view for a phone entry: an icon label beside a stack of two text labels.
 * Colors are set as dynamic resources, so they follow later changes to those keys. The icon's
 * style is looked up on this page first, then on the application.
 */
using Syvatec.Forms.Controls;
using Syvatec.Forms.Services;
using AlreRa.Forms.Controls;
using AlreRa.Forms.DataModels;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;

namespace AlreRa.Forms.Views {
	public partial class LoyaltyCustomerPage : ContentPage, Syvatec.Forms.ViewModels.IPageHasViewModel, Syvatec.Forms.Services.ICanCancelClosePage {
		/// <summary>
		/// Creates a new row on each call, so separate rows never share view instances.
		/// </summary>
		private object LoadPhoneTemplate() {
			var row = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Fill,
				Padding = new Thickness(16, 8)
			};

			var icon = new Label();
			icon.Text = "\uE0CD";
			// If "ICON" is missing or is not a Style, the cast gives null and the label keeps its
			// default style.
			icon.Style = FindPhoneTemplateResource("ICON") as Style;
			icon.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
			icon.HorizontalOptions = LayoutOptions.Center;
			icon.VerticalOptions = LayoutOptions.Center;
			row.Children.Add(icon);

			var details = new StackLayout {
				Margin = new Thickness(16, 0)
			};

			var phone = new Label();
			// These bindings name no source, so they resolve against the BindingContext that the
			// row inherits.
			phone.SetBinding(Label.TextProperty, "Phone");
			phone.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
			phone.FontSize = 16;
			details.Children.Add(phone);

			var type = new Label();
			type.SetBinding(Label.TextProperty, "TypeRaw");
			type.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive");
			type.FontSize = 14;
			details.Children.Add(type);

			row.Children.Add(details);
			return row;
		}

		private object FindPhoneTemplateResource(string key) {
			// Page resources take precedence over application resources that use the same key.
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			return null;
		}
	}
}
