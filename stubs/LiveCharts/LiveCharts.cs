// Stand-in for the LiveCharts WPF chart library, which no registry serves here (a chart renderer):
// the series, values, axes, tooltips and the pie and cartesian chart controls 002's dashboards set,
// holding what they are given. The controls list their series as text; they draw no chart.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public enum TooltipSelectionMode { Auto, OnlySender, SharedXValues, SharedYValues, SharedXInSeries, SharedYInSeries }
    public enum StackMode { Values, Percentage }
    public enum LegendLocation { None, Top, Bottom, Left, Right }
    public enum PieLabelPosition { InsideSlice, OutsideSlice }

    public class ChartValues<T> : ObservableCollection<T> { }

    /// <summary>A value of a series as a chart sees it.</summary>
    public class ChartPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class SeriesCollection : ObservableCollection<Wpf.Series> { }
}

namespace LiveCharts.Wpf
{
    public abstract class Series : FrameworkElement
    {
        public string Title { get; set; }
        public System.Collections.IEnumerable Values { get; set; }
        public bool DataLabels { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 2;
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 11;
        public Func<ChartPoint, string> LabelPoint { get; set; }

        /// <summary>The points of the series: index as X, value as Y.</summary>
        public IEnumerable<ChartPoint> Points => (Values ?? new object[0]).Cast<object>()
            .Select((v, i) => new ChartPoint { X = i, Y = Convert.ToDouble(v) });
    }

    public class PieSeries : Series
    {
        public PieLabelPosition LabelPosition { get; set; }
    }

    public class ColumnSeries : Series { }

    public class StackedColumnSeries : Series
    {
        public StackMode StackMode { get; set; }
    }

    public class LineSeries : Series
    {
        public Geometry PointGeometry { get; set; }
        public double LineSmoothness { get; set; } = 0.7;
    }

    public class Axis : FrameworkElement
    {
        public IList<string> Labels { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
        public double MinValue { get; set; } = double.NaN;
    }

    public class AxesCollection : ObservableCollection<Axis> { }

    public class TooltipData
    {
        public List<ChartPoint> Points { get; set; } = new List<ChartPoint>();
        public TooltipSelectionMode SelectionMode { get; set; }
    }

    public interface IChartTooltip
    {
        TooltipData Data { get; set; }
        TooltipSelectionMode? SelectionMode { get; set; }
    }

    /// <summary>A chart: shows each series' title and values as lines of text.</summary>
    public abstract class Chart : ContentControl
    {
        private SeriesCollection _series = new SeriesCollection();
        public SeriesCollection Series { get => _series; set { _series = value ?? new SeriesCollection(); Refresh(); } }
        public LegendLocation LegendLocation { get; set; }
        public UserControl DataTooltip { get; set; }

        protected void Refresh() => Content = string.Join(Environment.NewLine,
            _series.Select(s => s.Title + ": " + string.Join(", ", s.Points.Select(p => p.Y))));
    }

    public class PieChart : Chart { }

    public class CartesianChart : Chart
    {
        public AxesCollection AxisX { get; set; } = new AxesCollection();
        public AxesCollection AxisY { get; set; } = new AxesCollection();
    }
}
