// Stand-in for Syncfusion Buttons (Syncfusion.XForms.Buttons): SfButton, SfSegmentedControl, SfChipGroup, SfChip, SfSwitch.
// SfButton is a Xamarin.Forms Button (Clicked, Command, SendClicked()) that can also hold a Content view; a checkable
// one (IsCheckable) flips its two-way IsChecked on each click, like a toggle.
// A segmented control shows one Button per segment; a chip group one SfChip per item. Clicking one selects it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    [ContentProperty("Content")]
    public class SfButton : Button
    {
        /// <summary>
        /// In this stub, Content is only parented to the button and never drawn, because a
        /// Xamarin.Forms Button has no child view. The real SfButton shows Content in place of its
        /// text.
        /// </summary>
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(SfButton), null,
            propertyChanged: (b, o, n) => { if (n is View v) v.Parent = (Element)b; });
        /// <summary>
        /// In this stub, HorizontalTextAlignment and VerticalTextAlignment are stored but never
        /// applied to the button's text. The real SfButton aligns its text by them.
        /// </summary>
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(SfButton), TextAlignment.Center);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(SfButton), TextAlignment.Center);

        public static readonly BindableProperty IsCheckableProperty = BindableProperty.Create(nameof(IsCheckable), typeof(bool), typeof(SfButton), false);
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(SfButton), false, BindingMode.TwoWay);

        public SfButton()
        {
            Clicked += (s, e) => { if (IsCheckable) IsChecked = !IsChecked; };
        }

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public bool IsCheckable { get => (bool)GetValue(IsCheckableProperty); set => SetValue(IsCheckableProperty, value); }
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    }

    public enum SegmentDisplayMode { Text }

    public class SfSegmentItem
    {
        public string Text { get; set; }
    }

    public class SelectionIndicatorSettings : Element
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(SelectionIndicatorSettings), Color.Default);
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public int Index { get; internal set; }
        public int NewSegmentIndex { get; internal set; }
    }

    /// <summary>A row of segments, one Button each; clicking a segment selects it and raises SelectionChanged.</summary>
    public class SfSegmentedControl : ContentView
    {
        static BindableProperty P<T>(string name, T value = default) =>
            BindableProperty.Create(name, typeof(T), typeof(SfSegmentedControl), value, propertyChanged: (b, o, n) => ((SfSegmentedControl)b).Render());

        public static readonly BindableProperty ItemsSourceProperty = P<IList>(nameof(ItemsSource));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfSegmentedControl), -1, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfSegmentedControl)b).OnSelected((int)n));
        public static readonly BindableProperty BorderColorProperty = P(nameof(BorderColor), Color.Default);
        public static readonly BindableProperty FontColorProperty = P(nameof(FontColor), Color.Default);
        public static readonly BindableProperty SelectionTextColorProperty = P(nameof(SelectionTextColor), Color.Default);

        readonly StackLayout segments = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
        SelectionIndicatorSettings indicator;

        public SfSegmentedControl() { Content = segments; }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public Color FontColor { get => (Color)GetValue(FontColorProperty); set => SetValue(FontColorProperty, value); }
        public Color SelectionTextColor { get => (Color)GetValue(SelectionTextColorProperty); set => SetValue(SelectionTextColorProperty, value); }
        public Color Color { get; set; }
        /// <summary>
        /// ClearSelectionColor, CornerRadius, SegmentWidth, BorderThickness, VisibleSegmentsCount
        /// and DisplayMode are only stored here and never read when the segments are built. The
        /// real control uses them for corner rounding, segment width, border and how many segments
        /// show at once.
        /// </summary>
        public Color ClearSelectionColor { get; set; }
        public double CornerRadius { get; set; }
        public double SegmentHeight { get; set; }
        public double SegmentWidth { get; set; }
        public double BorderThickness { get; set; }
        public double FontSize { get; set; }
        public int VisibleSegmentsCount { get; set; }
        public SegmentDisplayMode DisplayMode { get; set; }

        public SelectionIndicatorSettings SelectionIndicatorSettings
        {
            get => indicator;
            set
            {
                indicator = value;
                if (value != null)
                {
                    value.Parent = this;
                    value.PropertyChanged += (s, e) => Render();
                }
                Render();
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        void OnSelected(int index)
        {
            Render();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { Index = index, NewSegmentIndex = index });
        }

        void Render()
        {
            segments.Children.Clear();
            if (ItemsSource == null) return;
            int i = 0;
            foreach (var item in ItemsSource)
            {
                int index = i++;
                bool selected = index == SelectedIndex;
                var button = new Button
                {
                    Text = (item as SfSegmentItem)?.Text ?? item?.ToString(),
                    TextColor = selected ? SelectionTextColor : FontColor,
                    BackgroundColor = selected ? indicator?.Color ?? Color.Default : Color,
                    BorderColor = BorderColor
                };
                if (FontSize > 0) button.FontSize = FontSize;
                if (SegmentHeight > 0) button.HeightRequest = SegmentHeight;
                button.Clicked += (s, e) => SelectedIndex = index;
                segments.Children.Add(button);
            }
        }
    }

    public enum SfChipsType { Choice }

    /// <summary>A chip; in a group, clicking it selects it.</summary>
    public class SfChip : SfButton
    {
        internal object Item;
        internal SfChipGroup Group;

        public SfChip() { Clicked += (s, e) => Group?.Select(this); }
    }

    /// <summary>A wrap panel of chips: one SfChip per ItemsSource item (text from DisplayMemberPath) or the chips of Items.</summary>
    public class SfChipGroup : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfChipGroup), null,
            propertyChanged: (b, o, n) => ((SfChipGroup)b).OnItemsSource((IEnumerable)n));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfChipGroup), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfChipGroup)b).OnSelectedItem());
        public static readonly BindableProperty SelectedChipBackgroundColorProperty = BindableProperty.Create(nameof(SelectedChipBackgroundColor), typeof(Color), typeof(SfChipGroup), Color.Default,
            propertyChanged: (b, o, n) => ((SfChipGroup)b).Render());
        public static readonly BindableProperty SelectedChipTextColorProperty = BindableProperty.Create(nameof(SelectedChipTextColor), typeof(Color), typeof(SfChipGroup), Color.Default,
            propertyChanged: (b, o, n) => ((SfChipGroup)b).Render());

        readonly FlexLayout panel = new FlexLayout { Wrap = FlexWrap.Wrap };

        public SfChipGroup()
        {
            Content = panel;
            Items.CollectionChanged += (s, e) => Render();
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public Color SelectedChipBackgroundColor { get => (Color)GetValue(SelectedChipBackgroundColorProperty); set => SetValue(SelectedChipBackgroundColorProperty, value); }
        public Color SelectedChipTextColor { get => (Color)GetValue(SelectedChipTextColorProperty); set => SetValue(SelectedChipTextColorProperty, value); }
        public ObservableCollection<SfChip> Items { get; } = new ObservableCollection<SfChip>();
        public SfChipsType Type { get; set; }
        public Thickness ChipPadding { get; set; }
        public string DisplayMemberPath { get; set; }

        /// <summary>Selects the chip at this index of Items (its item when made from ItemsSource).</summary>
        public int SelectedIndex
        {
            get => Items.ToList().FindIndex(c => Equals(c.Item ?? c, SelectedItem));
            set => SelectedItem = value >= 0 && value < Items.Count ? Items[value].Item ?? Items[value] : null;
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        internal void Select(SfChip chip) => SelectedItem = chip.Item ?? chip;

        void OnItemsSource(IEnumerable items)
        {
            Items.Clear();
            if (items == null) return;
            foreach (var item in items)
            {
                var chip = new SfChip { Item = item, BindingContext = item };
                if (string.IsNullOrEmpty(DisplayMemberPath)) chip.Text = item?.ToString();
                else chip.SetBinding(Button.TextProperty, DisplayMemberPath);
                Items.Add(chip);
            }
        }

        void OnSelectedItem()
        {
            Render();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
        }

        void Render()
        {
            panel.Children.Clear();
            foreach (var chip in Items)
            {
                chip.Group = this;
                chip.Margin = ChipPadding;
                bool selected = Equals(chip.Item ?? chip, SelectedItem);
                if (selected)
                {
                    chip.BackgroundColor = SelectedChipBackgroundColor;
                    chip.TextColor = SelectedChipTextColor;
                }
                else
                {
                    chip.ClearValue(VisualElement.BackgroundColorProperty);
                    chip.ClearValue(Button.TextColorProperty);
                }
                panel.Children.Add(chip);
            }
        }
    }
}

namespace Syncfusion.XForms.Buttons
{
    /// <summary>Arguments of a switch's StateChanged (a handler in SettingsPage takes them).</summary>
    public class SwitchStateChangedEventArgs : EventArgs
    {
        public bool? NewValue { get; internal set; }
    }

    /// <summary>A switch whose state is IsOn; StateChanged follows each change of it (and of IsToggled, which a finger flips).</summary>
    public class SfSwitch : Switch
    {
        public static readonly BindableProperty IsOnProperty = BindableProperty.Create(nameof(IsOn), typeof(bool?), typeof(SfSwitch), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfSwitch)b).OnStateChanged((bool?)n));

        public SfSwitch()
        {
            Toggled += (s, e) => IsOn = e.Value;
        }

        public bool? IsOn { get => (bool?)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }

        public event EventHandler<SwitchStateChangedEventArgs> StateChanged;

        void OnStateChanged(bool? value)
        {
            // In this stub, a null IsOn shows as off because only true turns the switch on. The
            // real SfSwitch can show null as a third, indeterminate state.
            IsToggled = value == true;
            StateChanged?.Invoke(this, new SwitchStateChangedEventArgs { NewValue = value });
        }
    }
}
