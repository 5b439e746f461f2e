// Stand-in for Syncfusion SfListView (Syncfusion.ListView.XForms, its .Control.Helpers, Syncfusion.DataSource and
// Syncfusion.GridCommon.ScrollAxis parts). The list builds one row per item of ItemsSource through ItemTemplate (a
// DataTemplate or a DataTemplateSelector): SfListView > ScrollView > VisualContainer (a StackLayout) > ListViewItem
// (a ContentView whose BindingContext is the item) > the template's view, then the footer row.
// Host hooks: TapItem(item) / TapItemAt(index) tap a row as a finger would (ItemTapped, then selection),
// TapFooter(), LongPressItemAt(index), SwipeItemAt(index, offset); DataSource.DisplayItems holds the shown items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public enum SelectionMode { None, Single, Multiple }
    public enum AutoFitMode { None, Height }
    public enum ItemsSourceChangeCachingStrategy { RecycleListViewItems, ReuseItems }
    public enum TouchGesture { Tap }
    public enum IndentMode { First }
    public enum ScrollToPosition { Center }

    public class ItemTappedEventArgs : EventArgs
    {
        public object ItemData { get; internal set; }
        public int ItemIndex { get; internal set; }
        public bool Handled { get; set; }
    }

    public class ItemLongPressEventArgs : ItemTappedEventArgs { }

    public class ItemSelectionChangedEventArgs : EventArgs
    {
        public IList<object> AddedItems { get; internal set; }
        public IList<object> RemovedItems { get; internal set; }
    }

    public class SwipingEventArgs : EventArgs
    {
        public object ItemData { get; internal set; }
        public int ItemIndex { get; internal set; }
        public double SwipeOffSet { get; internal set; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        public object ItemData { get; internal set; }
        public int ItemIndex { get; internal set; }
        public double SwipeOffset { get; set; }
    }

    /// <summary>Lays the rows out; ScrollToRowIndex scrolls the list that uses it.</summary>
    public abstract class LayoutBase
    {
        internal SfListView ListView;

        public void ScrollToRowIndex(int rowIndex, ScrollToPosition position, bool disableAnimation)
        {
            ListView?.ScrollToRow(rowIndex);
        }
    }

    public class LinearLayout : LayoutBase { }

    /// <summary>One row of the list: holds the view made from the template, bound to its item.</summary>
    public class ListViewItem : ContentView
    {
        public object ItemData { get; internal set; }
    }

    /// <summary>The panel of rows inside the list's scroll view.</summary>
    public class VisualContainer : StackLayout
    {
        public Syncfusion.GridCommon.ScrollAxis.ScrollAxisBase ScrollRows { get; }

        internal VisualContainer(Func<int> lastVisible, Func<double> offset)
        {
            Spacing = 0;
            ScrollRows = new Syncfusion.GridCommon.ScrollAxis.ScrollAxisBase(lastVisible, offset);
        }
    }

    public class SfListView : ContentView
    {
        static BindableProperty P<T>(string name, T value = default, BindingMode mode = BindingMode.OneWay, bool rebuild = true) =>
            BindableProperty.Create(name, typeof(T), typeof(SfListView), value, mode,
                propertyChanged: rebuild ? (b, o, n) => ((SfListView)b).Rebuild() : (BindableProperty.BindingPropertyChangedDelegate)null);

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfListView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfListView)b).OnSelectedItemChanged(o, n));
        public static readonly BindableProperty ItemTemplateProperty = P<DataTemplate>(nameof(ItemTemplate));
        public static readonly BindableProperty SelectedItemTemplateProperty = P<DataTemplate>(nameof(SelectedItemTemplate));
        public static readonly BindableProperty FooterTemplateProperty = P<DataTemplate>(nameof(FooterTemplate));
        /// <summary>
        /// No grouping is done in this stub, so GroupHeaderTemplate and GroupIndentMode are never
        /// used and DataSource has no GroupDescriptors, through which Syncfusion's list forms its
        /// groups.
        /// </summary>
        public static readonly BindableProperty GroupHeaderTemplateProperty = P<DataTemplate>(nameof(GroupHeaderTemplate), rebuild: false);
        public static readonly BindableProperty SelectionModeProperty = P(nameof(SelectionMode), SelectionMode.Single, rebuild: false);
        public static readonly BindableProperty SelectionBackgroundColorProperty = P(nameof(SelectionBackgroundColor), Color.Default);
        public static readonly BindableProperty ItemSizeProperty = P(nameof(ItemSize), 48d);
        public static readonly BindableProperty ItemSpacingProperty = P(nameof(ItemSpacing), new Thickness(0));
        public static readonly BindableProperty AutoFitModeProperty = P(nameof(AutoFitMode), AutoFitMode.None);
        public static readonly BindableProperty AllowSwipingProperty = P(nameof(AllowSwiping), false, rebuild: false);
        public static readonly BindableProperty LayoutManagerProperty = BindableProperty.Create(nameof(LayoutManager), typeof(LayoutBase), typeof(SfListView), null,
            propertyChanged: (b, o, n) => { if (n is LayoutBase l) l.ListView = (SfListView)b; });

        readonly ScrollView scroll = new ScrollView();
        readonly VisualContainer container;
        INotifyCollectionChanged observed;

        public SfListView()
        {
            container = new VisualContainer(LastVisibleIndex, () => scroll.ScrollY);
            scroll.Content = container;
            scroll.Scrolled += (s, e) => container.ScrollRows.RaiseChanged();
            Content = scroll;
            LayoutManager = new LinearLayout();
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public DataTemplate SelectedItemTemplate { get => (DataTemplate)GetValue(SelectedItemTemplateProperty); set => SetValue(SelectedItemTemplateProperty, value); }
        public DataTemplate FooterTemplate { get => (DataTemplate)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
        public DataTemplate GroupHeaderTemplate { get => (DataTemplate)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
        public IndentMode GroupIndentMode { get; set; }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        /// <summary>
        /// Only Tap is defined and this value is never read, while Syncfusion's list can also
        /// select on DoubleTap or Hold.
        /// </summary>
        public TouchGesture SelectionGesture { get; set; }
        public Color SelectionBackgroundColor { get => (Color)GetValue(SelectionBackgroundColorProperty); set => SetValue(SelectionBackgroundColorProperty, value); }
        public double ItemSize { get => (double)GetValue(ItemSizeProperty); set => SetValue(ItemSizeProperty, value); }
        public Thickness ItemSpacing { get => (Thickness)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
        public AutoFitMode AutoFitMode { get => (AutoFitMode)GetValue(AutoFitModeProperty); set => SetValue(AutoFitModeProperty, value); }
        public ItemsSourceChangeCachingStrategy ItemsSourceChangeCachingStrategy { get; set; }
        public bool AllowSwiping { get => (bool)GetValue(AllowSwipingProperty); set => SetValue(AllowSwipingProperty, value); }
        public LayoutBase LayoutManager { get => (LayoutBase)GetValue(LayoutManagerProperty); set => SetValue(LayoutManagerProperty, value); }
        public global::Syncfusion.DataSource.DataSource DataSource { get; } = new global::Syncfusion.DataSource.DataSource();

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ItemLongPressEventArgs> ItemLongPressed;
        public event EventHandler<ItemSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<SwipingEventArgs> Swiping;
        public event EventHandler<SwipeEndedEventArgs> SwipeEnded;

        internal ScrollView ScrollView => scroll;
        internal VisualContainer Container => container;

        /// <summary>Taps the row of this item, as a finger would: ItemTapped, then the selection.</summary>
        public void TapItem(object item)
        {
            var args = new ItemTappedEventArgs { ItemData = item, ItemIndex = DataSource.DisplayItems.IndexOf(item) };
            ItemTapped?.Invoke(this, args);
            if (SelectionMode == SelectionMode.None || item == null) return;
            if (SelectionMode == SelectionMode.Multiple)
            {
                bool added = !SelectedItems.Contains(item);
                if (added) SelectedItems.Add(item); else SelectedItems.Remove(item);
                SetValue(SelectedItemProperty, added ? item : SelectedItems.LastOrDefault());
                Rebuild();
                SelectionChanged?.Invoke(this, new ItemSelectionChangedEventArgs
                {
                    AddedItems = added ? new List<object> { item } : new List<object>(),
                    RemovedItems = added ? new List<object>() : new List<object> { item }
                });
            }
            else SelectedItem = item;
        }

        /// <summary>Taps the row at this index of DataSource.DisplayItems.</summary>
        public void TapItemAt(int index) => TapItem(DataSource.DisplayItems[index]);

        /// <summary>Taps the footer row: ItemTapped with no item.</summary>
        public void TapFooter() => ItemTapped?.Invoke(this, new ItemTappedEventArgs { ItemIndex = -1 });

        public void LongPressItemAt(int index) =>
            ItemLongPressed?.Invoke(this, new ItemLongPressEventArgs { ItemData = DataSource.DisplayItems[index], ItemIndex = index });

        /// <summary>Swipes the row at this index by the offset (positive: from the left).</summary>
        public void SwipeItemAt(int index, double offset)
        {
            if (!AllowSwiping) return;
            var item = DataSource.DisplayItems[index];
            // Swiping is raised once with the final offset and there is no SwipeStarted event,
            // while Syncfusion's list raises SwipeStarted, then Swiping repeatedly as the finger
            // moves, then SwipeEnded.
            Swiping?.Invoke(this, new SwipingEventArgs { ItemData = item, ItemIndex = index, SwipeOffSet = offset });
            SwipeEnded?.Invoke(this, new SwipeEndedEventArgs { ItemData = item, ItemIndex = index, SwipeOffset = offset });
        }

        /// <summary>
        /// This does nothing in the stub, while Syncfusion's ResetSwipe returns a swiped row to its
        /// resting position.
        /// </summary>
        public void ResetSwipe(bool animate) { }

        /// <summary>
        /// The position is set at once and disableAnimation is ignored, while Syncfusion's ScrollTo
        /// animates unless disableAnimation is true.
        /// </summary>
        public void ScrollTo(double offset, bool disableAnimation) =>
            ((IScrollViewController)scroll).SetScrolledPosition(0, Math.Max(0, offset));

        internal void ScrollToRow(int index)
        {
            var rows = container.Children.OfType<ListViewItem>().ToList();
            if (index < 0 || index >= rows.Count) return;
            var row = rows[index];
            double y = row.Y + row.Height / 2 - (scroll.Height > 0 ? scroll.Height / 2 : 0);
            ScrollTo(y, true);
        }

        int LastVisibleIndex()
        {
            var rows = container.Children.OfType<ListViewItem>().Where(r => r.ItemData != null).ToList();
            if (scroll.Height <= 0) return rows.Count - 1;
            int last = -1;
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Y < scroll.ScrollY + scroll.Height) last = i;
            return last;
        }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (observed != null) observed.CollectionChanged -= OnCollectionChanged;
            observed = newValue as INotifyCollectionChanged;
            if (observed != null) observed.CollectionChanged += OnCollectionChanged;
            Rebuild();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        void OnSelectedItemChanged(object oldValue, object newValue)
        {
            if (SelectionMode != SelectionMode.Multiple)
            {
                SelectedItems.Clear();
                if (newValue != null) SelectedItems.Add(newValue);
            }
            Rebuild();
            SelectionChanged?.Invoke(this, new ItemSelectionChangedEventArgs
            {
                AddedItems = newValue == null ? new List<object>() : new List<object> { newValue },
                RemovedItems = oldValue == null ? new List<object>() : new List<object> { oldValue }
            });
        }

        void Rebuild()
        {
            if (container == null) return;
            DataSource.DisplayItems.Clear();
            if (ItemsSource != null) DataSource.DisplayItems.AddRange(ItemsSource.Cast<object>());
            container.Children.Clear();
            // A new row is built for every item on each rebuild, with no virtualization or reuse,
            // so ItemsSourceChangeCachingStrategy has no effect, while Syncfusion's list creates
            // views only for the rows in view and reuses them.
            foreach (var item in DataSource.DisplayItems)
            {
                bool selected = SelectedItems.Contains(item);
                var template = selected && SelectedItemTemplate != null ? SelectedItemTemplate : ItemTemplate;
                var row = NewRow(template, item);
                row.BindingContext = item;
                if (selected && SelectionBackgroundColor != Color.Default) row.BackgroundColor = SelectionBackgroundColor;
                container.Children.Add(row);
            }
            if (FooterTemplate != null) container.Children.Add(NewRow(FooterTemplate, null));
            container.ScrollRows.RaiseChanged();
        }

        ListViewItem NewRow(DataTemplate template, object item)
        {
            if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, this);
            var content = template?.CreateContent();
            var view = content is ViewCell cell ? cell.View : content as View ?? new Label { Text = item?.ToString() };
            var row = new ListViewItem { ItemData = item, Content = view, Padding = ItemSpacing };
            if (AutoFitMode == AutoFitMode.None && ItemSize > 0) row.HeightRequest = ItemSize;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => { if (item == null) TapFooter(); else TapItem(item); };
            row.GestureRecognizers.Add(tap);
            return row;
        }
    }
}

namespace Syncfusion.ListView.XForms.Control.Helpers
{
    public static class SfListViewHelper
    {
        public static VisualContainer GetVisualContainer(SfListView listView) => listView.Container;

        public static ScrollView GetScrollView(this SfListView listView) => listView.ScrollView;
    }
}

namespace Syncfusion.DataSource
{
    /// <summary>The items the list shows, in order.</summary>
    public class DataSource
    {
        public List<object> DisplayItems { get; } = new List<object>();
    }
}

namespace Syncfusion.GridCommon.ScrollAxis
{
    public class ScrollChangedEventArgs : EventArgs { }

    /// <summary>The scroll bar of a list: Value is the scrolled offset.</summary>
    public class ScrollBarState
    {
        readonly Func<double> value;
        internal ScrollBarState(Func<double> value) { this.value = value; }
        public double Value => value();
    }

    /// <summary>The rows axis of a list: raises Changed when it scrolls or its rows change.</summary>
    public class ScrollAxisBase
    {
        readonly Func<int> lastVisible;
        internal ScrollAxisBase(Func<int> lastVisible, Func<double> offset)
        {
            this.lastVisible = lastVisible;
            ScrollBar = new ScrollBarState(offset);
        }

        public event EventHandler<ScrollChangedEventArgs> Changed;
        public int LastBodyVisibleLineIndex => lastVisible();
        public ScrollBarState ScrollBar { get; }

        internal void RaiseChanged() => Changed?.Invoke(this, new ScrollChangedEventArgs());
    }

    /// <summary>Visible line indexes of an axis; CustomStyle imports it with `using static`.</summary>
    public class VisibleLinesCollection : List<int> { }
}

namespace Syncfusion.SfListView.XForms
{
    /// <summary>Placeholder: the code imports this namespace but uses nothing from it.</summary>
    public static class NamespacePlaceholder { }
}
