/*
 * Builds in code the item view for a data template: a 200-unit square image box above a centered
 * name and a smaller, faded role line, each bound by property name to the item the template
 * displays.
 */
using System.ComponentModel.DataAnnotations;
using Syvatec.Forms.Extensions;
using Syvatec.Forms.Services;
using Syvatec.Forms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syvatec.Forms.Views
{
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        /// <summary>
        /// Returns a new DataTemplate on each read, and that template calls CreateEasterEggView to
        /// build a view for each item.
        /// </summary>
        private static DataTemplate EasterEggTemplate => new DataTemplate(CreateEasterEggView);

        private static View CreateEasterEggView()
        {
            var image = new Image
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(8)
            };
            // "Image" is a path on the binding context, so a misspelled name is not caught at
            // compile time.
            image.SetBinding(Image.SourceProperty, "Image");

            var imageGrid = new Grid
            {
                WidthRequest = 200,
                HeightRequest = 200,
                BackgroundColor = Color.WhiteSmoke,
                VerticalOptions = LayoutOptions.Start
            };
            imageGrid.Children.Add(image);

            var nameLabel = new Label
            {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            // A dynamic resource makes the text color follow later changes to the "OnBackground"
            // resource.
            nameLabel.SetDynamicResource(Label.TextColorProperty, "OnBackground");

            var roleLabel = new Label
            {
                FontSize = 10,
                Opacity = 0.75,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };
            roleLabel.SetBinding(Label.TextProperty, "Role");
            roleLabel.SetDynamicResource(Label.TextColorProperty, "OnBackground");

            // With a height of 240, the labels share the 40 units left below the 200-unit image
            // box.
            return new StackLayout
            {
                WidthRequest = 200,
                HeightRequest = 240,
                Children = { imageGrid, nameLabel, roleLabel }
            };
        }
    }
}
