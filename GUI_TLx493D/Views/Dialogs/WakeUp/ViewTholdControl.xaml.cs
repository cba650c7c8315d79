/*
 * Edits the wake-up thresholds of one axis. Two sliders set the lower and upper limits in LSB,
 * text boxes show them and the window width in mT, and a chart plots recent measured values with
 * both thresholds as dashed lines. init must supply the sensor before any slider handler runs,
 * because the handlers convert LSB to mT through it. Each slider handler keeps lower ≤ upper and a
 * gap of at most SLIDER_MAX_LSB. It then refreshes the text, the stored LSB value and the
 * threshold line, and calls setNowBeginDelegate. Wheel steps call setDelayDelegate, and releasing
 * the mouse calls setNowEndDelegate.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RALVEREL.DataStructs;
using RALVEREL.Sensor;
using GUI_TLx493D.DataStructs;
using LiveCharts;
using LiveCharts.Wpf;

namespace GUI_TLx493D.Views.Dialogs.WakeUp
{
    public partial class ViewTholdControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Slider range in LSB: -2048 up to 2046.
        /// </summary>
        private const double SLIDER_MIN_LSB = -2048;
        private const double SLIDER_MAX_LSB = 2046;
        private const short SLIDER_WIN_MAX_LSB = 2046;

        /// <summary>
        /// Step for slider ticks and for each mouse-wheel notch; set_config sets it from the sensor
        /// mode.
        /// </summary>
        private double tick_frequency = 16;
        private readonly Brush GROUP_BOX_BRUSH_HIGHLIGHT = Brushes.Green;
        private readonly Brush GROUP_BOX_BRUSH_NO_HIGHLIGHT = Brushes.DarkGray;

        private Int16 value_low_LSB = 0;
        private Int16 value_up_LSB = 0;

        public ViewTholdControl()
        {
            InitializeComponent();

            series_values = new LineSeries
            {
                Title = "X [mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Red
            };
            // Plotted against X axis index 1, not the value series' axis, so its two equal points
            // form a line across the chart.
            series_thold_up = new LineSeries
            {
                Title = "Thold Upper[mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.LightBlue,
                ScalesXAt = 1,
                StrokeDashArray = new DoubleCollection() { 2 }
            };
            series_thold_low = new LineSeries
            {
                Title = "Thold Lower[mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.LightCoral,
                ScalesXAt = 1,
                StrokeDashArray = new DoubleCollection() { 2 }
            };

            series_col = new SeriesCollection
            {
                series_values,
                series_thold_up,
                series_thold_low
            };

            chart.DisableAnimations = true;

            slider_low.Minimum = SLIDER_MIN_LSB;
            slider_low.Maximum = SLIDER_MAX_LSB;
            slider_up.Minimum = SLIDER_MIN_LSB;
            slider_up.Maximum = SLIDER_MAX_LSB;

            DataContext = this;
        }

        public void accept_point_mT(double value_mT)
        {
            // Pausing the updater lets the removal and the addition be drawn as one update.
            chart.UpdaterState = UpdaterState.Paused;
            // Once 100 points are plotted, the oldest is dropped before each new one is added, so
            // at most 100 are shown.
            if (series_values.Values.Count >= 100)
            {
                series_values.Values.RemoveAt(0);
            }
            series_values.Values.Add(value_mT);
            chart.UpdaterState = UpdaterState.Running;
        }

        public void set_config(string series_name, Brush series_color, TLx493D sensor)
        {
            this.series_values.Title = series_name + "[mT]";
            this.series_values.Stroke = series_color;
            this.group_box.Header = series_name;
            // FAST mode steps 16 LSB per tick; every other mode steps 2.
            tick_frequency = sensor.mode == TLx493D.Mode.FAST ? 16 : 2;
            slider_low.TickFrequency = tick_frequency;
            slider_up.TickFrequency = tick_frequency;
        }

        private TLx493D sensor = null;

        private LineSeries series_values;
        private LineSeries series_thold_up;
        private LineSeries series_thold_low;

        public bool highlight
        {
            get { return _highlight; }
            set
            {
                _highlight = value;
                group_box.BorderBrush = _highlight ? GROUP_BOX_BRUSH_HIGHLIGHT : GROUP_BOX_BRUSH_NO_HIGHLIGHT;
            }
        }

        private SeriesCollection _series_col;
        private bool _highlight;

        public event PropertyChangedEventHandler PropertyChanged;

        public SeriesCollection series_col
        {
            get { return _series_col; }
            set
            {
                _series_col = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("series_col_x"));
            }
        }

        public Action setDelayDelegate { get; set; }
        public Action setNowBeginDelegate { get; set; }
        public Action setNowEndDelegate { get; set; }

        /// <summary>
        /// Last lower limit stored by init or by the lower slider's handler.
        /// </summary>
        public Int16 lower_LSB { get { return value_low_LSB; } }
        public Int16 upper_LSB { get { return value_up_LSB; } }

        /// <summary>
        /// The handlers are called directly afterwards because setting Value raises ValueChanged
        /// only when the value changes, and the text and lines must be refreshed in every case. The
        /// handlers do not read sender or e, so passing null is harmless.
        /// </summary>
        public void init(short value_low_LSB, short value_up_LSB, TLx493D sensor)
        {
            this.value_low_LSB = value_low_LSB;
            this.value_up_LSB = value_up_LSB;

            this.sensor = sensor;

            // set LSB
            slider_up.Value = value_up_LSB;
            slider_low.Value = value_low_LSB;

            // set mT
            slider_up_ValueChanged(null, null);
            slider_low_ValueChanged(null, null);
        }

        public void refresh_values_mT()
        {
            // set mT
            slider_low_ValueChanged(null, null);
            slider_up_ValueChanged(null, null);

            if (setNowEndDelegate != null)
                setNowEndDelegate();
        }

        /// <summary>
        /// Example: upper at 1000 and lower dragged to -1500 gives a gap of 2500, which exceeds
        /// 2046, so upper moves to 546. Setting the other slider fires its own handler, which
        /// updates its text and line.
        /// </summary>
        private void slider_low_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (slider_up.Value < slider_low.Value)
            {
                slider_up.Value = slider_low.Value;
            }
            else if (slider_up.Value - slider_low.Value > SLIDER_MAX_LSB)
            {
                slider_up.Value = slider_low.Value + SLIDER_MAX_LSB;
            }

            // Convert.ToInt16 rounds to the nearest integer, while the window width below is
            // truncated. With lower 10.6 and upper 20.4, the stored lower limit is 11 and the
            // width is Truncate(9.8) = 9.
            tb_thold_x_low.Text = String.Format("{0,7:0.00}mT", sensor?.LSB2mT(Convert.ToInt16(slider_low.Value)));
            Int16 diff = Convert.ToInt16(Math.Truncate(slider_up.Value - slider_low.Value));
            tb_win_x.Text = String.Format("{0,6:0.00}mT ({1,4:0}LSB)", sensor.LSB2mT(diff), diff);

            value_low_LSB = Convert.ToInt16(slider_low.Value);

            chart.UpdaterState = UpdaterState.Paused;
            series_thold_low.Values.Clear();
            // Two equal points draw a flat line at the threshold.
            series_thold_low.Values.Add(sensor.LSB2mT(Convert.ToInt16(slider_low.Value)));
            series_thold_low.Values.Add(sensor.LSB2mT(Convert.ToInt16(slider_low.Value)));
            chart.UpdaterState = UpdaterState.Running;

            // Runs on every value change, including the nested and direct calls made from init and
            // refresh_values_mT.
            if (setNowBeginDelegate != null)
                setNowBeginDelegate();
        }

        private void slider_up_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (slider_low.Value > slider_up.Value)
            {
                slider_low.Value = slider_up.Value;
            }
            else if (slider_up.Value - slider_low.Value > SLIDER_MAX_LSB)
            {
                slider_low.Value = slider_up.Value - SLIDER_MAX_LSB;
            }

            tb_thold_x_up.Text = String.Format("{0,7:0.00}mT", sensor?.LSB2mT(Convert.ToInt16(slider_up.Value)));
            Int16 diff = Convert.ToInt16(Math.Truncate(slider_up.Value - slider_low.Value));
            tb_win_x.Text = String.Format("{0,6:0.00}mT ({1,4:0}LSB)", sensor.LSB2mT(diff), diff);

            value_up_LSB = Convert.ToInt16(slider_up.Value);

            chart.UpdaterState = UpdaterState.Paused;
            series_thold_up.Values.Clear();
            series_thold_up.Values.Add(sensor.LSB2mT(Convert.ToInt16(slider_up.Value)));
            series_thold_up.Values.Add(sensor.LSB2mT(Convert.ToInt16(slider_up.Value)));
            chart.UpdaterState = UpdaterState.Running;

            if (setNowBeginDelegate != null)
                setNowBeginDelegate();
        }

        private void slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var slider = (Slider)e.Source;
            // Each notch moves exactly one tick in the wheel's direction, whatever the size of
            // Delta. The result is clamped to the range, so in FAST mode 2040 plus 16 becomes
            // 2046.
            var value_new = slider.Value + Math.Sign(e.Delta) * tick_frequency;
            value_new = Math.Max(value_new, slider.Minimum);
            value_new = Math.Min(value_new, slider.Maximum);
            slider.Value = value_new;

            if (setDelayDelegate != null)
                setDelayDelegate();
        }

        private void slider_mouse_up(object sender, MouseButtonEventArgs e)
        {
            if (setNowEndDelegate != null)
                setNowEndDelegate();
        }

        /// <summary>
        /// Hides the chart and narrows the third column to half a star.
        /// </summary>
        public void set_view_compact()
        {
            this.chart.Visibility = Visibility.Collapsed;

            grid_root.ColumnDefinitions.Clear();
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
        }

        /// <summary>
        /// Shows the chart with legend and Y-axis labels and widens the third column to two stars.
        /// </summary>
        public void set_view_detailed()
        {
            this.chart.Visibility = Visibility.Visible;
            this.chart.LegendLocation = LegendLocation.Right;
            this.chart_axis_y.ShowLabels = true;
            this.chart_axis_y.Title = "Value mT";

            grid_root.ColumnDefinitions.Clear();
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.0, GridUnitType.Star) });
        }

    }
}
