// Stand-in for Syncfusion SfTextInputLayout (Syncfusion.XForms.TextInputLayout): a holder of its InputView that
// shows the Hint above it, LeadingView / TrailingView beside it, and the HelperText (or ErrorText when HasError)
// below it, each as plain Xamarin.Forms views. Content (as typed on SfTextInputLayout) is the InputView.
using System.ComponentModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.TextInputLayout
{
    public enum ContainerType { Filled, Outlined, None }
    public enum ViewPosition { Inside, Outside }

    [ContentProperty("InputView")]
    public class SfTextInputLayout : ContentView
    {
        static BindableProperty P<T>(string name, T value = default, bool views = false) =>
            BindableProperty.Create(name, typeof(T), typeof(SfTextInputLayout), value,
                propertyChanged: (b, o, n) => { var l = (SfTextInputLayout)b; if (views) l.Arrange(o as View); l.Refresh(); });

        public static readonly BindableProperty InputViewProperty = P<View>(nameof(InputView), views: true);
        public static readonly BindableProperty LeadingViewProperty = P<View>(nameof(LeadingView), views: true);
        public static readonly BindableProperty TrailingViewProperty = P<View>(nameof(TrailingView), views: true);
        public static readonly BindableProperty HintProperty = P<string>(nameof(Hint));
        public static readonly BindableProperty HelperTextProperty = P<string>(nameof(HelperText));
        public static readonly BindableProperty ErrorTextProperty = P<string>(nameof(ErrorText));
        public static readonly BindableProperty HasErrorProperty = P(nameof(HasError), false);
        public static readonly BindableProperty ErrorColorProperty = P(nameof(ErrorColor), Color.Red);
        public static readonly BindableProperty FocusedColorProperty = P(nameof(FocusedColor), Color.Default);
        public static readonly BindableProperty UnfocusedColorProperty = P(nameof(UnfocusedColor), Color.Default);
        public static readonly BindableProperty ContainerBackgroundColorProperty = P(nameof(ContainerBackgroundColor), Color.Default);
        /// <summary>
        /// ContainerType, OutlineCornerRadius, ContainerBackgroundColor, InputViewPadding,
        /// LeadingViewPosition, EnablePasswordVisibilityToggle and ReserveSpaceForAssistiveLabels
        /// only trigger Refresh in this stub, and Refresh reads none of them. The real layout uses
        /// them to draw its container, place the leading view, add a password visibility toggle and
        /// reserve room for the helper line.
        /// </summary>
        public static readonly BindableProperty ContainerTypeProperty = P(nameof(ContainerType), ContainerType.Filled);
        public static readonly BindableProperty OutlineCornerRadiusProperty = P(nameof(OutlineCornerRadius), 0d);
        public static readonly BindableProperty InputViewPaddingProperty = P(nameof(InputViewPadding), new Thickness(0));
        public static readonly BindableProperty LeadingViewPositionProperty = P(nameof(LeadingViewPosition), ViewPosition.Inside);
        public static readonly BindableProperty EnablePasswordVisibilityToggleProperty = P(nameof(EnablePasswordVisibilityToggle), false);
        public static readonly BindableProperty ReserveSpaceForAssistiveLabelsProperty = P(nameof(ReserveSpaceForAssistiveLabels), true);
        static readonly BindablePropertyKey CurrentActiveColorKey = BindableProperty.CreateReadOnly(nameof(CurrentActiveColor), typeof(Color), typeof(SfTextInputLayout), Color.Default);
        public static readonly BindableProperty CurrentActiveColorProperty = CurrentActiveColorKey.BindableProperty;

        readonly Label hint = new Label { FontSize = 12 };
        readonly StackLayout row = new StackLayout { Orientation = StackOrientation.Horizontal };
        readonly Label assistive = new Label { FontSize = 12 };
        bool hasText;

        public SfTextInputLayout()
        {
            base.Content = new StackLayout { Spacing = 0, Children = { hint, row, assistive } };
            Refresh();
        }

        public View InputView { get => (View)GetValue(InputViewProperty); set => SetValue(InputViewProperty, value); }
        public new View Content { get => InputView; set => InputView = value; }
        public View LeadingView { get => (View)GetValue(LeadingViewProperty); set => SetValue(LeadingViewProperty, value); }
        public View TrailingView { get => (View)GetValue(TrailingViewProperty); set => SetValue(TrailingViewProperty, value); }
        public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }
        public string HelperText { get => (string)GetValue(HelperTextProperty); set => SetValue(HelperTextProperty, value); }
        public string ErrorText { get => (string)GetValue(ErrorTextProperty); set => SetValue(ErrorTextProperty, value); }
        public bool HasError { get => (bool)GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }
        public Color ErrorColor { get => (Color)GetValue(ErrorColorProperty); set => SetValue(ErrorColorProperty, value); }
        public Color FocusedColor { get => (Color)GetValue(FocusedColorProperty); set => SetValue(FocusedColorProperty, value); }
        public Color UnfocusedColor { get => (Color)GetValue(UnfocusedColorProperty); set => SetValue(UnfocusedColorProperty, value); }
        public Color ContainerBackgroundColor { get => (Color)GetValue(ContainerBackgroundColorProperty); set => SetValue(ContainerBackgroundColorProperty, value); }
        public ContainerType ContainerType { get => (ContainerType)GetValue(ContainerTypeProperty); set => SetValue(ContainerTypeProperty, value); }
        public double OutlineCornerRadius { get => (double)GetValue(OutlineCornerRadiusProperty); set => SetValue(OutlineCornerRadiusProperty, value); }
        public Thickness InputViewPadding { get => (Thickness)GetValue(InputViewPaddingProperty); set => SetValue(InputViewPaddingProperty, value); }
        public ViewPosition LeadingViewPosition { get => (ViewPosition)GetValue(LeadingViewPositionProperty); set => SetValue(LeadingViewPositionProperty, value); }
        public bool EnablePasswordVisibilityToggle { get => (bool)GetValue(EnablePasswordVisibilityToggleProperty); set => SetValue(EnablePasswordVisibilityToggleProperty, value); }
        public bool ReserveSpaceForAssistiveLabels { get => (bool)GetValue(ReserveSpaceForAssistiveLabelsProperty); set => SetValue(ReserveSpaceForAssistiveLabelsProperty, value); }
        public Color CurrentActiveColor => (Color)GetValue(CurrentActiveColorProperty);

        /// <summary>True while the input view holds text; changes raise PropertyChanged("HasText").</summary>
        public bool HasText
        {
            get => hasText;
            private set { if (hasText != value) { hasText = value; OnPropertyChanged(); } }
        }

        /// <summary>The validation object the caller attached to this field, if any.</summary>
        public object Validator { get; set; }

        void Arrange(View old)
        {
            if (old != null)
            {
                old.Focused -= OnFocusChanged;
                old.Unfocused -= OnFocusChanged;
                old.PropertyChanged -= OnInputPropertyChanged;
            }
            row.Children.Clear();
            foreach (var v in new[] { LeadingView, InputView, TrailingView })
                if (v != null) row.Children.Add(v);
            if (InputView is View input)
            {
                input.Focused += OnFocusChanged;
                input.Unfocused += OnFocusChanged;
                input.PropertyChanged += OnInputPropertyChanged;
                if (input.HorizontalOptions.Alignment == LayoutAlignment.Fill) input.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
        }

        void OnFocusChanged(object sender, FocusEventArgs e) => Refresh();

        void OnInputPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Xamarin.Forms.InputView.TextProperty.PropertyName || e.PropertyName == Picker.SelectedItemProperty.PropertyName) Refresh();
        }

        void Refresh()
        {
            if (hint == null) return;
            HasText = !string.IsNullOrEmpty((InputView as Xamarin.Forms.InputView)?.Text ?? (InputView as Picker)?.SelectedItem?.ToString());
            var active = HasError ? ErrorColor : InputView?.IsFocused == true ? FocusedColor : UnfocusedColor;
            SetValue(CurrentActiveColorKey, active);
            // In this stub, the hint stays above the row at all times. The real layout floats it
            // inside the empty, unfocused field and moves it up on focus or once text is entered.
            hint.Text = Hint;
            hint.IsVisible = !string.IsNullOrEmpty(Hint);
            hint.TextColor = active;
            assistive.Text = HasError ? ErrorText : HelperText;
            assistive.TextColor = HasError ? ErrorColor : Color.Default;
            assistive.IsVisible = !string.IsNullOrEmpty(assistive.Text);
        }
    }
}
