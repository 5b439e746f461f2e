// Stands in for Sharpnado.MaterialFrame: a Frame with a material elevation and blur styles, and the
// Initializer the app calls at start.
using Xamarin.Forms;

namespace Sharpnado.MaterialFrame
{
    public class MaterialFrame : Frame
    {
        public enum BlurStyle
        {
            ExtraLight,
            Dark
        }

        public static readonly BindableProperty ElevationProperty =
            BindableProperty.Create(nameof(Elevation), typeof(int), typeof(MaterialFrame), 2);

        /// <summary>The shadow depth in dp (CornerRadius comes from Frame).</summary>
        public int Elevation
        {
            get => (int)GetValue(ElevationProperty);
            set => SetValue(ElevationProperty, value);
        }
    }

    public static class Initializer
    {
        /// <summary>
        /// The library registers its platform renderers here; this stand-in draws nothing of its
        /// own, so there is nothing to register.
        /// </summary>
        public static void Initialize(bool loggerEnable, bool debugLogEnable)
        {
        }
    }
}
