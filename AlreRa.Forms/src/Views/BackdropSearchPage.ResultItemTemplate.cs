/*
 * Builds the row view for one loyalty-customer search result in code. The row is a 72-unit-tall
 * absolute layout holding an icon, a one-line description, and phone and birthday texts on a
 * shared lower line. Each text binds by property name to the row's binding context. Colours come
 * from dynamic resources, so a theme change recolours existing rows. Every element is
 * input-transparent, so touches pass to whatever lies beneath the row.
 */
using Syncfusion.ListView.XForms;
using Syvatec.Forms.ViewModels;
using AlreRa.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlreRa.Forms.Views {
  public partial class BackdropSearchPage : Syncfusion.XForms.Backdrop.SfBackdropPage, IPageHasViewModel {
    public object LoadDataTemplate () {
      var layout = new AbsoluteLayout {
        HeightRequest = 72,
        InputTransparent = true
      };
      layout.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceOverlay_Activated");

      // The page's own resources are checked first, then the application's. The application
      // indexer throws KeyNotFoundException if neither dictionary defines ICON.
      object iconStyle;
      if (!Resources.TryGetValue("ICON", out iconStyle))
        iconStyle = Application.Current.Resources["ICON"];

      var icon = new Label {
        Text = Syvatec.Forms.Resources.Alias.loyalty,
        Style = (Style)iconStyle,
        InputTransparent = true
      };
      icon.SetDynamicResource(Label.TextColorProperty, "OnSurfaceOverlay_Activated");
      AbsoluteLayout.SetLayoutBounds(icon, new Rectangle(16, 16, 24, 24));
      layout.Children.Add(icon);

      var descriptionLabel = new Label {
        FontSize = 16,
        InputTransparent = true,
        MaxLines = 1,
        LineBreakMode = LineBreakMode.TailTruncation,
        Margin = new Thickness(72, 0, 16, 0)
      };
      descriptionLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.Description));
      descriptionLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceOverlay_Activated");
      // WidthProportional makes width 1 span the full layout width, while x, y and height stay
      // absolute units. The 72 left margin keeps the text clear of the icon, which ends at x 40.
      AbsoluteLayout.SetLayoutBounds(descriptionLabel, new Rectangle(0, 16, 1, 32));
      AbsoluteLayout.SetLayoutFlags(descriptionLabel, AbsoluteLayoutFlags.WidthProportional);
      layout.Children.Add(descriptionLabel);

      var phoneLabel = new Label {
        FontSize = 12,
        InputTransparent = true,
        Margin = new Thickness(72, 0, 16, 0)
      };
      phoneLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.Phone));
      phoneLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceOverlay_Activated");
      AbsoluteLayout.SetLayoutBounds(phoneLabel, new Rectangle(0, 40, 1, 20));
      AbsoluteLayout.SetLayoutFlags(phoneLabel, AbsoluteLayoutFlags.WidthProportional);
      layout.Children.Add(phoneLabel);

      var birthdayLabel = new Label {
        FontSize = 12,
        Margin = new Thickness(72, 0, 16, 0),
        HorizontalOptions = LayoutOptions.EndAndExpand,
        HorizontalTextAlignment = TextAlignment.End,
        InputTransparent = true
      };
      birthdayLabel.SetBinding(Label.TextProperty, nameof(Result_LoyaltyCustomer.BirthdayToString));
      birthdayLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceOverlay_Activated");
      // These bounds match the phone label's (y 40, height 20). Because this text is end-aligned,
      // phone shows on the left and birthday on the right of that line.
      AbsoluteLayout.SetLayoutBounds(birthdayLabel, new Rectangle(0, 40, 1, 20));
      AbsoluteLayout.SetLayoutFlags(birthdayLabel, AbsoluteLayoutFlags.WidthProportional);
      layout.Children.Add(birthdayLabel);

      return layout;
    }
  }
}
