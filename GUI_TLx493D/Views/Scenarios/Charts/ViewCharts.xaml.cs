/*
 * Plots live TLx493D readings as three line charts (X, Y, Z), each holding a sliding window of the
 * latest samples, and can record every incoming frame for later viewing, saving or clearing. The
 * host passes the sensor, buffer and readout state through accept_parameter, and the sensor must
 * be set before on_open, accept_data or a unit switch, since they read it. accept_data routes
 * chart and label updates through Dispatcher.Invoke, so it can be called off the UI thread. Y
 * limits come from the sensor's linear range or from per-axis custom ranges, grow in fixed steps
 * when a value exceeds them and shrink back after enough in-range samples. Switching between mT
 * and LSB clears the plotted values and recomputes every limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Charts
{
    using LiveCharts;
    using LiveCharts.Wpf;
    using RALVEREL.DataStructs;
    using RALVEREL.Views;
    using RALVEREL.Sensor;
    using RALVEREL.Misc;
    using System.Windows;

    /// <summary>
    /// Interaction logic for ViewCharts.xaml
    /// </summary>
    public partial class ViewCharts : UserControl, IScenario
    {
        /// <summary>
        /// The same series objects sit in the SeriesCollections below and in each chart's
        /// Series[0]; accept_data and update_units edit their Values directly.
        /// </summary>
        private LineSeries series_x;
        private LineSeries series_y;
        private LineSeries series_z;

        /// <summary>
        /// Public so they are reachable through DataContext, which the constructor sets to this
        /// control.
        /// </summary>
        public SeriesCollection series_collect_x { get; set; }
        public SeriesCollection series_collect_y { get; set; }
        public SeriesCollection series_collect_z { get; set; }

        /// <summary>
        /// Factory function to help creating line series
        /// </summary>
        private LineSeries factory_series(string title, Brush stroke)
        {
            // Values start empty; transparent fill, no point markers and zero smoothness give a
            // plain line of straight segments.
            LineSeries tmp = new LineSeries();
            tmp.Title = title;
            tmp.Values = new ChartValues<double>();
            tmp.Fill = Brushes.Transparent;
            tmp.PointGeometry = null;
            tmp.Stroke = stroke;
            tmp.LineSmoothness = 0;

            return tmp;
        }

        /// <summary>
        /// Samples kept on screen per chart, and also the number of consecutive in-range samples
        /// needed before an enlarged Y axis shrinks back.
        /// </summary>
        private const int NUM_POINTS_DRAW = 100;

        // Flags indicating the state of the scenario
        private bool readout_on;
        /// <summary>
        /// Written by the logging toggle and read in accept_data outside the dispatcher call.
        /// </summary>
        volatile private bool logging_on;

        /// <summary>
        /// Throttles the numeric labels to one refresh per 500 ms.
        /// </summary>
        private Stopwatch watch_labels_update = new Stopwatch();
        private GUI_TLx493D.DataStructs.LoggingData_Chart _logging_data = new DataStructs.LoggingData_Chart();
        private Dictionary<string, object> _params = new Dictionary<string, object>();
        /// <summary>
        /// Its update flag decides which frames get plotted; frames it skips still reach the labels
        /// and the log.
        /// </summary>
        private RefreshRateData rrate = new RefreshRateData(100);

        private TLx493D _sensor;
        private CircularBufferPacket _buffer;

        /// <summary>
        /// Auto-grown Y limits are rounded up to a multiple of this; in LSB mode it is first
        /// converted with mT2LSB.
        /// </summary>
        private const double RANGE_ADJUST_STEP_mT = 10;
        /// <summary>
        /// Per-axis custom Y limits, always stored in mT and converted when the charts show LSB;
        /// use_custom chooses them over the sensor's linear range.
        /// </summary>
        public class Ranges {
            public bool use_custom { get; set; }
            public double x_mT { get; set; }
            public double y_mT { get; set; }
            public double z_mT { get; set; }

            /// <summary>
            /// Field-by-field comparison; other must not be null.
            /// </summary>
            public bool isEqual(Ranges other)
            {
                return this.use_custom == other.use_custom &&
                    this.x_mT == other.x_mT &&
                    this.y_mT == other.y_mT &&
                    this.z_mT == other.z_mT;
            }

            /// <summary>
            /// Copies the values instead of the reference, so old_ranges stays a separate snapshot.
            /// </summary>
            public void Set(Ranges other)
            {
                this.use_custom = other.use_custom;
                this.x_mT = other.x_mT;
                this.y_mT = other.y_mT;
                this.z_mT = other.z_mT;
            }
        }
        /// <summary>
        /// ranges is the live object handed to WinSettings; old_ranges is the last applied snapshot
        /// that accept_data compares against.
        /// </summary>
        private Ranges ranges;
        private Ranges old_ranges;

        /// <summary>
        /// Per-axis count of consecutive samples within the base range, updated by reference in
        /// adjust_axis_range.
        /// </summary>
        int points_below_max_count_x = 0;
        int points_below_max_count_y = 0;
        int points_below_max_count_z = 0;

        enum Units
        {
            LSB,
            mT
        }
        Units chart_units = Units.mT;

        public ViewCharts()
        {
            InitializeComponent();

            // Keep the chart (x) fixed at 100 to avoid zoom-out and zoom-in during data collection
            chart_x.AxisX[0].MaxValue = NUM_POINTS_DRAW;
            chart_y.AxisX[0].MaxValue = NUM_POINTS_DRAW;
            chart_z.AxisX[0].MaxValue = NUM_POINTS_DRAW;

            this.series_x = factory_series("X [mT]", Brushes.Red);
            this.series_y = factory_series("Y [mT]", Brushes.Green);
            this.series_z = factory_series("Z [mT]", Brushes.Blue);

            series_collect_x = new SeriesCollection
            {
                this.series_x
            };

            series_collect_y = new SeriesCollection
            {
                this.series_y
            };

            series_collect_z = new SeriesCollection
            {
                this.series_z
            };

            chart_x.DisableAnimations = true;
            chart_y.DisableAnimations = true;
            chart_z.DisableAnimations = true;

            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;
            ranges = new Ranges() 
            {
                use_custom = false,
                x_mT = 120,
                y_mT = 120,
                z_mT = 120
            };
            
            // Starting as an equal copy means accept_data applies no range change until ranges is
            // edited; initial limits come from on_open or update_units.
            old_ranges = new Ranges();
            old_ranges.Set(ranges);

            // No frames exist yet, so view, save and clear start disabled.
            update_log_controls();
            watch_labels_update.Start();
        }
        public SeriesCollection Series { get; set; }

        // Helper function to adjust the capacity of the Y axis
        private void adjust_axis_range(CartesianChart chart, double value, double adjust_step, 
            double linear, ref int points_below_max_counter)
        {
            // Y axis: increase the Y-range if the signal comes close to the current maximum
            double abs_value = Math.Abs(value);
            if (abs_value > chart.AxisY[0].MaxValue)
            {
                // Rounds the magnitude down to a step multiple and adds one step; with step 10 and
                // value -137.3 this gives 137.3 - 7.3 + 10 = 140, so the axis becomes -140..140.
                update_chart_Y_min_max(chart, (abs_value - (abs_value % adjust_step)) + adjust_step);
            }

            // Y axis: If the next MAX_COUNTER_POINTS are away from range by step,
            // decrease the Y-range by step
            if (abs_value > linear)
            {
                // An out-of-range sample restarts the shrink countdown, even right after the axis
                // has grown.
                points_below_max_counter = 0;
                return;
            }

            // The counter stops at NUM_POINTS_DRAW, so after 100 in-range samples the axis is
            // reset to the base range once, not on every later sample.
            if (points_below_max_counter < NUM_POINTS_DRAW)
            {
                points_below_max_counter += 1;
                if (points_below_max_counter >= NUM_POINTS_DRAW)
                {
                    update_chart_Y_min_max(chart, linear);
                }
            }
        }

        public void accept_data(object data)
        {
            // The cast throws if the data is not a DataframeTLx493D.
            DataframeTLx493D d = (DataframeTLx493D)data;

            if (rrate.update)
            {
                // Invoke is synchronous, so the caller waits until the UI thread has applied the
                // point.
                this.Dispatcher.Invoke(() =>
                {
                    // Pause fast updates
                    chart_x.UpdaterState = UpdaterState.Paused;

                    // X axis: Keep NUM_POINTS_DRAW in view
                    if (series_x.Values.Count > NUM_POINTS_DRAW)
                    {
                        // Trimming happens before the Add, so each series holds 101 values in
                        // steady state (100 after removal, 101 after adding), matching axis X
                        // 0..100; the three series are trimmed together because they always
                        // receive values together.
                        series_x.Values.RemoveAt(0);
                        series_y.Values.RemoveAt(0);
                        series_z.Values.RemoveAt(0);
                    }

                    // Y axis: Fixed Y-axis only every 100 msec while readout is on
                    if (!old_ranges.isEqual(ranges))
                    {
                        // Taking the snapshot first means each edit of ranges is applied once, not
                        // on every frame.
                        old_ranges.Set(ranges);

                        if (ranges.use_custom)
                        {
                            if (chart_units == Units.LSB)
                            {
                                // Custom ranges are kept in mT and converted per axis when the
                                // charts show LSB.
                                update_chart_Y_min_max(chart_x, _sensor.mT2LSB(ranges.x_mT));
                                update_chart_Y_min_max(chart_y, _sensor.mT2LSB(ranges.y_mT));
                                update_chart_Y_min_max(chart_z, _sensor.mT2LSB(ranges.z_mT));
                            }
                            else
                            {
                                update_chart_Y_min_max(chart_x, ranges.x_mT);
                                update_chart_Y_min_max(chart_y, ranges.y_mT);
                                update_chart_Y_min_max(chart_z, ranges.z_mT);
                            }
                        }
                        else
                        {
                            // Without custom ranges, all three axes share the sensor's linear
                            // range in the current unit.
                            double limit = (chart_units == Units.LSB) ? _sensor.linear_range_LSB : _sensor.linear_range_mT;
                            update_chart_Y_min_max(chart_x, limit);
                            update_chart_Y_min_max(chart_y, limit);
                            update_chart_Y_min_max(chart_z, limit);
                        }
                    }

                    // Y axis: display in LSB or mT, and adjust range if value is too big or small...
                    if (chart_units == Units.LSB)
                    {
                        // Update the data
                        series_x.Values.Add((double)d.x_LSB);
                        series_y.Values.Add((double)d.y_LSB);
                        series_z.Values.Add((double)d.z_LSB);

                        // The base range is the axis's custom range or the sensor's linear range,
                        // both in LSB here, and the growth step is 10 mT in LSB.
                        adjust_axis_range(chart_x, d.x_LSB, _sensor.mT2LSB(RANGE_ADJUST_STEP_mT),
                            ranges.use_custom ? _sensor.mT2LSB(ranges.x_mT) : _sensor.linear_range_LSB, 
                            ref points_below_max_count_x);

                        adjust_axis_range(chart_y, d.y_LSB, _sensor.mT2LSB(RANGE_ADJUST_STEP_mT),
                            ranges.use_custom ? _sensor.mT2LSB(ranges.y_mT) : _sensor.linear_range_LSB,
                            ref points_below_max_count_y);

                        adjust_axis_range(chart_z, d.z_LSB, _sensor.mT2LSB(RANGE_ADJUST_STEP_mT),
                            ranges.use_custom ? _sensor.mT2LSB(ranges.z_mT) : _sensor.linear_range_LSB,
                            ref points_below_max_count_z);
                    }
                    else
                    {
                        // Update the data
                        series_x.Values.Add((double)d.x_mT);
                        series_y.Values.Add((double)d.y_mT);
                        series_z.Values.Add((double)d.z_mT);

                        // Y axis
                        adjust_axis_range(chart_x, d.x_mT, RANGE_ADJUST_STEP_mT,
                            ranges.use_custom ? ranges.x_mT : _sensor.linear_range_mT,
                            ref points_below_max_count_x);

                        adjust_axis_range(chart_y, d.y_mT, RANGE_ADJUST_STEP_mT,
                            ranges.use_custom ? ranges.y_mT : _sensor.linear_range_mT,
                            ref points_below_max_count_y);

                        adjust_axis_range(chart_z, d.z_mT, RANGE_ADJUST_STEP_mT,
                            ranges.use_custom ? ranges.z_mT : _sensor.linear_range_mT,
                            ref points_below_max_count_z);
                    }

                    chart_x.UpdaterState = UpdaterState.Running;
                });
            }
            // X axis: Update label
            if (watch_labels_update.ElapsedMilliseconds > 500)
            {
                // Restarting before the update means the labels show only the frame that arrives
                // once 500 ms have passed; frames in between are not shown.
                watch_labels_update.Restart();
                this.Dispatcher.Invoke(() =>
                {
                    if (chart_units == Units.LSB)
                    {
                        // "{0,4:0}" right-aligns a whole number in four characters, so 37 becomes
                        // "(  37 LSB)".
                        this.tb_x.Text = string.Format("({0,4:0} LSB)", d.x_LSB);
                        this.tb_y.Text = string.Format("({0,4:0} LSB)", d.y_LSB);
                        this.tb_z.Text = string.Format("({0,4:0} LSB)", d.z_LSB);
                    }
                    else
                    {
                        // Two decimals, padded to four characters, so 1.5 becomes "(1.50mT)".
                        this.tb_x.Text = string.Format("({0,4:0.00}mT)", d.x_mT);
                        this.tb_y.Text = string.Format("({0,4:0.00}mT)", d.y_mT);
                        this.tb_z.Text = string.Format("({0,4:0.00}mT)", d.z_mT);
                    }
                });
            }
            // Logging
            if (logging_on)
            {
                // A struct filled field by field, so AddLast stores a copy; frames are logged
                // whether or not they were plotted, together with the sensor mode at that moment.
                GUI_TLx493D.DataStructs.LoggingFrame_Chart lf;
                lf.x_mT = d.x_mT;
                lf.y_mT = d.y_mT;
                lf.z_mT = d.z_mT;
                lf.x_LSB = d.x_LSB;
                lf.y_LSB = d.y_LSB;
                lf.z_LSB = d.z_LSB;
                lf.temp_C = d.temp_C;
                lf.mode = _sensor.mode;
                // The list keeps growing until btn_clear_Click empties it.
                _logging_data.frames.AddLast(lf);
            }
        }

        /// <summary>
        /// Helper method to change the y range of the chart diagrams programmatically.
        /// Q: What is the meaning of the <param name="value"> input variable?
        /// A: The value is the upper limit of the Y-Chart axis, hence, we assume a Y-Chart levels:
        /// -value < SENSOR VALUES < +value
        /// </summary>
        /// <param name="value"></param>
        private void update_chart_Y_min_max(CartesianChart chart, double value)
        {
            // Flooring keeps the limits whole: 130.7 gives an axis of -130..130 with a separator
            // step of 65, so gridlines fall at -130, -65, 0, 65 and 130.
            value = Math.Floor(value);
            chart.AxisY[0].MaxValue = value;
            chart.AxisY[0].MinValue = -value;
            chart.AxisY[0].Unit = value / 2;
            chart.AxisY[0].Separator.Step = value / 2;
        }

        public void accept_parameter(string name, object value)
        {
            // Update our copy of the param dictionary
            if (!_params.ContainsKey(name))
            {
                // Only the first value for each name is stored; later values skip the dictionary
                // but are still handled by the switch below.
                _params.Add(name, value);
            }
            //
            // Having the sensor instance available is important to get the read_enabled state
            // and for starting readout
            //
            switch (name)
            {
                case "readout":
                    this.readout_on = (bool)value;
                    // The readout state takes part in enabling the view, save and clear buttons.
                    update_log_controls();
                    break;

                case "sensor":
                    // The casts throw if a parameter arrives with the wrong type.
                    this._sensor = (TLx493D)value;
                    break;

                case "buffer":
                    this._buffer = (CircularBufferPacket)value;
                    break;

                case "sensor_range":
                    // The value itself is unused; update_units rereads the sensor's linear ranges
                    // and clears the plotted data.
                    update_units();
                    break;

                default:
                    break;
            }
        }

        public void on_open()
        {
            // Needs _sensor unless custom ranges are on and the unit is mT.
            update_charts_Y_labels();
        }

        /// <summary>
        /// Sets the Y limits of all three charts from the custom ranges or the sensor's linear
        /// range in the current unit, applied at once instead of waiting for a range change in
        /// accept_data.
        /// </summary>
        private void update_charts_Y_labels()
        {
            double upperY_x;
            double upperY_y;
            double upperY_z;
            if (ranges.use_custom)
            {
                upperY_x = (chart_units == Units.mT) ? ranges.x_mT : _sensor.mT2LSB(ranges.x_mT);
                upperY_y = (chart_units == Units.mT) ? ranges.y_mT : _sensor.mT2LSB(ranges.y_mT);
                upperY_z = (chart_units == Units.mT) ? ranges.z_mT : _sensor.mT2LSB(ranges.z_mT);
            }
            else
            {
                double limit = chart_units == Units.mT ? _sensor.linear_range_mT : _sensor.linear_range_LSB;
                upperY_x = limit;
                upperY_y = limit;
                upperY_z = limit;
            } 

            update_chart_Y_min_max(chart_x, upperY_x);
            update_chart_Y_min_max(chart_y, upperY_y);
            update_chart_Y_min_max(chart_z, upperY_z);
        }

        /// <summary>
        /// Toggle logging mode
        /// </summary>
        private void tb_logging_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; comparing with true treats null as unchecked.
            logging_on = tbtn_logging.IsChecked == true;

            // Update the GUI according to the state
            tbtn_logging.Content = logging_on ? "[Logging]" : "Logging";
            // The buffer flag follows the toggle, so it is set only while logging is on.
            _buffer.RiseDataDropped = tbtn_logging.IsChecked == true;
            update_log_controls();
        }

        /// <summary>
        /// Display a popup window showing the logged data in LoggingView
        /// </summary>
        private void btn_view_Click(object sender, RoutedEventArgs e)
        {
            // The view gets the save factory so it can open the same save dialog as the save
            // button.
            var view = new Dialogs.ViewLoggingView();
            view.factory_win_save = factory_win_save;
            view.set_data(_logging_data);

            // Sized to this control's current size; Icon requires Application.Current.MainWindow
            // to exist.
            var win = new Window()
            {
                Width = this.ActualWidth,
                Height = this.ActualHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Title = "View Logged Data",
                Icon = Application.Current.MainWindow.Icon,
                Content = view
            };
            win.ShowDialog();
        }


        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            factory_win_save().ShowDialog();
        }

        private void btn_clear_Click(object sender, RoutedEventArgs e)
        {

            // Refreshing the controls disables view, save and clear now that no frames remain.
            _logging_data.frames.Clear();
            update_log_controls();
        }

        private void btn_help_Click(object sender, RoutedEventArgs e)
        {
            var view = new Dialogs.ViewLoggingHelp();
            var win = new Window()
            {
                Width = 600,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Help: Chart View",
                Content = view
            };
            win.ShowDialog();
        }

        private void btn_switch_units_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between the two units; update_units then rebuilds the charts for the new
            // one.
            chart_units = chart_units == Units.mT ? Units.LSB : Units.mT;
            update_units();
        }

        private void update_units()
        {
            // Display in mT or LSB
            string unit = chart_units == Units.LSB ? "LSB" : "mT";

            CartesianChart[] charts = new CartesianChart[]
            {
                chart_x, chart_y, chart_z
            };
            foreach (CartesianChart chart in charts)
            {
                chart.UpdaterState = UpdaterState.Paused;
                // Values are cleared so samples in the old unit are never plotted on the same axis
                // as new ones; the sliding window refills from empty.
                chart.Series[0].Values.Clear();
                chart.AxisY[0].Title = "Value " + unit;
                chart.UpdaterState = UpdaterState.Running;
            }
            ((LineSeries)chart_x.Series[0]).Title = "X[" + unit + "]";
            ((LineSeries)chart_y.Series[0]).Title = "Y[" + unit + "]";
            ((LineSeries)chart_z.Series[0]).Title = "Z[" + unit + "]";

            // Recomputes the limits before the sections below are placed, using the new unit.
            update_charts_Y_labels();

            // Show actual ranges on Y axis
            double range = chart_units == Units.LSB ? _sensor.linear_range_LSB : _sensor.linear_range_mT;
            // The shaded nonlinear sections always sit at plus and minus the sensor's linear
            // range, whether or not custom ranges are active.
            section_x_nonlin_upper.Value = range;
            section_x_nonlin_lower.Value = -range;
            section_y_nonlin_upper.Value = range;
            section_y_nonlin_lower.Value = -range;
            section_z_nonlin_upper.Value = range;
            section_z_nonlin_lower.Value = -range;

            // Display zeros with unit
            String zero = "0 " + unit;
            tb_x.Text = zero;
            tb_y.Text = zero;
            tb_z.Text = zero;

            // Update button content
            btn_switch_units.Content = "Show " + (chart_units == Units.LSB ? "mT" : "LSB");
        }

        private void update_log_controls()
        {
            // Frames must exist, and logging or readout must be off, so these buttons are disabled
            // while frames are still being recorded.
            bool state = _logging_data.frames.Count > 0 && (!logging_on || !readout_on);
            tbtn_logging.IsEnabled = true;
            btn_view.IsEnabled = state;
            btn_save.IsEnabled = state;
            btn_clear.IsEnabled = state;
        }

        /// <summary>
        /// Builds a new save window on each call; the view, save and help buttons all go through
        /// here or show it with ShowDialog.
        /// </summary>
        private Window factory_win_save()
        {
            // Here we create a recipient dialog window to display the "view".
            // This avoids using a nested user controls
            var win = new Window()
            {
                Width = 300,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Save Log to File",
                Icon = Application.Current.MainWindow.Icon
            };
            // Get a string reference to the sensor we pass into data collection
            _logging_data.sensor_name = _sensor.ToString();

            // The save view gets the same logging data object that accept_data appends frames to.
            var view = new Dialogs.ViewLoggingSaveFile();
            view.logging_data = _logging_data;
            win.Content = view;
            return win;
        }

        public void on_close()
        {
        }

        private void btn_settings_Click(object sender, RoutedEventArgs e)
        {
            // ranges goes to the settings window itself; if it is changed there, accept_data
            // applies the new limits on the next plotted frame, when old_ranges no longer matches.
            var win = new WinSettings(ranges, _sensor)
            {
                Icon = Application.Current.MainWindow.Icon
            };
            win.ShowDialog();
        }
    }
}
