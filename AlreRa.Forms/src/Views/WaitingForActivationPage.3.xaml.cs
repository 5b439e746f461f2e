/*
 * Builds a list-row template for this page: each row is a 72-unit-high absolute layout holding an
 * icon and labels bound to the item's Description, source, tokensource and BirthdayToString
 * values. Styles are fetched through FindStaticResource, which checks the page's own resources
 * before the application's, and are resolved once per row. Text colors are set as dynamic
 * resources, so they follow later changes to the Primary and OnSurface_* entries. The constructor
 * sets padding before InitializeComponent loads the XAML.
 */
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlreRa.Forms.Models;
using Syvatec.Forms.Services;

namespace AlreRa.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingForActivationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {        
        public WaitingForActivationPage()
        {
            // Set before InitializeComponent, so a Padding given in the XAML would replace this
            // value.
            this.Padding = new Thickness(0, 0, 0, 0);
            this.InitializeComponent();
        }

        /// <summary>
        /// Page resources win over application resources with the same key. The application lookup
        /// uses the plain indexer, so a key missing from both dictionaries fails there rather than
        /// yielding null, and callers cast the result to Style.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (this.Resources != null && this.Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        private DataTemplate LoadDataTemplate()
        {
            // The factory runs each time a view is created, so every row gets its own controls; a
            // single view can't have more than one parent.
            return new DataTemplate(() =>
            {
                // InputTransparent here and on every child lets touches pass through the row's
                // content.
                var Grid_ed89 = new AbsoluteLayout()
                {   
                    InputTransparent = true,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    Style = (Style)FindStaticResource("AbsoluteAllowSelectStyle")
                }
                .Apply(x => x.HeightRequest = 72.0);
                // With no layout flags the bounds are absolute: the icon spans x 16 to 40, leaving
                // a 32-unit gap before the 72-unit left margin used by the text below.
                var Label_9656 = new Label()
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    Style = (Style)FindStaticResource("ICON"),
                    Text = "\uE89A",  
                }
                .Apply(x =>AbsoluteLayout.SetLayoutBounds(x, new Rectangle(16.0,16.0,24.0,24.0)))
                .Apply(x => x.SetDynamicResource(Label.TextColorProperty, "Primary"))
                .Apply(x => x.InputTransparent = true);
                // WidthProportional makes width 1.0 mean the full row width while x 0, y 8 and
                // height 32 stay absolute; margins 72 and 16 keep the single truncated line clear
                // of the icon and right edge.
                var Label_b87f = new Label()
                {
                    FontSize = 16.0,
                    InputTransparent = true,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Margin = new Thickness(72.0, 0, 16.0, 0),
                    MaxLines = 1,
                    Padding = new Thickness(0, 0, 0, 0)
                }
                .Apply(x =>AbsoluteLayout.SetLayoutBounds(x, new Rectangle(0.0,8.0,1.0,32.0)))
                .Apply(x =>AbsoluteLayout.SetLayoutFlags(x, AbsoluteLayoutFlags.WidthProportional))
                .Apply(x => x.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active"))
                .Apply(x =>x.SetBinding(Label.TextProperty, new Binding(){Path = "Description"}));
                // Placed at y 32 with height 20, spanning the row width like the description; its
                // labels stack vertically.
                var StackLayout_7f03 = new StackLayout()
                {   
                    Margin = new Thickness(72.0, 0, 16.0, 0),
                    Padding = new Thickness(0, 0, 0, 0)
                }
                .Apply(x =>AbsoluteLayout.SetLayoutBounds(x, new Rectangle(0.0,32.0,1.0,20.0)))
                .Apply(x =>AbsoluteLayout.SetLayoutFlags(x, AbsoluteLayoutFlags.WidthProportional))
                .Apply(x => x.InputTransparent = true)
                .Apply(x => x.Children.Add(new Label()
                    {
                        FontSize = 12.0,
                        Margin = new Thickness(0, 0, 0, 0),
                        Padding = new Thickness(0, 0, 0, 0)
                    }
                    .Apply(y => y.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active"))
                    .Apply(y =>y.SetBinding(Label.TextProperty, new Binding(){Path = "source"}))
                    .Apply(y => y.InputTransparent = true)));
                var Label_bc02 = new Label()
                {
                    FontSize = 12.0,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0)
                }
                .Apply(x =>x.SetBinding(Label.TextProperty, new Binding(){Path = "tokensource"}))
                .Apply(x => x.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive"))
                .Apply(x => x.InputTransparent = true);
                // Added after the source label, so the tokensource text appears beneath it.
                StackLayout_7f03.Children.Add(Label_bc02);
                // Placed at y 40, height 20, sharing the 72/16 margins with the other text.
                var Label_8f08 = new Label()
                {
                    FontSize = 12.0,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Margin = new Thickness(72.0, 0, 16.0, 0),
                    Padding = new Thickness(0, 0, 0, 0)
                }
                .Apply(x =>AbsoluteLayout.SetLayoutBounds(x, new Rectangle(0.0,40.0,1.0,20.0)))
                .Apply(x =>AbsoluteLayout.SetLayoutFlags(x, AbsoluteLayoutFlags.WidthProportional))
                .Apply(x =>x.SetBinding(Label.TextProperty, new Binding(){Path = "BirthdayToString"}))
                .Apply(x => x.SetDynamicResource(Label.TextColorProperty, "OnSurface_Inactive"))
                .Apply(x => x.InputTransparent = true);
                // Children draw in insertion order, so later elements sit on top where their
                // bounds overlap.
                Grid_ed89.Children.Add(Label_9656);
                Grid_ed89.Children.Add(Label_b87f);
                Grid_ed89.Children.Add(StackLayout_7f03);
                Grid_ed89.Children.Add(Label_8f08);
                return Grid_ed89;
            });
        }
    }
}
