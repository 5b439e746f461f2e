// Stands in for Forms9Patch.Image (an image view with a fill mode and a tint colour) and the Fill enum.
using Xamarin.Forms;

namespace Forms9Patch
{
    /// <summary>How the image fills its view: the values the app's XAML uses.</summary>
    public enum Fill
    {
        Unspecified,
        None,
        Fill,
        AspectFill
    }

    public class Image : Xamarin.Forms.Image
    {
        public static readonly BindableProperty FillProperty =
            BindableProperty.Create(nameof(Fill), typeof(Fill), typeof(Image), Fill.Unspecified,
                propertyChanged: (b, o, n) => ((Image)b).Aspect = ToAspect((Fill)n));
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(Image), Color.Default);

        public Fill Fill
        {
            get => (Fill)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }

        static Aspect ToAspect(Fill fill)
        {
            switch (fill)
            {
                case Fill.Fill: return Aspect.Fill;
                case Fill.AspectFill: return Aspect.AspectFill;
                default: return Aspect.AspectFit; // None and Unspecified keep the image's proportions
            }
        }
    }
}
