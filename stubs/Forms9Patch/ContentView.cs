// Stands in for Forms9Patch.ContentView and Forms9Patch.Frame: content views with rounded corners
// and an optional shadow.
using Xamarin.Forms;

namespace Forms9Patch
{
    public class ContentView : Xamarin.Forms.ContentView
    {
        public static readonly BindableProperty BorderRadiusProperty =
            BindableProperty.Create(nameof(BorderRadius), typeof(float), typeof(ContentView), 0f);
        public static readonly BindableProperty HasShadowProperty =
            BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(ContentView), false);

        /// <summary>
        /// Only stored here; nothing rounds the corners or draws a shadow, unlike Forms9Patch's
        /// view.
        /// </summary>
        public float BorderRadius
        {
            get => (float)GetValue(BorderRadiusProperty);
            set => SetValue(BorderRadiusProperty, value);
        }

        public bool HasShadow
        {
            get => (bool)GetValue(HasShadowProperty);
            set => SetValue(HasShadowProperty, value);
        }
    }

    public class Frame : ContentView
    {
    }
}
