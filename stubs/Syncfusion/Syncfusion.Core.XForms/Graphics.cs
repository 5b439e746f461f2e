// Stand-in for Syncfusion gradient view and brushes (Syncfusion.XForms.Graphics): plain holders of the brush,
// its points and gradient stops; the view draws nothing here.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.Graphics
{
    public class SfGradientStop : BindableObject
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public abstract class SfGradientBrush : BindableObject
    {
        public ObservableCollection<SfGradientStop> GradientStops { get; } = new ObservableCollection<SfGradientStop>();
    }

    public class SfLinearGradientBrush : SfGradientBrush
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
    }

    public class SfRadialGradientBrush : SfGradientBrush
    {
        public Point Center { get; set; }
    }

    public class SfGradientView : View
    {
        public static readonly BindableProperty BackgroundBrushProperty = BindableProperty.Create(nameof(BackgroundBrush), typeof(SfGradientBrush), typeof(SfGradientView));
        public SfGradientBrush BackgroundBrush { get => (SfGradientBrush)GetValue(BackgroundBrushProperty); set => SetValue(BackgroundBrushProperty, value); }
    }
}
