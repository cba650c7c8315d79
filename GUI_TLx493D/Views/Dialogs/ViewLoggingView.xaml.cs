/*
 * Hosts a LiveCharts chart that plots logged X, Y and Z frames, either in millitesla or in raw LSB
 * counts. set_data must run first: it stores the data source, builds the chart into
 * chart_x_placeholder and draws the mT view. The switch button then rebuilds all three series from
 * data.frames in the other unit and resets the Y axis title and range. Saving goes to whatever
 * window factory the caller puts in factory_win_save.
 */
using GUI_TLx493D.DataStructs;
using LiveCharts;
using LiveCharts.Geared;
using LiveCharts.Wpf;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewLoggingView.xaml
    /// </summary>
    public partial class ViewLoggingView : UserControl
    {
        /// <summary>
        /// Function generating a save control and window
        /// </summary>
        public Func<Window> factory_win_save { get; set; }
        /// <summary>
        /// Created in set_data. Both loaders and the switch button use it and data without null
        /// checks, so set_data must run before either is used.
        /// </summary>
        private CartesianChart chart_x;
        /// <summary>
        /// Tracks which unit is plotted. It starts false to match the mT view that set_data draws.
        /// </summary>
        private bool show_LSB = false;
        private LoggingData_Chart data;

        public ViewLoggingView()
        {
            InitializeComponent();
        }

        // helper function
        private GLineSeries factory_series_mT(string name, Brush stroke)
        {
            // Transparent fill draws lines only. LabelPoint gives the tooltip two decimals, so
            // 12.3456 shows as 12.35mT.
            return new GLineSeries()
            {
                Title = name,
                Fill = Brushes.Transparent,
                PointGeometry = DefaultGeometries.Circle,
                Stroke = stroke,
                DataLabels = false,
                LabelPoint = point => string.Format("{0:F2}mT", point.Y),
            };
        }

        // helper function
        private GLineSeries factory_series_LSB(string name, Brush stroke)
        {
            // LSB values use default number formatting, so 1024 shows as 1024LSB.
            return new GLineSeries()
            {
                Title = name,
                Fill = Brushes.Transparent,
                PointGeometry = DefaultGeometries.Circle,
                Stroke = stroke,
                DataLabels = false,
                LabelPoint = point => string.Format("{0}LSB", point.Y),
            };
        }

        /// <summary>
        /// sets datasource
        /// </summary>
        /// <param name="data">Logging Data Source</param>
        public void set_data(LoggingData_Chart data)
        {
            this.data = data;
            // Each call builds a new chart and replaces any earlier one in the placeholder.
            chart_x = new CartesianChart()
            {
                LegendLocation = LegendLocation.Right,
                Hoverable = false,
                DataTooltip = new DefaultTooltip() { ShowTitle = false, ShowSeries = true, SelectionMode = TooltipSelectionMode.OnlySender, Background = Brushes.LightGray },
                Zoom = ZoomingOptions.X,
                AxisX = new AxesCollection()
                    {
                        new Axis()
                        {
                            // The X axis counts samples from zero, and Zoom allows horizontal
                            // zooming only.
                            Title = "Sample",
                            MinValue = 0
                        }
                    },
                AxisY = new AxesCollection()
                    {
                        new Axis()
                        {
                            // Starting mT range. load_data_mT sets the same title and limits
                            // again, so change both places together.
                            Title = "Value[mT]",
                            MinValue = -250,
                            MaxValue = 250
                        }
                    }
            };
            chart_x.DisableAnimations = true;
            chart_x_placeholder.Children.Clear();
            chart_x_placeholder.Children.Add(chart_x);

            // DataContext is this control, so XAML bindings resolve against its own properties.
            DataContext = this;
            // The first view is always mT, matching show_LSB's initial false.
            load_data_mT();
        }

        private void load_data_mT()
        {
            var series_x = factory_series_mT("X[mT]", Brushes.Red);
            var series_y = factory_series_mT("Y[mT]", Brushes.Green);
            var series_z = factory_series_mT("Z[mT]", Brushes.Blue);

            // Geared values at low quality hold one double per frame, indexed by sample position.
            var values_x = new GearedValues<double>().WithQuality(Quality.Low);
            var values_y = new GearedValues<double>().WithQuality(Quality.Low);
            var values_z = new GearedValues<double>().WithQuality(Quality.Low);
            // Each frame adds one point to every series, so the three series stay the same length
            // and line up by sample index.
            foreach (var frame in data.frames)
            {
                values_x.Add(frame.x_mT);
                values_y.Add(frame.y_mT);
                values_z.Add(frame.z_mT);
            }

            series_x.Values = values_x;
            series_y.Values = values_y;
            series_z.Values = values_z;

            var data_prepared = new LiveCharts.SeriesCollection()
            {
                series_x,
                series_y,
                series_z
            };

            // Title and limits are rewritten here because load_data_LSB changes them to the LSB
            // range.
            chart_x.AxisY[0].Title = "Value[mT]";
            chart_x.AxisY[0].MinValue = -250;
            chart_x.AxisY[0].MaxValue = 250;
            // A new SeriesCollection replaces the previous series entirely rather than adding to
            // them.
            chart_x.Series = data_prepared;
        }

        /// <summary>
        /// Same steps as load_data_mT, but reads the raw x_LSB, y_LSB and z_LSB fields.
        /// </summary>
        private void load_data_LSB()
        {
            var series_x = factory_series_LSB("X[LSB]", Brushes.Red);
            var series_y = factory_series_LSB("Y[LSB]", Brushes.Green);
            var series_z = factory_series_LSB("Z[LSB]", Brushes.Blue);

            var values_x = new GearedValues<double>().WithQuality(Quality.Low);
            var values_y = new GearedValues<double>().WithQuality(Quality.Low);
            var values_z = new GearedValues<double>().WithQuality(Quality.Low);
            foreach (var frame in data.frames)
            {
                values_x.Add(frame.x_LSB);
                values_y.Add(frame.y_LSB);
                values_z.Add(frame.z_LSB);
            }

            series_x.Values = values_x;
            series_y.Values = values_y;
            series_z.Values = values_z;

            var data_prepared = new LiveCharts.SeriesCollection()
            {
                series_x,
                series_y,
                series_z
            };

            chart_x.AxisY[0].Title = "Value[LSB]";
            // The Y range for counts is fixed at plus or minus 3000.
            chart_x.AxisY[0].MinValue = -3000;
            chart_x.AxisY[0].MaxValue = 3000;
            chart_x.Series = data_prepared;
        }

        // save file chosen
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if no factory was set. No data is passed here, so the factory has to
            // give the save window its logging data. ShowDialog blocks until that window closes.
            factory_win_save?.Invoke().ShowDialog();
        }

        // create control and window
        public static Window factory(double width, double height)
        {
            // The caller sets the size. The new control holds no data until set_data is called on
            // it.
            return new Window()
            {
                Width = width,
                Height = height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Title = "View Logged Data",
                Content = new ViewLoggingView()
            };
        }

        // toggle LSB/mT visibility
        private void btn_switch_Click(object sender, RoutedEventArgs e)
        {
            // Flips the unit, labels the button with the unit the next click would show, then
            // redraws every series from data.frames.
            show_LSB = !show_LSB;
            btn_switch.Content = show_LSB ? "Show mT" : "Show LSB";
            if (show_LSB) load_data_LSB();
            else load_data_mT();
        }
    }
}
