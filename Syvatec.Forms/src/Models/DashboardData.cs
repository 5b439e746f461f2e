/*
 * Holds the state of one dashboard tile, read from JSON through Newtonsoft attributes and bound to
 * the view through INotifyPropertyChanged. Write-only "Raw" setters turn JSON strings into typed
 * values such as colours, icons, chart type, size and navigation. After deserialising, the caller
 * runs Init, which copies Data (filtered if Filter is set) into ItemsSource, sets IsEmpty and then
 * calls UpdateSeries to rebuild the Syncfusion axes and series. UpdateSeries reads Size,
 * AxisTypeRaw, IntervalTypeRaw, ChartType, Series and ItemsSource only once, so Init has to run
 * again after any of these change. Setters raise change events by hand for the computed properties
 * that read their fields.
 */
using Newtonsoft.Json;
using P42.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Syncfusion.SfChart.XForms;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Resources;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Forms9Patch;

namespace Syvatec.Forms.Models
{

    public class DashboardData : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Starts as true, so HasPrefix and HasSuffix stay false until loading is cleared; the
        /// setter raises both because both read this field.
        /// </summary>
        bool loading = true;
        [JsonIgnore] public bool Loading { get => loading; set { SetProperty(ref loading, value); OnPropertyChanged(nameof(HasPrefix)); OnPropertyChanged(nameof(HasSuffix)); } }

        bool showValue;
        [JsonIgnore] public bool ShowValue { get => showValue; set => SetProperty(ref showValue, value); }

        bool showCompareValue;
        [JsonIgnore] public bool ShowCompareValue { get => showCompareValue; set => SetProperty(ref showCompareValue, value); }

        bool showCompareChart;
        [JsonIgnore] public bool ShowCompareChart { get => showCompareChart; set => SetProperty(ref showCompareChart, value); }

        bool showTarget;
        /// <summary>
        /// ChartHeight and ShowTargetAndTarget both read ShowTarget, so their change events are
        /// raised here as well.
        /// </summary>
        [JsonIgnore] public bool ShowTarget { get => showTarget; set { SetProperty(ref showTarget, value); OnPropertyChanged(nameof(ChartHeight)); OnPropertyChanged(nameof(ShowTargetAndTarget)); } }

        bool showTargetIcon;
        [JsonIgnore] public bool ShowTargetIcon { get => showTargetIcon; set => SetProperty(ref showTargetIcon, value); }

        bool showChart;
        [JsonIgnore] public bool ShowChart { get => showChart; set => SetProperty(ref showChart, value); }

        bool showRating;
        [JsonIgnore] public bool ShowRating { get => showRating; set => SetProperty(ref showRating, value); }

        string title;
        [JsonProperty("title")] public string Title { get => title; set => SetProperty(ref title, value); }

        string subtitle;
        [JsonProperty("subtitle")] public string Subtitle { get => subtitle; set => SetProperty(ref subtitle, value); }

        string _valueFunc;
        [JsonIgnore] public string ValueFunc { get => _valueFunc; set => SetProperty(ref _valueFunc, value); }

        string _valueUOM;
        [JsonIgnore] public string ValueUOMRaw { get => _valueUOM; set => SetProperty(ref _valueUOM, value); }
        /// <summary>
        /// Parses the stored name case-sensitively with the default TryParse overload; null, empty
        /// or unknown text gives None. The setter stores the enum name, so reading it back returns
        /// the same member.
        /// </summary>
        [JsonIgnore] public KPITimeUOMEnum ValueUOM
        {
            get
            {
                if (Enum.TryParse<KPITimeUOMEnum>(ValueUOMRaw, out KPITimeUOMEnum result))
                    return result;
                return KPITimeUOMEnum.None;
            }
            set => ValueUOMRaw = value.ToString();
        }

        string _valueFormat;
        [JsonIgnore] public string ValueFormat { get => _valueFormat; set => SetProperty(ref _valueFormat, value); }

        string _valueSerie;
        [JsonIgnore] public string ValueSerie { get => _valueSerie; set => SetProperty(ref _valueSerie, value); }

        string _valueCompareTo;
        [JsonIgnore] public string ValueCompareTo { get => _valueCompareTo; set => SetProperty(ref _valueCompareTo, value); }

        string _value;
        [JsonProperty("value")] public string Value { get => _value; set => SetProperty(ref _value, value); }

        string _um;
        /// <summary>
        /// Also sets Suffix to the upper-case unit, for example "kg" becomes "KG"; a null unit
        /// clears Suffix. If Suffix is assigned after UM, that value replaces the derived one.
        /// </summary>
        [JsonProperty("um")] public string UM { get => _um; set { SetProperty(ref _um, value); Suffix = _um?.ToUpper(); } }

        string prefix;
        [JsonProperty("prefix")] public string Prefix { get => prefix; set { SetProperty(ref prefix, value); OnPropertyChanged(nameof(HasPrefix)); } }
        /// <summary>
        /// Reads the backing fields directly, so an empty prefix or a tile that is still loading
        /// shows no prefix.
        /// </summary>
        [JsonIgnore] public bool HasPrefix => !string.IsNullOrEmpty(prefix) && !loading;

        string suffix;
        [JsonProperty("suffix")] public string Suffix { get => suffix; set { SetProperty(ref suffix, value); OnPropertyChanged(nameof(HasSuffix)); } }
        [JsonIgnore] public bool HasSuffix => !string.IsNullOrEmpty(suffix) && !loading;

        string target;
        /// <summary>
        /// Raises ChartHeight and ShowTargetAndTarget because both depend on whether Target is
        /// empty.
        /// </summary>
        [JsonProperty("target")] public string Target { get => target; set { SetProperty(ref target, value); OnPropertyChanged(nameof(ChartHeight)); OnPropertyChanged(nameof(ShowTargetAndTarget)); } }

        string _targetText;
        [JsonIgnore] public string TargetText { get => _targetText; set => SetProperty(ref _targetText, value); }

        string _targetFunc;
        [JsonIgnore] public string TargetFunc { get => _targetFunc; set => SetProperty(ref _targetFunc, value); }

        /// <summary>
        /// Write-only, for JSON input only; the hex text is parsed with Color.FromHex and stored
        /// through TargetColor.
        /// </summary>
        [JsonProperty("targetcolor")]
        public string TargetColorRaw { set => TargetColor = Color.FromHex(value); }
        /// <summary>
        /// Field initialisers read the application resources, so a DashboardData can only be built
        /// once those resources are loaded.
        /// </summary>
        Color targetColor = (Color)Syvatec.App.Resources["OnSurface_Inactive"];
        public Color TargetColor { get => targetColor; set => SetProperty(ref targetColor, value); }

        [JsonProperty("targeticon")]
        public string TargetIconRaw
        {
            // The match is case-sensitive: only "up", "down" and "flat" give a glyph, and any
            // other value, including null, clears the icon.
            set => TargetIcon = value switch { "up" => Alias.trending_up, "down" => Alias.trending_down, "flat" => Alias.trending_flat, _ => null };
        }

        string targetIcon;
        public string TargetIcon { get => targetIcon; set => SetProperty(ref targetIcon, value); }

        [JsonProperty("targeticoncolor")]
        public string TargetIconColorRaw { set => TargetIconColor = Color.FromHex(value); }
        Color targetIconColor = (Color)Syvatec.App.Resources["OnSurface_Inactive"];
        public Color TargetIconColor { get => targetIconColor; set => SetProperty(ref targetIconColor, value); }

        [JsonProperty("charttype")]
        public string ChartTypeRaw
        {
            // The value is lower-cased first, so "Line" and "LINE" are both accepted; null or
            // unknown text gives None, and UpdateSeries then adds no series.
            set => ChartType = (value?.ToLower()) switch { "column" => DashboardChartTypeEnum.Column, "line" => DashboardChartTypeEnum.Line, _ => DashboardChartTypeEnum.None };
        }
        DashboardChartTypeEnum chartType;
        public DashboardChartTypeEnum ChartType { get => chartType; set => SetProperty(ref chartType, value); }

        /// <summary>
        /// UpdateSeries compares this value case-sensitively, unlike AxisTypeRaw, which it
        /// lower-cases.
        /// </summary>
        [JsonProperty("intervaltype")]
        public string IntervalTypeRaw { get; set; }

        [JsonProperty("axistype")]
        public string AxisTypeRaw { get; set; }

        /// <summary>
        /// Names the jsonChartData member that each series binds as X: "label" for category axes
        /// and "datetime" for the two date-based axes.
        /// </summary>
        string XBindingPath { get; set; } = "label";

        /// <summary>
        /// Until UpdateSeries runs, the tile has a hidden category axis.
        /// </summary>
        ChartAxis axisType = new CategoryAxis() { IsVisible = false };
        public ChartAxis AxisType { get => axisType; set => SetProperty(ref axisType, value); }

        ChartAxis valueAxis;
        public ChartAxis ValueAxis { get => valueAxis; set => SetProperty(ref valueAxis, value); }

        ChartSeriesCollection seriesCollection = new ChartSeriesCollection();
        public ChartSeriesCollection SeriesCollection { get => seriesCollection; set => SetProperty(ref seriesCollection, value); }

        /// <summary>
        /// Rebuilds the Y axis, the X axis and the series collection from the current settings.
        /// Init is the only caller, and the result depends on ItemsSource already being filled.
        /// </summary>
        private void UpdateSeries()
        {
            // If AxisTypeRaw is null or not recognised, no case below assigns AxisType, so it
            // stays null instead of going back to the default hidden category axis.
            AxisType = null;
            ValueAxis = null;
            // Only Large tiles show the value axis and its major grid lines; Small tiles get an
            // invisible axis that still scales the series.
            NumericalAxis numericalAxis = new NumericalAxis()
            {
                ShowMajorGridLines = Size is DashboardSizeEnum.Large,
                ShowMinorGridLines = false,
                OpposedPosition = true,
                MaximumLabels = 2,
                AxisLineOffset = 0,
                IsVisible = Size is DashboardSizeEnum.Large,
            };
            if (numericalAxis.IsVisible)
            {
                // For placeholder data (IsEmpty) the grid lines, ticks and labels are drawn
                // transparent, so the layout stays the same while nothing is visible.
                numericalAxis.MajorGridLineStyle.StrokeColor = IsEmpty ? Color.Transparent : (Color)Syvatec.App.Resources["OnSurface_Inactive"];
                numericalAxis.MajorGridLineStyle.StrokeWidth = 1;
                numericalAxis.MajorTickStyle.StrokeColor = IsEmpty ? Color.Transparent : (Color)Syvatec.App.Resources["OnSurface_Inactive"];
                numericalAxis.MajorTickStyle.TickSize = 6;
                numericalAxis.MajorTickStyle.StrokeWidth = 1;
                numericalAxis.AxisLineStyle.StrokeColor = Color.Transparent;
                numericalAxis.AxisLineStyle.StrokeWidth = 1;
                numericalAxis.LabelStyle.TextColor = IsEmpty ? Color.Transparent : (Color)Syvatec.App.Resources["OnSurface_Inactive"];
                numericalAxis.LabelStyle.FontSize = 12;
                numericalAxis.LabelCreated += (s, e) =>
                {
                    if (e.LabelContent == "0")
                        e.LabelContent = "0     "; // space is to make label in axis move right because of rotation
                };
            }
            ValueAxis = numericalAxis;

            // Three axis kinds are recognised after lower-casing: "category", "datetime" and
            // "datetimecategory".
            switch (AxisTypeRaw?.ToLower())
            {
                case "category":
                    XBindingPath = "label";
                    AxisType = new CategoryAxis()
                    {
                        IsVisible = Size is DashboardSizeEnum.Large,
                        ShowMajorGridLines = false,
                        LabelStyle = new ChartAxisLabelStyle()
                        {
                            FontSize = 12,
                            TextColor = (Color)Syvatec.App.Resources["OnSurface_Inactive"]
                        },
                        MaximumLabels = 2,
                    };

                    break;
                case "datetime":
                    XBindingPath = "datetime";
                    // "daysofweek" uses Days intervals like "days". Hours use an interval of 6, so
                    // labels fall every six hours; every other interval type uses 1.
                    AxisType = new DateTimeAxis()
                    {
                        IsVisible = Size is DashboardSizeEnum.Large,
                        ShowMajorGridLines = false,
                        LabelStyle = new ChartAxisLabelStyle()
                        {
                            FontSize = 12,
                            TextColor = (Color)Syvatec.App.Resources["OnSurface_Inactive"]
                        },
                        IntervalType = IntervalTypeRaw switch { "hours" => DateTimeIntervalType.Hours, "days" => DateTimeIntervalType.Days, "daysofweek" => DateTimeIntervalType.Days, "months" => DateTimeIntervalType.Months, "years" => DateTimeIntervalType.Years, _ => DateTimeIntervalType.Auto },
                        Interval = IntervalTypeRaw == "hours" ? 6 : 1,
                        MaximumLabels = 1,
                    };
                    // Only "hours" and "daysofweek" get extra range and label handling; other
                    // interval types keep the axis as configured above.
                    switch (IntervalTypeRaw)
                    {
                        case "hours":
                            (AxisType as DateTimeAxis).MaximumLabels = 2;
                            // The first item's date at midnight, call it D. The range runs from
                            // 23:00 the day before D to midnight after D, which is one day plus an
                            // hour of margin. If ItemsSource is empty, the range is left to the
                            // chart.
                            DateTime? firstDate = ItemsSource?.FirstOrDefault()?.datetime.Date;
                            if (firstDate.HasValue)
                            {
                                (AxisType as DateTimeAxis).Minimum = firstDate.Value.AddHours(-1);
                                (AxisType as DateTimeAxis).Maximum = firstDate.Value.AddDays(1);
                            }
                            // Labels are formatted with the full date and time so that the
                            // LabelCreated handler can parse them back with the same pattern and
                            // the invariant culture.
                            AxisType.LabelStyle.LabelFormat = Syvatec.ShortDatePattern + " HH:mm:ss";
                            AxisType.LabelCreated += (s, e) =>
                            {
                                DateTime dateTime = DateTime.ParseExact(e.LabelContent, Syvatec.ShortDatePattern + " HH:mm:ss", CultureInfo.InvariantCulture);
                                // Each label is replaced by its hour alone. Midnight reads "0"
                                // when it equals the first date and "24" otherwise, so the closing
                                // midnight of the day shows as 24; the 23:00 minimum shows as 23.
                                if (dateTime.Hour == 0 && !dateTime.Equals(firstDate))
                                    e.LabelContent = "24";
                                else
                                    e.LabelContent = dateTime.Hour.ToString();
                            };
                            break;
                        case "daysofweek":
                            // Both values are captured by the range handler below. They stay unset
                            // when there is no first item, and the handler then leaves the range
                            // alone.
                            DateTime? weekStart = null;
                            DateTime weekEnd = default;
                            (AxisType as DateTimeAxis).MaximumLabels = 4;
                            firstDate = ItemsSource?.FirstOrDefault()?.datetime.Date;
                            if (firstDate.HasValue)
                                weekStart = firstDate.Value.WeekStart(out weekEnd);
                            AxisType.LabelStyle.LabelFormat = Syvatec.ShortDatePattern;
                            AxisType.LabelCreated += (s, e) =>
                            {
                                DateTime dt = DateTime.ParseExact(e.LabelContent, Syvatec.ShortDatePattern, CultureInfo.InvariantCulture);
                                // Each date label becomes the first three characters of the
                                // localised day name taken from day_of_week.
                                e.LabelContent = day_of_week[dt.DayOfWeek].Substring(0, 3);
                            };
                            AxisType.ActualRangeChanged += (s, e) =>
                            {
                                if (weekStart is not null)
                                {
                                    // Axis values are OLE automation dates, counted in days.
                                    // Widening by half a day on each side fixes the visible span
                                    // to the whole week and keeps the first and last day's points
                                    // from being clipped; a Monday-to-Sunday week covers 6 + 1 = 7
                                    // units.
                                    e.VisibleMinimum = e.ActualMinimum = weekStart.Value.ToOADate() - 0.5;
                                    e.VisibleMaximum = e.ActualMaximum = weekEnd.ToOADate() + 0.5;
                                }
                            };
                            break;
                    }
                    break;
                // Date values placed as evenly spaced categories; this kind gets no extra hour or
                // weekday handling.
                case "datetimecategory":
                    XBindingPath = "datetime";
                    AxisType = new DateTimeCategoryAxis()
                    {
                        IsVisible = Size is DashboardSizeEnum.Large,
                        ShowMajorGridLines = false,
                        LabelStyle = new ChartAxisLabelStyle()
                        {
                            FontSize = 12,
                            TextColor = (Color)Syvatec.App.Resources["OnSurface_Inactive"]
                        },
                        IntervalType = IntervalTypeRaw switch { "hours" => DateTimeIntervalType.Hours, "days" => DateTimeIntervalType.Days, "daysofweek" => DateTimeIntervalType.Days, "months" => DateTimeIntervalType.Months, "years" => DateTimeIntervalType.Years, _ => DateTimeIntervalType.Auto },
                        Interval = IntervalTypeRaw == "hours" ? 6 : 1,
                        MaximumLabels = 2,
                    };

                    break;
            }

            // The same collection instance is cleared and refilled rather than replaced, so
            // SeriesCollection raises no change event here.
            seriesCollection.Clear();
            // With ChartType None neither case runs, so no series are added and IsLineChart keeps
            // its previous value.
            switch (ChartType)
            {
                case DashboardChartTypeEnum.Line:
                    {
                        IsLineChart = true;
                        // The number of series is taken from the first item's values list. A null
                        // ItemsSource, an empty list or null values make the lifted comparison
                        // with null false, so the loop adds nothing.
                        for (int i = 0; i < ItemsSource?.FirstOrDefault()?.values?.Count; i++)
                        {
                            // Colours follow the index: 0 to 3 use the four theme colours and 4 or
                            // more use OnSurface. A series gets a label and a legend entry only
                            // when Series has a name at that index; with Series ["A"] and three
                            // value lists, only the first appears on the legend.
                            seriesCollection.Add(new LineSeries() { EnableAnimation = true, AnimationDuration = 0.5, ItemsSource = ItemsSource, XBindingPath = XBindingPath, YBindingPath = $"values[{i}]", Color = i switch { 0 => (Color)Syvatec.App.Resources["Primary"], 1 => (Color)Syvatec.App.Resources["Secondary"], 2 => (Color)Syvatec.App.Resources["PrimaryVariant"], 3 => (Color)Syvatec.App.Resources["SecondaryVariant"], _ => (Color)Syvatec.App.Resources["OnSurface"] }, Label = (Series?.Count ?? 0) > i ? Series[i] : null, IsVisibleOnLegend = (Series?.Count ?? 0) > i });
                        }
                        // Compare series reuse the palette of the main series at the same index,
                        // are drawn with a dash pattern of 2 on and 3 off, and never appear on the
                        // legend.
                        for (int i = 0; i < ItemsSource?.FirstOrDefault()?.comparevalues?.Count; i++)
                            seriesCollection.Add(new LineSeries() { EnableAnimation = true, AnimationDuration = 0.5, ItemsSource = ItemsSource, XBindingPath = XBindingPath, YBindingPath = $"comparevalues[{i}]", Color = i switch { 0 => (Color)Syvatec.App.Resources["Primary"], 1 => (Color)Syvatec.App.Resources["Secondary"], 2 => (Color)Syvatec.App.Resources["PrimaryVariant"], 3 => (Color)Syvatec.App.Resources["SecondaryVariant"], _ => (Color)Syvatec.App.Resources["OnSurface"] }, IsVisibleOnLegend = false, StrokeDashArray = new double[] { 2, 3 } });
                        break;
                    }
                case DashboardChartTypeEnum.Column:
                    {
                        IsLineChart = false;
                        // Mirrors the line case. Only the main columns allow data-point selection,
                        // and both sets of columns round their corners with a radius of 2.
                        for (int i = 0; i < ItemsSource?.FirstOrDefault()?.values?.Count; i++)
                        {
                            seriesCollection.Add(new ColumnSeries() { EnableAnimation = true, EnableDataPointSelection = true, AnimationDuration = 0.5, ItemsSource = ItemsSource, XBindingPath = XBindingPath, YBindingPath = $"values[{i}]", Color = i switch { 0 => (Color)Syvatec.App.Resources["Primary"], 1 => (Color)Syvatec.App.Resources["Secondary"], 2 => (Color)Syvatec.App.Resources["PrimaryVariant"], 3 => (Color)Syvatec.App.Resources["SecondaryVariant"], _ => (Color)Syvatec.App.Resources["OnSurface"] }, Label = (Series?.Count ?? 0) > i ? Series[i] : null, IsVisibleOnLegend = (Series?.Count ?? 0) > i, CornerRadius = new ChartCornerRadius(2, 0) });
                        }
                        // Compare columns are drawn at half opacity behind the main data instead
                        // of being dashed.
                        for (int i = 0; i < ItemsSource?.FirstOrDefault()?.comparevalues?.Count; i++)
                            seriesCollection.Add(new ColumnSeries() { EnableAnimation = true, AnimationDuration = 0.5, ItemsSource = ItemsSource, XBindingPath = XBindingPath, YBindingPath = $"comparevalues[{i}]", Color = i switch { 0 => (Color)Syvatec.App.Resources["Primary"], 1 => (Color)Syvatec.App.Resources["Secondary"], 2 => (Color)Syvatec.App.Resources["PrimaryVariant"], 3 => (Color)Syvatec.App.Resources["SecondaryVariant"], _ => (Color)Syvatec.App.Resources["OnSurface"] }, Opacity = 0.5, IsVisibleOnLegend = false, CornerRadius = new ChartCornerRadius(2, 0) });
                        break;
                    }
            }
        }

        List<string> series;
        [JsonProperty("series")]
        public List<string> Series { get => series; set => SetProperty(ref series, value); }
        List<string> compare;
        [JsonProperty("compare")]
        public List<string> Compare { get => compare; set => SetProperty(ref compare, value); }

        List<jsonChartData> data;
        /// <summary>
        /// The raw points as read from JSON; the chart binds to ItemsSource, which Init builds from
        /// this list.
        /// </summary>
        [JsonProperty("data")] public List<jsonChartData> Data { get => data; set => SetProperty(ref data, value); }

        ObservableCollection<jsonChartData> itemsSource = new ObservableCollection<jsonChartData>();
        /// <summary>
        /// HasItemsSource is raised only when the collection is replaced. Adding to the existing
        /// collection, as Init does with defaultValue, raises no event for it.
        /// </summary>
        public ObservableCollection<jsonChartData> ItemsSource { get => itemsSource; set { SetProperty(ref itemsSource, value); OnPropertyChanged(nameof(HasItemsSource)); } }
        public string CurrentChartLegend { get; set; }

        /// <summary>
        /// The chart is shorter (80.5 instead of 104.5) when a target row is shown, which requires
        /// ShowTarget and a non-empty Target.
        /// </summary>
        public double ChartHeight => ShowTarget && !string.IsNullOrEmpty(Target) ? 80.5 : 104.5;
        public bool ShowTargetAndTarget => ShowTarget && !string.IsNullOrEmpty(Target);
        public bool HasItemsSource => (itemsSource?.Count ?? 0) > 0;

        bool isLineChart = false;
        public bool IsLineChart { get => isLineChart; set => SetProperty(ref isLineChart, value); }
        [JsonProperty("size")]
        public string SizeRaw
        {
            // Null or unknown sizes fall back to Small; the value goes through the Size setter so
            // the tap command is re-evaluated.
            set => Size = (value?.ToLower()) switch { "small" => DashboardSizeEnum.Small, "large" => DashboardSizeEnum.Large, _ => DashboardSizeEnum.Small };
        }

        int maxRating;
        [JsonProperty("maxrating")]
        public int MaxRating { get => maxRating; set => SetProperty(ref maxRating, value); }

        double rating;
        [JsonProperty("rating")]
        public double Rating { get => rating; set => SetProperty(ref rating, value); }

        DashboardSizeEnum size;
        public DashboardSizeEnum Size
        {
            get => size;
            set
            {
                SetProperty(ref size, value);
                // Tapped's can-execute check reads Size, so the command must be told to query it
                // again.
                Tapped.ChangeCanExecute();
            }
        }

        [JsonIgnore] public Color CompareStroke => (Color)Syvatec.App.Resources["OnSurface_Inactive"];

        /// <summary>
        /// Built once when the type is first used, so the day names keep the resource strings that
        /// were in effect at that time.
        /// </summary>
        public static readonly Dictionary<DayOfWeek, string> day_of_week = new()
        {
            { DayOfWeek.Friday, AppResources.Friday },
            { DayOfWeek.Monday, AppResources.Monday },
            { DayOfWeek.Saturday, AppResources.Saturday },
            { DayOfWeek.Sunday, AppResources.Sunday },
            { DayOfWeek.Thursday, AppResources.Thursday },
            { DayOfWeek.Tuesday, AppResources.Tuesday },
            { DayOfWeek.Wednesday, AppResources.Wednesday }
        };

        /// <summary>
        /// A one-element list holding this instance, set in the constructor.
        /// </summary>
        [JsonIgnore] public List<DashboardData> This { get; set; }

        NavigationeTypeEnum navigation;
        [JsonProperty("navigation")]
        public string NavigationRaw { set => Navigation = value switch { "datetime" => NavigationeTypeEnum.DateTime, _ => NavigationeTypeEnum.None }; }
        public NavigationeTypeEnum Navigation
        {
            get => navigation;
            set
            {
                SetProperty(ref navigation, value);
                // Tapped's can-execute check also reads Navigation, so it must be re-evaluated
                // here as well.
                Tapped.ChangeCanExecute();
            }
        }
        /// <summary>
        /// Init forces each of these tiles to Large but does not call their Init.
        /// </summary>
        [JsonProperty("navigationdata")]
        public List<DashboardData> NavigationData { get; set; }

        /// <summary>
        /// When set, Init passes Data through it before building ItemsSource; when null, Data is
        /// used unchanged.
        /// </summary>
        public Func<List<jsonChartData>, List<jsonChartData>> Filter { get; set; }

        bool isEmpty = false;
        public bool IsEmpty { get => isEmpty; set => SetProperty(ref isEmpty, value); }

        #endregion

        #region Methods
        /// <summary>
        /// Replaces ItemsSource with a fresh collection, marks the tile empty when there are no
        /// points, and rebuilds the chart. When the source is empty, defaultValue is added as a
        /// placeholder while IsEmpty stays true, so UpdateSeries draws series for it with
        /// transparent axis decoration.
        /// </summary>
        public void Init(jsonChartData defaultValue = null)
        {
            if (NavigationData != null)
                foreach (DashboardData dashboardData in NavigationData)
                    dashboardData.Size = DashboardSizeEnum.Large;
            if (Data != null)
            {
                if (Filter == null)
                    ItemsSource = new ObservableCollection<jsonChartData>(Data);
                else
                    ItemsSource = new ObservableCollection<jsonChartData>(Filter(Data));
            }
            else
                ItemsSource = new ObservableCollection<jsonChartData>();

            // An empty Data list, a null Data, or a Filter that returns nothing all lead here. For
            // example, with no points and a defaultValue, ItemsSource holds one item and IsEmpty
            // is true.
            if (ItemsSource.Count == 0)
            {
                IsEmpty = true;
                if (defaultValue is not null)
                    ItemsSource.Add(defaultValue);
            }
            else IsEmpty = false;

            // Runs last, because the axis range and the series count read the ItemsSource built
            // above.
            UpdateSeries();
        }
        #endregion


        public DashboardData()
        {
            // Execution opens the date-time navigation page for this tile. The command is enabled
            // only for Small tiles with navigation, so the Large tiles inside NavigationData
            // cannot be tapped.
            Tapped = new Command(async () =>
            {
                if (Navigation == NavigationeTypeEnum.DateTime)
                    await Syvatec.Show(new DashboardDateTimeNavigationPage(this));
            }, () =>
            {
                return Size == DashboardSizeEnum.Small && Navigation != NavigationeTypeEnum.None;
            });
            // Set in the constructor, so This is never null unless it is reassigned later.
            This = new List<DashboardData> { this };
        }

        [JsonIgnore] public jsonKpiitem Config { get; set; }

        public Command Tapped { get; private set; }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old one under the default
        /// equality comparer. Otherwise it stores the value, runs onChanged and then raises
        /// PropertyChanged under the caller's name.
        /// </summary>
        protected bool SetProperty<T>
        (ref T backingStore, T value,
        [CallerMemberName] string propertyName = "",
        Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
