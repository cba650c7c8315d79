/*
 * Plots a logged out-of-shaft recording as three angle-per-sample traces on a LiveCharts chart and
 * opens a save window on request. Each set_data call builds three series and a new chart, puts the
 * chart into chart_x_placeholder in place of any earlier one, and then fills the series from the
 * frames. The save button gets its window from win_save_factory, which the owner must assign
 * before the button is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Geared;
using GUI_TLx493D.DataStructs;

namespace GUI_TLx493D.Views.Scenarios.OutOfShaft
{
    /// <summary>
    /// Interaction logic for ViewLoggingView.xaml
    /// </summary>
    public partial class ViewLoggingView : UserControl
    {
        /// <summary>
        /// Holds the chart from the latest set_data call; a new one is created on every call rather
        /// than reused.
        /// </summary>
        CartesianChart chart;

        public ViewLoggingView()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        /// <summary>
        /// Called on every save click to create a fresh dialog, so it must be assigned before then.
        /// </summary>
        public Func<Window> win_save_factory { get; set; }



        /// <summary>
        /// Each frame adds exactly one value to every series, so all three share the same sample
        /// index on the X axis.
        /// </summary>
        public void set_data(LoggingData_OutOfShaft data)
        {
            GLineSeries series_uncal = factory_series("Angle Uncalibrated [°]", Brushes.Red);
            GLineSeries series_cal = factory_series("Angle Calibrated [°]", Brushes.Blue);
            GLineSeries series_cal_conti = factory_series("Angle Calibrated (conti.) [°]", Brushes.Green);
            SeriesCollection series_collection = new SeriesCollection()
            {
                series_uncal, series_cal, series_cal_conti
            };
            chart = new CartesianChart()
            {
                Series = series_collection,
                LegendLocation = LegendLocation.Right,
                Hoverable = false,
                DataTooltip = new LiveCharts.Wpf.DefaultTooltip()
                {
                    ShowTitle = false,
                    ShowSeries = true,
                    SelectionMode = TooltipSelectionMode.SharedXValues,
                    Background = Brushes.LightGray,
                },
                Zoom = ZoomingOptions.X,
                AxisX = new AxesCollection()
                {
                    new Axis()
                    {
                        Title = "Sample",
                        MinValue = 0
                    }
                },
                AxisY = new AxesCollection()
                {
                    new Axis()
                    {
                        Title = "Angle[°]",
                        MinValue = 0,
                        MaxValue = 360
                    }
                }
            };
            chart.DisableAnimations = true;

            // Clearing first keeps a single chart in the placeholder when set_data is called again
            // with new data.
            chart_x_placeholder.Children.Clear();
            chart_x_placeholder.Children.Add(chart);

            GearedValues<double> values_uncal = new GearedValues<double>().WithQuality(Quality.Low);
            GearedValues<double> values_cal = new GearedValues<double>().WithQuality(Quality.Low);
            GearedValues<double> values_cal_conti = new GearedValues<double>().WithQuality(Quality.Low);
            foreach (LoggingFrame_OutOfShaft frame in data.frames)
            {
                values_uncal.Add(frame.angle_uncal);
                // A frame goes to exactly one calibrated series or neither: cal true with autocal
                // true goes to green, cal true with autocal false goes to blue, and cal false puts
                // NaN in both, leaving only the red uncalibrated value at that sample.
                values_cal_conti.Add(frame.cal && frame.autocal ? frame.angle_cal : double.NaN);
                values_cal.Add(frame.cal && !frame.autocal ? frame.angle_cal : double.NaN);
            }
            series_uncal.Values = values_uncal;
            series_cal.Values = values_cal;
            series_cal_conti.Values = values_cal_conti;
        }

        /// <summary>
        /// Builds an unfilled line series with circle markers whose tooltip label shows Y with two
        /// decimals, so 123.456 appears as "123.46°".
        /// </summary>
        GLineSeries factory_series(String name, Brush stroke)
        {
            return new GLineSeries()
            {
                Title = name,
                Fill = Brushes.Transparent,
                PointGeometry = DefaultGeometries.Circle,
                Stroke = stroke,
                DataLabels = false,
                LabelPoint = (point) => String.Format("{0:F2}°", point.Y),
            };
        }

        void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this handler until the save window is closed.
            var win = win_save_factory();
            win.ShowDialog();
        }
    }
}
