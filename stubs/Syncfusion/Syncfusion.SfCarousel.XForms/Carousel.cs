// Stand-in for Syncfusion SfCarousel (Syncfusion.SfCarousel.XForms): shows the item at SelectedIndex through
// ItemTemplate; changing SelectedIndex (the host's swipe) raises ListView.ListViewLayout.IndexChanged.
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfCarousel.XForms
{
    public enum ViewMode { Default, Linear }

    public class CarouselLayout
    {
        public event EventHandler IndexChanged;
        internal void Raise(object sender) => IndexChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class CarouselListView
    {
        public CarouselLayout ListViewLayout { get; } = new CarouselLayout();
    }

    [ContentProperty("ItemsSource")]
    public class SfCarousel : ContentView
    {
        static BindableProperty P<T>(string name, T value = default, BindingMode mode = BindingMode.OneWay) =>
            BindableProperty.Create(name, typeof(T), typeof(SfCarousel), value, mode, propertyChanged: (b, o, n) => ((SfCarousel)b).Show());

        public static readonly BindableProperty ItemsSourceProperty = P<IEnumerable>(nameof(ItemsSource));
        public static readonly BindableProperty ItemTemplateProperty = P<DataTemplate>(nameof(ItemTemplate));
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfCarousel), 0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => { var c = (SfCarousel)b; c.Show(); c.ListView.ListViewLayout.Raise(c); });

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public double ItemWidth { get; set; }
        public double ItemHeight { get; set; }
        public double Offset { get; set; }
        public double SelectedItemOffset { get; set; }
        public ViewMode ViewMode { get; set; }
        public CarouselListView ListView { get; } = new CarouselListView();

        void Show()
        {
            // Only the item at SelectedIndex is shown, and ItemWidth, ItemHeight, Offset,
            // SelectedItemOffset and ViewMode are never read; Syncfusion's carousel also lays out
            // the items beside the selected one.
            var item = ItemsSource?.Cast<object>().ElementAtOrDefault(SelectedIndex);
            var template = ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, this) : ItemTemplate;
            var view = item == null ? null : template?.CreateContent() as View;
            if (view != null) view.BindingContext = item;
            Content = view;
        }
    }
}
