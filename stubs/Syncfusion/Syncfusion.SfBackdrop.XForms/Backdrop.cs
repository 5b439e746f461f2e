// Stand-in for Syncfusion SfBackdropPage (Syncfusion.XForms.Backdrop): a ContentPage whose Content shows the
// BackLayer (while IsBackLayerRevealed) above the FrontLayer. Like the control, it puts a toolbar item first that shows
// or hides the back layer (a page may remove it).
using Xamarin.Forms;

namespace Syncfusion.XForms.Backdrop
{
    public enum RevealOption { Auto, Fill }

    public abstract class BackdropBaseView : ContentView { }

    public class BackdropBackLayer : BackdropBaseView { }

    public class BackdropFrontLayer : BackdropBaseView { }

    public class SfBackdropPage : ContentPage
    {
        static BindableProperty P<T>(string name, T value = default, BindingMode mode = BindingMode.OneWay) =>
            BindableProperty.Create(name, typeof(T), typeof(SfBackdropPage), value, mode, propertyChanged: (b, o, n) => ((SfBackdropPage)b).Arrange());

        public static readonly BindableProperty BackLayerProperty = P<BackdropBackLayer>(nameof(BackLayer));
        public static readonly BindableProperty FrontLayerProperty = P<BackdropFrontLayer>(nameof(FrontLayer));
        public static readonly BindableProperty IsBackLayerRevealedProperty = P(nameof(IsBackLayerRevealed), false, BindingMode.TwoWay);
        public static readonly BindableProperty BackLayerRevealOptionProperty = P(nameof(BackLayerRevealOption), RevealOption.Auto);

        readonly Grid layers = new Grid { RowSpacing = 0, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } } };

        public SfBackdropPage()
        {
            Content = layers;
            ToolbarItems.Add(new ToolbarItem { Text = "Back layer", Command = new Command(() => IsBackLayerRevealed = !IsBackLayerRevealed) });
        }

        public BackdropBackLayer BackLayer { get => (BackdropBackLayer)GetValue(BackLayerProperty); set => SetValue(BackLayerProperty, value); }
        public BackdropFrontLayer FrontLayer { get => (BackdropFrontLayer)GetValue(FrontLayerProperty); set => SetValue(FrontLayerProperty, value); }
        public bool IsBackLayerRevealed { get => (bool)GetValue(IsBackLayerRevealedProperty); set => SetValue(IsBackLayerRevealedProperty, value); }
        public RevealOption BackLayerRevealOption { get => (RevealOption)GetValue(BackLayerRevealOptionProperty); set => SetValue(BackLayerRevealOptionProperty, value); }

        void Arrange()
        {
            if (layers == null) return;
            if (layers.Children.Count != (BackLayer != null ? 1 : 0) + (FrontLayer != null ? 1 : 0)
                || (BackLayer != null && BackLayer.Parent != layers) || (FrontLayer != null && FrontLayer.Parent != layers))
            {
                layers.Children.Clear();
                if (BackLayer != null) layers.Children.Add(BackLayer, 0, 0);
                if (FrontLayer != null) layers.Children.Add(FrontLayer, 0, 1);
            }
            // Only the back layer's visibility changes here, with no animation, and
            // BackLayerRevealOption is never read; Syncfusion's SfBackdropPage reveals the back
            // layer by sliding the front layer down, and with Fill it reveals it to full height.
            if (BackLayer != null) BackLayer.IsVisible = IsBackLayerRevealed;
        }
    }
}
