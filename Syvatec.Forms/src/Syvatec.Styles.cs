/*
 * Fills a ResourceDictionary from a CustomUI. SetColors writes the brand colours and the shades
 * derived from them with Alpha and ColorOverlay. SetStyles builds keyed styles and data templates
 * from the same colours through the Style and Set helpers. Every key is overwritten on each call,
 * so running them again with another CustomUI replaces the entries. The flyout rows and menu tiles
 * are built in code with bindings. MenuTitlePart splits the combined glyph-and-text title of a
 * menu entry into the icon label and the text label.
 */
using Syncfusion.XForms.Backdrop;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TextInputLayout;
using Syvatec.Forms.Models;
using Xamarin.Forms;

namespace Syvatec.Forms
{
    public static partial class Syvatec
    {
        #region Resource colours and styles

        /// <summary>
        /// MultiplyAlpha scales the alpha the colour already has: an opaque colour with 0.60 ends
        /// at alpha 0.60, and a colour already at alpha 0.5 ends at 0.30.
        /// </summary>
        static Color Alpha(Color c, double a) => c.MultiplyAlpha(a);

        /// <summary>
        /// The brand colours and the shades derived from them (text emphasis, dividers, app bar,
        /// raised surfaces) under the keys the pages read.
        /// </summary>
        static void SetColors(ResourceDictionary r, CustomUI ui)
        {
            r["Primary"] = ui.Primary;
            r["PrimaryVariant"] = ui.PrimaryVariant;
            r["OnPrimary"] = ui.OnPrimary;
            r["Secondary"] = ui.Secondary;
            r["SecondaryVariant"] = ui.SecondaryVariant;
            r["OnSecondary"] = ui.OnSecondary;
            r["Surface"] = ui.Surface;
            r["OnSurface"] = ui.OnSurface;
            r["Background"] = ui.Background;
            r["OnBackground"] = ui.OnBackground;
            r["Error"] = ui.Error;
            r["OnError"] = ui.OnError;

            // Emphasis levels as fractions of the base colour's opacity: 0.87 for active text,
            // 0.60 for inactive, 0.38 for disabled and 0.12 for dividers.
            r["OnSurface_Active"] = Alpha(ui.OnSurface, 0.87);
            r["OnSurface_Inactive"] = Alpha(ui.OnSurface, 0.60);
            r["OnSurface_Disabled"] = Alpha(ui.OnSurface, 0.38);
            r["OnPrimary_Disabled"] = Alpha(ui.OnPrimary, 0.38);
            r["Divider"] = Alpha(ui.OnSurface, 0.12);
            // The same values as Primary and OnPrimary, under the keys used for surfaces drawn in
            // the primary colour.
            r["SurfacePrimary"] = ui.Primary;
            r["OnSurfacePrimary"] = ui.OnPrimary;
            r["OnSurfacePrimary_Active"] = Alpha(ui.OnPrimary, 0.87);
            r["OnSurfacePrimary_Inactive"] = Alpha(ui.OnPrimary, 0.60);
            r["OnSurfacePrimary_Disabled"] = Alpha(ui.OnPrimary, 0.38);
            r["OnContainer_OnSurface"] = Alpha(ui.OnSurface, 0.60);
            r["OnContainer_OnPrimary"] = Alpha(ui.OnPrimary, 0.87);
            // Raised surfaces move Surface 5% and 8% toward OnSurface; a white Surface with a
            // black OnSurface gives channels of 0.95 and 0.92.
            r["Elevation"] = ColorOverlay(ui.Surface, ui.OnSurface, 0.05);
            r["Elevation2"] = ColorOverlay(ui.Surface, ui.OnSurface, 0.08);
            r["Grey"] = Color.FromHex("#9E9E9E");
            r["Orange"] = Color.Orange;
            // Splash text takes the background colour.
            r["SplashTextColor"] = ui.Background;
        }

        /// <summary>
        /// The style has no key of its own and is stored under a plain key, so it applies only
        /// where a view asks for it by that key; the setters are added in the order given.
        /// </summary>
        static Style Style<T>(params Setter[] setters)
        {
            var style = new Style(typeof(T));
            foreach (var setter in setters) style.Setters.Add(setter);
            return style;
        }

        static Setter Set(BindableProperty property, object value) => new Setter { Property = property, Value = value };

        /// <summary>
        /// The styles that XAML (StaticResource) and code read by key: icon labels in the "Icons"
        /// font, titles, menu, toolbar, text and contained buttons, the scan FAB and the entries.
        /// </summary>
        static void SetStyles(ResourceDictionary r, CustomUI ui)
        {
            // The icon styles set the "Icons" font, so the label or button text is expected to be
            // a glyph from that font.
            r["ICON"] = Style<Label>(
                Set(Label.FontFamilyProperty, "Icons"), Set(Label.FontSizeProperty, 24d),
                Set(Label.TextColorProperty, Alpha(ui.OnSurface, 0.60)),
                Set(Label.VerticalTextAlignmentProperty, TextAlignment.Center), Set(Label.HorizontalTextAlignmentProperty, TextAlignment.Center));
            // A Span style for icon glyphs inside formatted text, in the secondary colour.
            r["ICON_SecondaryPallet"] = Style<Span>(
                Set(Span.FontFamilyProperty, "Icons"), Set(Span.TextColorProperty, ui.Secondary));
            r["TITLE"] = Style<Label>(
                Set(Label.FontSizeProperty, 20d), Set(Label.TextColorProperty, ui.OnPrimary),
                Set(View.VerticalOptionsProperty, LayoutOptions.Center), Set(Label.LineBreakModeProperty, LineBreakMode.TailTruncation));
            r["TITLEHOME"] = Style<Label>(
                Set(Label.FontSizeProperty, 20d), Set(Label.TextColorProperty, ui.OnPrimary),
                Set(View.VerticalOptionsProperty, LayoutOptions.Center), Set(View.HorizontalOptionsProperty, LayoutOptions.StartAndExpand));
            r["TITLEVIEW"] = Style<StackLayout>(
                Set(StackLayout.OrientationProperty, StackOrientation.Horizontal), Set(Layout.PaddingProperty, new Thickness(8, 0)),
                Set(StackLayout.SpacingProperty, 8d), Set(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand));
            r["TITLEVIEWHOME"] = Style<StackLayout>(
                Set(StackLayout.OrientationProperty, StackOrientation.Horizontal), Set(Layout.PaddingProperty, new Thickness(8, 0)),
                Set(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand));

            r["MENU"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, Color.Transparent), Set(SfButton.TextColorProperty, ui.OnSurface),
                Set(SfButton.FontSizeProperty, 14d), Set(VisualElement.HeightRequestProperty, 40d));
            r["TOOLBAR"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, Color.Transparent), Set(SfButton.TextColorProperty, ui.OnPrimary),
                Set(SfButton.FontFamilyProperty, "Icons"), Set(SfButton.FontSizeProperty, 24d),
                Set(VisualElement.WidthRequestProperty, 48d), Set(VisualElement.HeightRequestProperty, 48d));
            r["TEXT"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, Color.Transparent), Set(SfButton.TextColorProperty, ui.Primary),
                Set(SfButton.FontSizeProperty, 14d));
            r["CONTAINED"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, ui.Primary), Set(SfButton.TextColorProperty, ui.OnPrimary),
                Set(SfButton.FontSizeProperty, 14d), Set(Button.CornerRadiusProperty, 4), Set(VisualElement.HeightRequestProperty, 44d));
            r["IconButton"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, Color.Transparent), Set(SfButton.TextColorProperty, Alpha(ui.OnSurface, 0.60)),
                Set(SfButton.FontFamilyProperty, "Icons"), Set(SfButton.FontSizeProperty, 24d));
            // A 56 by 56 square with a corner radius of 28 draws a circle, anchored to the bottom
            // end with a margin of 16. Its text is the scanner glyph, so pages need not set
            // content.
            r["FABScan"] = Style<SfButton>(
                Set(VisualElement.BackgroundColorProperty, ui.Secondary), Set(SfButton.TextColorProperty, ui.OnSecondary),
                Set(SfButton.FontFamilyProperty, "Icons"), Set(SfButton.FontSizeProperty, 24d), Set(SfButton.TextProperty, Resources.Alias.qr_code_scanner),
                Set(Button.CornerRadiusProperty, 28), Set(VisualElement.WidthRequestProperty, 56d), Set(VisualElement.HeightRequestProperty, 56d),
                Set(View.HorizontalOptionsProperty, LayoutOptions.End), Set(View.VerticalOptionsProperty, LayoutOptions.End), Set(View.MarginProperty, new Thickness(16)));

            r["Entry_OnSurface"] = Style<Entry>(
                Set(Entry.TextColorProperty, ui.OnSurface), Set(Entry.PlaceholderColorProperty, Alpha(ui.OnSurface, 0.60)));
            r["Entry_OnPrimary"] = Style<Entry>(
                Set(Entry.TextColorProperty, ui.OnPrimary), Set(Entry.PlaceholderColorProperty, Alpha(ui.OnPrimary, 0.60)));

            // ContainerType comes from CustomUI. The three input layouts differ only in their
            // focused and unfocused colours and in where the leading view sits.
            r["InputLayout_OnSurface"] = Style<SfTextInputLayout>(
                Set(SfTextInputLayout.ContainerTypeProperty, ui.ContainerType), Set(SfTextInputLayout.FocusedColorProperty, ui.Primary),
                Set(SfTextInputLayout.UnfocusedColorProperty, Alpha(ui.OnSurface, 0.60)), Set(SfTextInputLayout.ErrorColorProperty, ui.Error));
            r["InputLayout_OnSurface_LeadingViewInside"] = Style<SfTextInputLayout>(
                Set(SfTextInputLayout.ContainerTypeProperty, ui.ContainerType), Set(SfTextInputLayout.FocusedColorProperty, ui.Primary),
                Set(SfTextInputLayout.UnfocusedColorProperty, Alpha(ui.OnSurface, 0.60)), Set(SfTextInputLayout.ErrorColorProperty, ui.Error),
                Set(SfTextInputLayout.LeadingViewPositionProperty, ViewPosition.Inside));
            r["InputLayout_OnPrimary_LeadingViewInside"] = Style<SfTextInputLayout>(
                Set(SfTextInputLayout.ContainerTypeProperty, ui.ContainerType), Set(SfTextInputLayout.FocusedColorProperty, ui.OnPrimary),
                Set(SfTextInputLayout.UnfocusedColorProperty, Alpha(ui.OnPrimary, 0.60)), Set(SfTextInputLayout.ErrorColorProperty, ui.Error),
                Set(SfTextInputLayout.LeadingViewPositionProperty, ViewPosition.Inside));
            r["DynamicSurfaceColorStyle"] = Style<BackdropBackLayer>(Set(VisualElement.BackgroundColorProperty, ui.Surface));

            r["AbsoluteAllowSelectStyle"] = Style<AbsoluteLayout>(Set(VisualElement.InputTransparentProperty, false));
            // Built from a factory, so each item gets its own tile and its own tap recognizer.
            r["SyvatecMenuItemTemplate"] = new DataTemplate(CreateMenuItemView);

            r["ChoicePicker_OnSurface"] = Style<Views.ChoicePicker>(
                Set(Picker.TextColorProperty, ui.OnSurface), Set(Picker.TitleColorProperty, Alpha(ui.OnSurface, 0.60)));
            // Both unselected keys produce the same row; only SelectedFlyoutTemplates builds the
            // highlighted one.
            r["FlyoutMenuTemplates"] = new DataTemplate(() => CreateFlyoutRow(ui, false));
            r["FlyoutTemplates"] = new DataTemplate(() => CreateFlyoutRow(ui, false));
            r["SelectedFlyoutTemplates"] = new DataTemplate(() => CreateFlyoutRow(ui, true));
        }

        /// <summary>
        /// One row of the shell menu for a shell item or a menu entry, whose title is its icon glyph,
        /// a space and its text; the selected item is highlighted. A tap runs the flyout's
        /// ShellItemCommand with the item.
        /// </summary>
        static View CreateFlyoutRow(CustomUI ui, bool selected)
        {
            // The selected row draws its icon and text in Primary; the others use OnSurface at 60%
            // and 87%.
            var icon = new Label { FontFamily = "Icons", FontSize = 24, WidthRequest = 40, VerticalTextAlignment = TextAlignment.Center,
                TextColor = selected ? ui.Primary : Alpha(ui.OnSurface, 0.60) };
            // Both labels bind to the same Title and differ only in the converter that picks their
            // part.
            icon.SetBinding(Label.TextProperty, nameof(BaseShellItem.Title), converter: MenuTitlePart.Icon);
            var text = new Label { FontSize = 14, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = selected ? ui.Primary : Alpha(ui.OnSurface, 0.87) };
            text.SetBinding(Label.TextProperty, nameof(BaseShellItem.Title), converter: MenuTitlePart.Text);
            // A selected row gets Primary at 12% alpha behind it; the others stay transparent.
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, HeightRequest = 48, Padding = new Thickness(16, 0), Spacing = 16,
                BackgroundColor = selected ? Alpha(ui.Primary, 0.12) : Color.Transparent, Children = { icon, text } };
            var tap = new TapGestureRecognizer();
            // BindingContext is read when the tap happens. A context that is not a ShellItem is
            // passed as null, and nothing runs when the flyout has no view model.
            tap.Tapped += (s, e) => Views.Flyout.ViewModel?.ShellItemCommand.Execute(row.BindingContext as ShellItem);
            row.GestureRecognizers.Add(tap);
            return row;
        }

        /// <summary>
        /// Splits a menu title "glyph text" into its icon glyph and its text; a title without a
        /// leading glyph is all text.
        /// </summary>
        class MenuTitlePart : IValueConverter
        {
            /// <summary>
            /// Two shared instances; the constructor is private, so the bool chooses which part a
            /// binding gets.
            /// </summary>
            public static readonly MenuTitlePart Icon = new MenuTitlePart(true), Text = new MenuTitlePart(false);
            readonly bool icon;
            MenuTitlePart(bool icon) { this.icon = icon; }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var title = value as string ?? string.Empty;
                // A glyph is a first character in the Unicode Private Use Area, where icon fonts
                // put their glyphs, followed by a space. A private-use character followed by "
                // Settings" gives Icon that character and Text "Settings". A plain "Settings"
                // gives Icon null and Text "Settings". A null title gives Icon null and Text an
                // empty string.
                bool glyph = title.Length >= 2 && title[0] >= '\ue000' && title[0] <= '\uf8ff' && title[1] == ' ';
                return icon ? (glyph ? title.Substring(0, 1) : null) : (glyph ? title.Substring(2) : title);
            }

            /// <summary>
            /// The bindings are one-way, from the title to the labels.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new System.NotSupportedException();
        }

        /// <summary>
        /// One SyvatecMenuItem as a tile: its icon over its description, coloured by the item; a tap
        /// runs the item's MenuCommand with the item, while the item is enabled.
        /// </summary>
        static View CreateMenuItemView()
        {
            var icon = new Label { FontFamily = "Icons", FontSize = 24, HorizontalTextAlignment = TextAlignment.Center };
            icon.SetBinding(Label.TextProperty, nameof(ViewModels.SyvatecMenuItem.Image));
            icon.SetBinding(Label.TextColorProperty, nameof(ViewModels.SyvatecMenuItem.Color));
            var text = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center, MaxLines = 2, LineBreakMode = LineBreakMode.WordWrap };
            text.SetBinding(Label.TextProperty, nameof(ViewModels.SyvatecMenuItem.Description));
            text.SetBinding(Label.TextColorProperty, nameof(ViewModels.SyvatecMenuItem.Color));
            // The fixed width of 88 keeps every tile the same width whatever its description, and
            // MaxLines of 2 caps the text height.
            var tile = new StackLayout { WidthRequest = 88, Padding = new Thickness(4, 12, 4, 8), Margin = new Thickness(4, 8), Spacing = 4, Children = { icon, text } };
            tile.SetBinding(VisualElement.BackgroundColorProperty, nameof(ViewModels.SyvatecMenuItem.Background));
            tile.SetBinding(VisualElement.IsEnabledProperty, nameof(ViewModels.SyvatecMenuItem.IsEnabled));
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ViewModels.SyvatecMenuItem.MenuCommand));
            // "." binds the parameter to the binding context itself, so MenuCommand receives the
            // SyvatecMenuItem of the tile.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            tile.GestureRecognizers.Add(tap);
            return tile;
        }

        #endregion
    }
}
