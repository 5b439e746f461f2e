// Stand-in for Syncfusion SfLinearProgressBar (Syncfusion.XForms.ProgressBar): a Xamarin.Forms ProgressBar whose
// Progress runs from Minimum to Maximum (0..100 by default); the base ProgressBar.Progress holds the fraction.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syncfusion.XForms.ProgressBar
{
    public class SfLinearProgressBar : Xamarin.Forms.ProgressBar
    {
        static BindableProperty P<T>(string name, T value) =>
            BindableProperty.Create(name, typeof(T), typeof(SfLinearProgressBar), value, propertyChanged: (b, o, n) => ((SfLinearProgressBar)b).Update());

        public new static readonly BindableProperty ProgressProperty = P(nameof(Progress), 0d);
        public static readonly BindableProperty MinimumProperty = P(nameof(Minimum), 0d);
        public static readonly BindableProperty MaximumProperty = P(nameof(Maximum), 100d);
        public static readonly BindableProperty TrackColorProperty = P(nameof(TrackColor), Color.Default);
        /// <summary>
        /// IsIndeterminate, AnimationDuration, SecondaryAnimationDuration and TrackColor only
        /// trigger Update, which reads none of them, so no indeterminate animation plays, no track
        /// is drawn and Progress jumps at once, unlike Syncfusion, which animates these changes.
        /// </summary>
        public static readonly BindableProperty IsIndeterminateProperty = P(nameof(IsIndeterminate), false);
        public static readonly BindableProperty AnimationDurationProperty = P(nameof(AnimationDuration), 0d);
        public static readonly BindableProperty SecondaryAnimationDurationProperty = P(nameof(SecondaryAnimationDuration), 0d);

        public new double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public Color TrackColor { get => (Color)GetValue(TrackColorProperty); set => SetValue(TrackColorProperty, value); }
        public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }
        public double AnimationDuration { get => (double)GetValue(AnimationDurationProperty); set => SetValue(AnimationDurationProperty, value); }
        public double SecondaryAnimationDuration { get => (double)GetValue(SecondaryAnimationDurationProperty); set => SetValue(SecondaryAnimationDurationProperty, value); }

        public Task SetProgress(double progress)
        {
            Progress = progress;
            return Task.CompletedTask;
        }

        void Update()
        {
            double range = Maximum - Minimum;
            SetValue(Xamarin.Forms.ProgressBar.ProgressProperty, range > 0 ? (Progress - Minimum) / range : 0d);
        }
    }
}
