/*
 * Builds a data template for bulleted text lists, where each item becomes a two-column grid with a
 * small round dot and a wrapping label bound to the item itself. Colors come from dynamic
 * resources, so they follow theme changes.
 */
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Fingerprint.Abstractions;

namespace Syvatec.Forms.Views
{
    public partial class InformationPage : ContentPage, IPageHasViewModel, ICanCancelClosePage
    {
        /// <summary>
        /// Each call returns a new template, and its factory lambda runs once per displayed item,
        /// giving each row its own grid, dot and label.
        /// </summary>
        private static DataTemplate CreateBulletItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Margin = new Thickness(0, 0, 0, 4),
                    ColumnSpacing = 16,
                    Padding = new Thickness(0),
                    RowSpacing = 0
                };
                // The fixed 16-unit column holds the centred 4-unit dot, and ColumnSpacing adds a
                // 16-unit gap before the text.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var bullet = new BoxView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 8, 0, 0),
                    WidthRequest = 4,
                    HeightRequest = 4,
                    CornerRadius = new CornerRadius(2)
                };
                bullet.SetDynamicResource(VisualElement.BackgroundColorProperty, "OnSurface_Inactive");
                grid.Children.Add(bullet);

                var label = new Label();
                Grid.SetColumn(label, 1);
                // The "." path binds Text to the item itself rather than to one of its properties.
                label.SetBinding(Label.TextProperty, ".");
                label.HorizontalOptions = LayoutOptions.Fill;
                label.HorizontalTextAlignment = TextAlignment.Start;
                label.SetDynamicResource(Label.TextColorProperty, "OnSurface_Active");
                label.FontSize = 14;
                label.VerticalOptions = LayoutOptions.Center;
                // Text wraps at word boundaries for up to 10 lines.
                label.MaxLines = 10;
                label.LineBreakMode = LineBreakMode.WordWrap;
                grid.Children.Add(label);

                return grid;
            });
        }
    }
}
