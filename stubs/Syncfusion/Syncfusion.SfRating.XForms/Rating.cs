// Stand-in for Syncfusion SfRating (Syncfusion.SfRating.XForms): a holder of Value out of ItemCount and its colours.
using Xamarin.Forms;

namespace Syncfusion.SfRating.XForms
{
    public enum Precision { Standard, Half, Exact }

    public class SfRatingSettings : Element
    {
        static BindableProperty P(string name) => BindableProperty.Create(name, typeof(Color), typeof(SfRatingSettings), Color.Default);
        public static readonly BindableProperty RatedFillProperty = P(nameof(RatedFill));
        public static readonly BindableProperty RatedStrokeProperty = P(nameof(RatedStroke));
        public static readonly BindableProperty UnRatedFillProperty = P(nameof(UnRatedFill));
        public static readonly BindableProperty UnRatedStrokeProperty = P(nameof(UnRatedStroke));

        public Color RatedFill { get => (Color)GetValue(RatedFillProperty); set => SetValue(RatedFillProperty, value); }
        public Color RatedStroke { get => (Color)GetValue(RatedStrokeProperty); set => SetValue(RatedStrokeProperty, value); }
        public Color UnRatedFill { get => (Color)GetValue(UnRatedFillProperty); set => SetValue(UnRatedFillProperty, value); }
        public Color UnRatedStroke { get => (Color)GetValue(UnRatedStrokeProperty); set => SetValue(UnRatedStrokeProperty, value); }
    }

    public class SfRating : View
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SfRating), 0d, BindingMode.TwoWay);
        public static readonly BindableProperty ItemCountProperty = BindableProperty.Create(nameof(ItemCount), typeof(int), typeof(SfRating), 5);
        public static readonly BindableProperty RatingSettingsProperty = BindableProperty.Create(nameof(RatingSettings), typeof(SfRatingSettings), typeof(SfRating), null,
            propertyChanged: (b, o, n) => { if (n is SfRatingSettings s) s.Parent = (Element)b; });

        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public int ItemCount { get => (int)GetValue(ItemCountProperty); set => SetValue(ItemCountProperty, value); }
        public SfRatingSettings RatingSettings { get => (SfRatingSettings)GetValue(RatingSettingsProperty); set => SetValue(RatingSettingsProperty, value); }
        /// <summary>
        /// Precision, ItemSize and ReadOnly are plain properties here, so they cannot be bound or
        /// styled, unlike Syncfusion's bindable ones; the view draws nothing and takes no taps, so
        /// Value changes only when code sets it.
        /// </summary>
        public Precision Precision { get; set; }
        public double ItemSize { get; set; }
        public bool ReadOnly { get; set; }
    }
}
