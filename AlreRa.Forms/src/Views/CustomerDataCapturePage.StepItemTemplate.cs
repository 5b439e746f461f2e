/*
 * Builds the step tile of the capture wizard as a code-made DataTemplate: a 56-high grid with a
 * narrow timeline column and a title column. The timeline column stacks connector lines, a
 * numbered circle and a check icon, whose visibility and colours come from bindings to the step
 * item. StepTemplateLoader turns that template into content for the template InitializeComponent
 * sets up.
 */
using Xamarin.Forms;

namespace AlreRa.Forms.Views
{
    public partial class CustomerDataCapturePage
    {
        // The step tile of the title bar and of the back layer (taken over from
        // CustomerDataCapturePage.4.xaml.cs, which stays out of the build); its Grid carries the
        // StepItem as BindingContext for StepItem_Tapped.
        internal DataTemplate CreateStepItemTemplate()
        {
            // The factory runs once per tile, so each step gets its own grid and gesture
            // recognizer.
            return new DataTemplate(() =>
            {
                var grid = new Grid { HeightRequest = 56 };

                var tapGesture = new TapGestureRecognizer();
                // Every tile shares StepItem_Tapped; the handler tells the steps apart by the
                // grid's BindingContext.
                tapGesture.Tapped += StepItem_Tapped;
                grid.GestureRecognizers.Add(tapGesture);

                // Columns are 16, 24, 12, star and 16 wide; column 1 holds the timeline parts and
                // column 3 the title.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 16 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 24 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 12 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 16 });

                var topLine = new BoxView
                {
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = 1,
                    HeightRequest = 8
                };
                topLine.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary_Active");
                // The top connector is hidden on the first step and the bottom one on the last, so
                // the lines join only between neighbouring tiles.
                topLine.SetBinding(VisualElement.IsVisibleProperty, "NoFirst");
                Grid.SetColumn(topLine, 1);
                grid.Children.Add(topLine);

                // A CornerRadius of 10 on a 20 by 20 box draws a full circle.
                var indexCircle = new BoxView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    CornerRadius = 10,
                    HeightRequest = 20,
                    WidthRequest = 20
                };
                indexCircle.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary");
                // The circle and its number are bound to NoValidated and the check icon to
                // Validated, so which one shows depends on those two step properties.
                indexCircle.SetBinding(VisualElement.IsVisibleProperty, "NoValidated");
                Grid.SetColumn(indexCircle, 1);
                grid.Children.Add(indexCircle);

                var indexLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold
                };
                indexLabel.SetBinding(Label.TextProperty, "IndexAsString");
                indexLabel.SetDynamicResource(Label.TextColorProperty, "SurfacePrimary");
                indexLabel.SetBinding(VisualElement.IsVisibleProperty, "NoValidated");
                Grid.SetColumn(indexLabel, 1);
                grid.Children.Add(indexLabel);

                var validatedIcon = new Label
                {
                    Text = Syvatec.Forms.Resources.Alias.check_circle,
                    VerticalOptions = LayoutOptions.Center
                };
                validatedIcon.SetBinding(VisualElement.IsVisibleProperty, "Validated");
                // The ICON style is looked up in the page's resources first, then in the
                // application's; if neither has it, the label keeps its default style.
                if (Resources.TryGetValue("ICON", out var iconStyle) || (Application.Current != null && Application.Current.Resources.TryGetValue("ICON", out iconStyle)))
                {
                    validatedIcon.Style = iconStyle as Style;
                }
                // A locally set colour, so it takes precedence over any text colour the ICON style
                // gives.
                validatedIcon.SetDynamicResource(Label.TextColorProperty, "OnSurfacePrimary");
                Grid.SetColumn(validatedIcon, 1);
                grid.Children.Add(validatedIcon);

                var titleLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    FontSize = 16
                };
                titleLabel.SetBinding(Label.TextProperty, "Title");
                // The title colour comes from the step item itself rather than from a theme
                // resource.
                titleLabel.SetBinding(Label.TextColorProperty, "TextColor");
                Grid.SetColumn(titleLabel, 3);
                grid.Children.Add(titleLabel);

                var bottomLine = new BoxView
                {
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = 1,
                    HeightRequest = 8,
                    Margin = new Thickness(0, 0, 0, -1)
                };
                bottomLine.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurfacePrimary_Active");
                bottomLine.SetBinding(VisualElement.IsVisibleProperty, "NoLast");
                Grid.SetColumn(bottomLine, 1);
                grid.Children.Add(bottomLine);

                return grid;
            });
        }
    }

    /// <summary>
    /// Loads the step tile for the step template that InitializeComponent builds.
    /// </summary>
    internal class StepTemplateLoader
    {
        public object[] parentValues;
        /// <summary>
        /// Must be set before LoadDataTemplate is called, since that call goes through it.
        /// </summary>
        public CustomerDataCapturePage root;

        public object LoadDataTemplate()
        {
            // Each call builds a fresh template and creates one new tile from it.
            return root.CreateStepItemTemplate().CreateContent();
        }
    }
}
