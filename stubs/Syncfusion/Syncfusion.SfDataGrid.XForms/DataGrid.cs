// Stand-in for Syncfusion SfDataGrid (Syncfusion.SfDataGrid.XForms): shows a header row (HeaderText of each
// column) and one row of cell Labels per item of ItemsSource (value of each column's MappingName), then the
// LoadMoreView, a Button that runs LoadMoreCommand (host: tap "Load more items").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum GridLinesVisibility { None, Horizontal, Vertical, Both }
    public enum NavigationMode { Row, Cell }
    public enum SelectionMode { None, Single, Multiple }
    public enum ColumnSizer { None, Star }
    public enum LoadMoreViewPosition { Top, Bottom }

    public class DataGridStyle
    {
        public virtual GridLinesVisibility GetGridLinesVisibility() => GridLinesVisibility.Both;
        public virtual Color GetBorderColor() => Color.Gray;
        public virtual Color GetHeaderBorderColor() => Color.Gray;
        public virtual Color GetHeaderBackgroundColor() => Color.Default;
        public virtual Color GetHeaderForegroundColor() => Color.Default;
        public virtual Color GetRecordBackgroundColor() => Color.Default;
        public virtual Color GetRecordForegroundColor() => Color.Default;
        public virtual Color GetSelectionBackgroundColor() => Color.Default;
        public virtual Color GetSelectionForegroundColor() => Color.Default;
    }

    public abstract class GridColumn : BindableObject
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        public double HeaderCellTextSize { get; set; }
        public Xamarin.Forms.TextAlignment TextAlignment { get; set; }
        public bool AllowEditing { get; set; }

        internal virtual string Format(object value) => Convert.ToString(value, CultureInfo.CurrentCulture);
    }

    public class GridTextColumn : GridColumn { }

    public class GridDateTimeColumn : GridColumn { }

    /// <summary>
    /// This column shows its value as plain Label text, such as True or False, while Syncfusion's
    /// switch column shows a Switch.
    /// </summary>
    public class GridSwitchColumn : GridColumn { }

    public class GridNumericColumn : GridColumn
    {
        public int NumberDecimalDigits { get; set; } = 2;

        internal override string Format(object value) =>
            value is IConvertible c && value is not string ? c.ToDouble(CultureInfo.CurrentCulture).ToString("N" + NumberDecimalDigits, CultureInfo.CurrentCulture) : base.Format(value);
    }

    public class SfDataGrid : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid), null,
            propertyChanged: (b, o, n) => ((SfDataGrid)b).OnItemsSource(n));
        public static readonly BindableProperty LoadMoreCommandProperty = BindableProperty.Create(nameof(LoadMoreCommand), typeof(ICommand), typeof(SfDataGrid), null,
            propertyChanged: (b, o, n) => ((SfDataGrid)b).Render());
        /// <summary>
        /// The value is stored but has no effect here, while Syncfusion's grid shows a busy
        /// indicator while it is set.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(SfDataGrid), false);

        readonly StackLayout rows = new StackLayout { Spacing = 0 };
        readonly ScrollView scroll = new ScrollView();
        INotifyCollectionChanged observed;

        public SfDataGrid()
        {
            var more = new Button();
            more.SetBinding(Button.TextProperty, new Binding(nameof(LoadMoreText), source: this));
            more.Clicked += (s, e) => { if (LoadMoreCommand?.CanExecute(null) == true) LoadMoreCommand.Execute(null); };
            LoadMoreView = more;
            scroll.Content = rows;
            Content = scroll;
            Columns.CollectionChanged += (s, e) => Render();
        }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();
        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public ICommand LoadMoreCommand { get => (ICommand)GetValue(LoadMoreCommandProperty); set => SetValue(LoadMoreCommandProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public View LoadMoreView { get; set; }
        public string LoadMoreText { get; set; } = "Load more items";
        public LoadMoreViewPosition LoadMorePosition { get; set; } = LoadMoreViewPosition.Bottom;
        public bool AllowLoadMore { get; set; }
        public bool AutoGenerateColumns { get; set; } = true;
        public bool AllowEditing { get; set; }
        public bool AllowSorting { get; set; }
        public NavigationMode NavigationMode { get; set; }
        public SelectionMode SelectionMode { get; set; }
        public ColumnSizer ColumnSizer { get; set; }
        public double HeaderRowHeight { get; set; }
        public double RowHeight { get; set; }
        /// <summary>
        /// GridStyle and the sorting, editing, navigation, selection and sizing settings above are
        /// never read by this stub, unlike Syncfusion's grid, which applies them.
        /// </summary>
        public DataGridStyle GridStyle { get; set; }

        /// <summary>Scrolls so the record at rowIndex is in view.</summary>
        public void ScrollToRowIndex(int rowIndex, bool canAnimate, Xamarin.Forms.ScrollToPosition position)
        {
            var row = rows.Children.ElementAtOrDefault(rowIndex + 1);
            if (row != null) ((IScrollViewController)scroll).SetScrolledPosition(0, row.Y);
        }

        void OnItemsSource(object items)
        {
            if (observed != null) observed.CollectionChanged -= OnCollectionChanged;
            observed = items as INotifyCollectionChanged;
            if (observed != null) observed.CollectionChanged += OnCollectionChanged;
            Render();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Render();

        void Render()
        {
            if (LoadMoreView == null) return;
            rows.Children.Clear();
            // The columns come only from Columns, and AutoGenerateColumns is ignored, while
            // Syncfusion's grid generates a column for each item property when it is true.
            rows.Children.Add(Row(Columns.Select(c => c.HeaderText ?? c.MappingName), HeaderRowHeight, FontAttributes.Bold));
            foreach (var item in (ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                rows.Children.Add(Row(Columns.Select(c => c.Format(Cell(item, c.MappingName))), RowHeight, FontAttributes.None));
            // The view is shown whenever loading more is allowed, not just when the grid is
            // scrolled to its end as in Syncfusion's grid.
            LoadMoreView.IsVisible = AllowLoadMore && LoadMoreCommand?.CanExecute(null) == true;
            if (LoadMorePosition == LoadMoreViewPosition.Top) rows.Children.Insert(0, LoadMoreView); else rows.Children.Add(LoadMoreView);
        }

        static View Row(IEnumerable<string> cells, double height, FontAttributes attributes)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            if (height > 0) row.HeightRequest = height;
            foreach (var text in cells) row.Children.Add(new Label { Text = text, FontAttributes = attributes, HorizontalOptions = LayoutOptions.FillAndExpand });
            return row;
        }

        /// <summary>The value named by a column's MappingName: a dictionary entry, a property, or a dynamic member.</summary>
        static object Cell(object item, string name)
        {
            switch (item)
            {
                case null: return null;
                case IDictionary<string, object> d: return d.TryGetValue(name, out var v) ? v : null;
                case IDictionary d: return d.Contains(name) ? d[name] : null;
            }
            var property = item.GetType().GetProperty(name);
            if (property != null) return property.GetValue(item);
            return item is DynamicObject dynamic && dynamic.TryGetMember(new MemberBinder(name), out var result) ? result : null;
        }

        class MemberBinder : GetMemberBinder
        {
            public MemberBinder(string name) : base(name, false) { }
            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion) => errorSuggestion;
        }
    }
}
