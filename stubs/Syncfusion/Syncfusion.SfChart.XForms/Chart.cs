// Stand-in for Syncfusion SfChart (Syncfusion.SfChart.XForms): a holder of the axes, series and legend the code
// hands it. It draws nothing; a data-point tap (host hook SelectDataPoint) raises SelectionChanging.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum DateTimeIntervalType { Auto, Hours, Days, Months, Years }
    public enum LegendPlacement { Right }
    public enum ChartLegendOverflowMode { None }

    public class ChartAxisLabelStyle
    {
        public double FontSize { get; set; }
        public Color TextColor { get; set; }
        public string LabelFormat { get; set; }
    }

    public class ChartLineStyle
    {
        public Color StrokeColor { get; set; }
        public double StrokeWidth { get; set; }
    }

    public class ChartAxisTickStyle : ChartLineStyle
    {
        public double TickSize { get; set; }
    }

    public class ChartAxisLabelEventArgs : EventArgs
    {
        public string LabelContent { get; set; }
    }

    public class ActualRangeChangedEventArgs : EventArgs
    {
        public object ActualMinimum { get; set; }
        public object ActualMaximum { get; set; }
        public object VisibleMinimum { get; set; }
        public object VisibleMaximum { get; set; }
    }

    public abstract class ChartAxis : BindableObject
    {
        public bool IsVisible { get; set; } = true;
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowMinorGridLines { get; set; }
        public bool OpposedPosition { get; set; }
        public int MaximumLabels { get; set; } = 3;
        public double AxisLineOffset { get; set; }
        public ChartAxisLabelStyle LabelStyle { get; set; } = new ChartAxisLabelStyle();
        public ChartLineStyle MajorGridLineStyle { get; set; } = new ChartLineStyle();
        public ChartAxisTickStyle MajorTickStyle { get; set; } = new ChartAxisTickStyle();
        public ChartLineStyle AxisLineStyle { get; set; } = new ChartLineStyle();

        /// <summary>
        /// This stub computes no labels or ranges and never raises either event, while Syncfusion's
        /// axes raise LabelCreated for each label they create and ActualRangeChanged when their
        /// range is worked out.
        /// </summary>
        public event EventHandler<ChartAxisLabelEventArgs> LabelCreated;
        public event EventHandler<ActualRangeChangedEventArgs> ActualRangeChanged;
    }

    public class CategoryAxis : ChartAxis { }

    public class NumericalAxis : ChartAxis { }

    public class DateTimeAxis : ChartAxis
    {
        public DateTimeIntervalType IntervalType { get; set; }
        public double Interval { get; set; }
        public DateTime? Minimum { get; set; }
        public DateTime? Maximum { get; set; }
    }

    public class DateTimeCategoryAxis : ChartAxis
    {
        public DateTimeIntervalType IntervalType { get; set; }
        public double Interval { get; set; }
    }

    public class ChartCornerRadius
    {
        public ChartCornerRadius(double topRadius, double bottomRadius) { TopLeft = TopRight = topRadius; BottomLeft = BottomRight = bottomRadius; }
        public double TopLeft { get; } public double TopRight { get; } public double BottomLeft { get; } public double BottomRight { get; }
    }

    public abstract class ChartSeries : BindableObject
    {
        public IEnumerable ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public Color Color { get; set; }
        public string Label { get; set; }
        public bool IsVisibleOnLegend { get; set; } = true;
        public bool EnableAnimation { get; set; }
        public double AnimationDuration { get; set; }
        public double Opacity { get; set; } = 1;
        public double[] StrokeDashArray { get; set; }
    }

    public class LineSeries : ChartSeries { }

    public class ColumnSeries : ChartSeries
    {
        public bool EnableDataPointSelection { get; set; }
        public ChartCornerRadius CornerRadius { get; set; }
    }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries> { }

    public class ChartLegend
    {
        public LegendPlacement DockPosition { get; set; }
        public ChartLegendOverflowMode OverflowMode { get; set; }
        public DataTemplate ItemTemplate { get; set; }
    }

    public class ChartSelectionChangingEventArgs : EventArgs
    {
        public ChartSeries SelectedSeries { get; internal set; }
        public int SelectedDataPointIndex { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Axes, series and legend are only stored and nothing is drawn, while Syncfusion's SfChart
    /// renders them.
    /// </summary>
    public class SfChart : View
    {
        public static readonly BindableProperty PrimaryAxisProperty = BindableProperty.Create(nameof(PrimaryAxis), typeof(ChartAxis), typeof(SfChart));
        public static readonly BindableProperty SecondaryAxisProperty = BindableProperty.Create(nameof(SecondaryAxis), typeof(ChartAxis), typeof(SfChart));
        public static readonly BindableProperty SeriesProperty = BindableProperty.Create(nameof(Series), typeof(ChartSeriesCollection), typeof(SfChart), null,
            defaultValueCreator: b => new ChartSeriesCollection());

        public ChartAxis PrimaryAxis { get => (ChartAxis)GetValue(PrimaryAxisProperty); set => SetValue(PrimaryAxisProperty, value); }
        public ChartAxis SecondaryAxis { get => (ChartAxis)GetValue(SecondaryAxisProperty); set => SetValue(SecondaryAxisProperty, value); }
        public ChartSeriesCollection Series { get => (ChartSeriesCollection)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        public ChartLegend Legend { get; set; }
        public Thickness ChartPadding { get; set; }

        public event EventHandler<ChartSelectionChangingEventArgs> SelectionChanging;

        /// <summary>The user taps data point pointIndex of series seriesIndex; returns false when a handler cancels it.</summary>
        public bool SelectDataPoint(int seriesIndex, int pointIndex)
        {
            var args = new ChartSelectionChangingEventArgs { SelectedSeries = Series?[seriesIndex], SelectedDataPointIndex = pointIndex };
            SelectionChanging?.Invoke(this, args);
            return !args.Cancel;
        }
    }
}
