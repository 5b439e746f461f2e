/*
 * Builds the signature field in code rather than XAML and keeps its look and state in step with
 * its bindable properties. Changes to the container type, the colours, the view's BackgroundColor
 * and ErrorText all go through UpdateLook, which recolours the frame, the caption and the error
 * label. Strokes on the canvas come out as NotBlank, from its Points, and as HasChanges.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SignaturePad.Forms;
using Syncfusion.XForms.TextInputLayout;
using Xamarin.Forms;

namespace AlreRa.Forms.Helpers
{
    /// <summary>
    /// A signature field drawn like the material text inputs of the form: a filled or outlined
    /// container holding the placeholder as its caption, the signature canvas and a clear icon,
    /// with the error text below. NotBlank follows the canvas (two-way); HasErrorEvent is raised
    /// when an error text arrives and when the user erases the signature with the icon.
    /// </summary>
    public class MaterialSignaturePad : ContentView
    {
        /// <summary>
        /// Container type, error colour and placeholder colour only recolour, so each change
        /// re-runs UpdateLook.
        /// </summary>
        public static readonly BindableProperty ContainerTypeProperty =
            BindableProperty.Create(nameof(ContainerType), typeof(ContainerType), typeof(MaterialSignaturePad), ContainerType.Filled,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).UpdateLook());

        public static readonly BindableProperty ErrorColorProperty =
            BindableProperty.Create(nameof(ErrorColor), typeof(Color), typeof(MaterialSignaturePad), Color.Red,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).UpdateLook());

        public static readonly BindableProperty PlaceholderColorProperty =
            BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(MaterialSignaturePad), Color.Gray,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).UpdateLook());

        /// <summary>
        /// The caption text goes straight to the label, with no other effect on the look.
        /// </summary>
        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(MaterialSignaturePad), null,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).placeholder.Text = (string)n);

        /// <summary>
        /// Two-way by default, so a plain binding gets the canvas state written back by
        /// SignaturePadCanvas_PropertyChanged.
        /// </summary>
        public static readonly BindableProperty NotBlankProperty =
            BindableProperty.Create(nameof(NotBlank), typeof(bool), typeof(MaterialSignaturePad), false, BindingMode.TwoWay);

        /// <summary>
        /// Error changes also decide HasError and may raise HasErrorEvent, so they go through
        /// OnErrorTextChanged and not UpdateLook alone.
        /// </summary>
        public static readonly BindableProperty ErrorTextProperty =
            BindableProperty.Create(nameof(ErrorText), typeof(string), typeof(MaterialSignaturePad), null,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).OnErrorTextChanged());

        /// <summary>
        /// The icon source is passed straight to the clear button.
        /// </summary>
        public static readonly BindableProperty IconImageSourceProperty =
            BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MaterialSignaturePad), null,
                propertyChanged: (b, o, n) => ((MaterialSignaturePad)b).clearIcon.Source = (ImageSource)n);

        private readonly Frame container;
        private readonly Label placeholder;
        private readonly ImageButton clearIcon;
        private readonly Label error;

        public MaterialSignaturePad()
        {
            // Transparent, so the container's fill shows through behind the strokes.
            SignaturePadCanvas = new SignaturePadView { HeightRequest = 160, BackgroundColor = Color.Transparent };
            SignaturePadCanvas.PropertyChanged += SignaturePadCanvas_PropertyChanged;
            // Any finished stroke counts as a user change; only Clear resets the flag.
            SignaturePadCanvas.StrokeCompleted += (s, e) => HasChanges = true;

            // The right margin of 40 leaves room for the clear icon: 32 wide plus its 4 margin on
            // each side.
            placeholder = new Label { FontSize = 12, Margin = new Thickness(12, 8, 40, 0) };
            clearIcon = new ImageButton { WidthRequest = 32, HeightRequest = 32, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(4) };
            clearIcon.Clicked += ClearIcon_Clicked;
            error = new Label { FontSize = 12, Margin = new Thickness(12, 2, 0, 0), IsVisible = false };

            var inner = new Grid { RowSpacing = 0 };
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            inner.Children.Add(placeholder, 0, 0);
            inner.Children.Add(SignaturePadCanvas, 0, 1);
            // The icon sits in row 0 but spans both rows, at End and Start, so it stays in the top
            // right corner over the caption and the canvas.
            inner.Children.Add(clearIcon, 0, 0);
            Grid.SetRowSpan(clearIcon, 2);

            container = new Frame { Padding = 0, CornerRadius = 4, HasShadow = false, Content = inner };
            Content = new StackLayout { Spacing = 0, Children = { container, error } };
            // Bindable defaults do not fire their propertyChanged callbacks, so the first look is
            // applied here, once every part exists.
            UpdateLook();
        }

        /// <summary>The canvas that collects the strokes.</summary>
        public SignaturePadView SignaturePadCanvas { get; }

        public event EventHandler HasErrorEvent;

        /// <summary>Whether the user drew or erased since the last Clear.</summary>
        public bool HasChanges { get; private set; }

        /// <summary>
        /// Computed from ErrorText rather than stored, so OnErrorTextChanged raises its change by
        /// hand.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorText);

        public ContainerType ContainerType
        {
            get => (ContainerType)GetValue(ContainerTypeProperty);
            set => SetValue(ContainerTypeProperty, value);
        }

        public Color ErrorColor
        {
            get => (Color)GetValue(ErrorColorProperty);
            set => SetValue(ErrorColorProperty, value);
        }

        public Color PlaceholderColor
        {
            get => (Color)GetValue(PlaceholderColorProperty);
            set => SetValue(PlaceholderColorProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public bool NotBlank
        {
            get => (bool)GetValue(NotBlankProperty);
            set => SetValue(NotBlankProperty, value);
        }

        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        public ImageSource IconImageSource
        {
            get => (ImageSource)GetValue(IconImageSourceProperty);
            set => SetValue(IconImageSourceProperty, value);
        }

        /// <summary>The signature as an image, null while the canvas is blank.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, ImageConstructionSettings settings)
        {
            return SignaturePadCanvas.GetImageStreamAsync(format, settings);
        }

        /// <summary>Empties the canvas without counting as a change of the user.</summary>
        public void Clear()
        {
            SignaturePadCanvas.Clear();
            HasChanges = false;
        }

        /// <summary>
        /// In filled mode the container copies the view's own BackgroundColor, so a change of it
        /// has to re-run UpdateLook.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == BackgroundColorProperty.PropertyName)
                UpdateLook();
        }

        /// <summary>
        /// Unlike Clear, erasing with the icon counts as a change of the user and raises
        /// HasErrorEvent even when there is no error text.
        /// </summary>
        private void ClearIcon_Clicked(object sender, EventArgs e)
        {
            SignaturePadCanvas.Clear();
            HasChanges = true;
            HasErrorEvent?.Invoke(this, EventArgs.Empty);
        }

        private void SignaturePadCanvas_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // NotBlank is true once Points holds at least one point; null Points counts as blank.
            if (e.PropertyName == nameof(SignaturePadView.Points))
                NotBlank = SignaturePadCanvas.Points?.Any() ?? false;
        }

        private void OnErrorTextChanged()
        {
            UpdateLook();
            OnPropertyChanged(nameof(HasError));
            // Only a non-empty error raises the event; clearing the error only updates the look
            // and HasError.
            if (HasError)
                HasErrorEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Filled: the container takes the background colour; outlined: a border in the placeholder
        /// colour (the error colour while there is an error); none: neither.
        /// </summary>
        private void UpdateLook()
        {
            // container is null until the constructor has built it, so any change that arrives
            // before then returns here, and the constructor's last call applies the look.
            if (container == null)
                return;
            // Example: Outlined with an error gives an ErrorColor border and caption; Filled
            // without an error gives the view's BackgroundColor as fill, no border and a
            // PlaceholderColor caption.
            var line = HasError ? ErrorColor : PlaceholderColor;
            container.BackgroundColor = ContainerType == ContainerType.Filled ? BackgroundColor : Color.Transparent;
            container.BorderColor = ContainerType == ContainerType.Outlined ? line : Color.Transparent;
            placeholder.TextColor = line;
            error.Text = ErrorText;
            error.TextColor = ErrorColor;
            error.IsVisible = HasError;
        }
    }
}
