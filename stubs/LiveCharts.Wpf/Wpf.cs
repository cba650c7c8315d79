// Stands in for the LiveCharts chart library (namespace LiveCharts.Wpf): the elements the views
// and their XAML use. It draws nothing; every property only keeps what is set.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        /// <summary>
        /// AxisX, AxisY and the other chart properties are plain properties in this stub, so they
        /// take no binding or style, unlike LiveCharts, where they are dependency properties.
        /// </summary>
        public AxesCollection AxisX { get; set; } = new AxesCollection();
        public AxesCollection AxisY { get; set; } = new AxesCollection();
        public bool DisableAnimations { get; set; }
        public UpdaterState UpdaterState { get; set; }
        public LegendLocation LegendLocation { get; set; }
        public bool Hoverable { get; set; }
        public UserControl DataTooltip { get; set; }
        public ZoomingOptions Zoom { get; set; }
    }

    public class Axis : FrameworkElement
    {
        /// <summary>
        /// These axis properties are plain properties here, unlike LiveCharts, where they are
        /// dependency properties that can be bound.
        /// </summary>
        public string Title { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
        public bool ShowLabels { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
        public double Unit { get; set; }
        public Separator Separator { get; set; } = new Separator();
        public List<AxisSection> Sections { get; } = new List<AxisSection>();
    }

    public class Separator : FrameworkElement
    {
        public double Step { get; set; }
    }

    public class AxisSection : FrameworkElement
    {
        public double Value { get; set; }
    }

    public class Series : FrameworkElement
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
    }

    public class LineSeries : Series
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public Geometry PointGeometry { get; set; }
        public double LineSmoothness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public int ScalesXAt { get; set; }
    }

    public static class DefaultGeometries
    {
        public static readonly Geometry Circle = new EllipseGeometry(new Point(), 1, 1);
    }

    public class DefaultTooltip : UserControl
    {
        public bool ShowTitle { get; set; }
        public bool ShowSeries { get; set; }
        public TooltipSelectionMode SelectionMode { get; set; }
    }

    public class DefaultLegend : UserControl
    {
    }

    public class Gauge : FrameworkElement
    {
        public double From { get; set; }
        public double To { get; set; }
        public double Value { get; set; }
        public bool Uses360Mode { get; set; }
        public bool DisableAnimations { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
    }

    public class AngularGauge : FrameworkElement
    {
        public static readonly DependencyProperty SectionsProperty = DependencyProperty.Register(
            nameof(Sections), typeof(List<AngularSection>), typeof(AngularGauge));

        public List<AngularSection> Sections
        {
            get { return (List<AngularSection>)GetValue(SectionsProperty); }
            set { SetValue(SectionsProperty, value); }
        }

        public double Value { get; set; }
        public double FromValue { get; set; }
        public double ToValue { get; set; }
        public double Wedge { get; set; }
        public bool DisableaAnimations { get; set; }
        public Func<double, string> LabelFormatter { get; set; }
    }

    public class AngularSection : FrameworkElement
    {
        public double FromValue { get; set; }
        public double ToValue { get; set; }
        public Brush Fill { get; set; }
    }
}
