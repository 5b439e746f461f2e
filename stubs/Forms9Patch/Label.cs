// Stands in for Forms9Patch.Label (a Xamarin.Forms Label with a line count and width auto-fit) and
// the AutoFit enum.
using Xamarin.Forms;

namespace Forms9Patch
{
    public enum AutoFit
    {
        None,
        /// <summary>The font shrinks until the text fits the label's width in Lines lines.</summary>
        Width
    }

    public class Label : Xamarin.Forms.Label
    {
        public static readonly BindableProperty LinesProperty =
            BindableProperty.Create(nameof(Lines), typeof(int), typeof(Label), 0,
                propertyChanged: (b, o, n) => ((Label)b).MaxLines = (int)n > 0 ? (int)n : -1);
        public static readonly BindableProperty AutoFitProperty =
            BindableProperty.Create(nameof(AutoFit), typeof(AutoFit), typeof(Label), AutoFit.None);

        /// <summary>The number of lines the text is laid out in (0: as many as needed).</summary>
        public int Lines
        {
            get => (int)GetValue(LinesProperty);
            set => SetValue(LinesProperty, value);
        }

        public AutoFit AutoFit
        {
            get => (AutoFit)GetValue(AutoFitProperty);
            set => SetValue(AutoFitProperty, value);
        }
    }
}
