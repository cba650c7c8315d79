/*
 * Shows a trigger as simulated motor speed. Each accepted frame turns the angle of the field in
 * the x–z plane into a travel of 0–16 mm, maps that linearly to 0–2400 RPM, and moves the shown
 * speed towards it by at most 40 RPM per frame. Bx, By, Bz and the distance are plotted as rolling
 * 100-point charts, whose sensor axis grows to fit. All drawing happens in one Dispatcher.Invoke
 * per frame, and results reach the XAML through notifying properties; speed_gauge_current is the
 * only value carried between frames.
 */
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using RALVEREL.Views;

using LiveCharts;
using LiveCharts.Wpf;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Trigger
{
    public partial class ViewTrigger : UserControl, IScenario, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gates whole frames; refresh_rate_labels is checked only inside an accepted frame, so the
        /// text updates no more often than the charts.
        /// </summary>
        RefreshRateData refresh_rate_scenario = new RefreshRateData(100.0);
        RefreshRateData refresh_rate_labels = new RefreshRateData(10.0);

        const int CHARTS_POINT_COUNT = 100;
        /// <summary>
        /// Distances below this many millimetres snap to 0.
        /// </summary>
        const int TO_ZERO_THOLD_MM = 1;

        public ViewTrigger()
        {
            InitializeComponent();

            gauge_speed.LabelFormatter = value => (360 == value) ? null : $"{value}";

            series_x = factory_series("Bx", Brushes.Red);
            series_y = factory_series("By", Brushes.Green);
            series_z = factory_series("Bz", Brushes.Blue);
            series_dist = factory_series("Distance", Brushes.Orange);

            // The distance axis is fixed to 0..RANGE_MM, with a separator at 8, the midpoint.
            chart_speed_axis_Y.MinValue = 0;
            chart_speed_axis_Y.MaxValue = RANGE_MM;
            chart_speed_axis_Y.Separator.Step = 8;

            series_collect_sensor = new SeriesCollection() { series_x, series_y, series_z };
            series_collect_speed = new SeriesCollection() { series_dist };

            chart_sensor.DisableAnimations =
            chart_speed.DisableAnimations = true;

            gauge_speed.DisableaAnimations = true;

            // Lets bindings resolve this control's series collections and text properties, whose
            // setters raise PropertyChanged.
            this.DataContext = this;
        }

        /// <summary>
        /// Builds an unfilled, unsmoothed line without point markers and with an empty value list,
        /// for accept_data to append to.
        /// </summary>
        private LineSeries factory_series(string title, Brush stroke)
        {
            LineSeries s = new LineSeries();
            s.Title = title;
            s.Values = new ChartValues<double>();
            s.Fill = Brushes.Transparent;
            s.PointGeometry = null;
            s.Stroke = stroke;
            s.LineSmoothness = 0;

            return s;
        }

        /// <summary>
        /// Plain fields without notification, set in the constructor before the collections that
        /// hold them are built.
        /// </summary>
        public LineSeries series_x;
        public LineSeries series_y;
        public LineSeries series_z;
        public LineSeries series_dist;

        SeriesCollection _series_collect_sensor;
        public SeriesCollection series_collect_sensor
        {
            get
            {
                return _series_collect_sensor;
            }
            set
            {
                _series_collect_sensor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(series_collect_sensor)));
            }
        }

        SeriesCollection _series_collect_speed;
        public SeriesCollection series_collect_speed
        {
            get
            {
                return _series_collect_speed;
            }
            set
            {
                _series_collect_speed = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(series_collect_speed)));
            }
        }

        string _Bx_mT;
        public string Bx_mT
        {
            get
            {
                return _Bx_mT;
            }
            set
            {
                _Bx_mT = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bx_mT)));
            }
        }

        string _By_mT;
        public string By_mT
        {
            get
            {
                return _By_mT;
            }
            set
            {
                _By_mT = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(By_mT)));
            }
        }

        string _Bz_mT;
        public string Bz_mT
        {
            get
            {
                return _Bz_mT;
            }
            set
            {
                _Bz_mT = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bz_mT)));
            }
        }

        string _distance_mm;
        public string distance_mm
        {
            get
            {
                return _distance_mm;
            }
            set
            {
                _distance_mm = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(distance_mm)));
            }
        }

        string _speed_sim_RPM;
        public string speed_sim_RPM
        {
            get
            {
                return _speed_sim_RPM;

            }
            set
            {
                _speed_sim_RPM = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(speed_sim_RPM)));
            }
        }

        const double RANGE_RPM = 2400;
        const double RANGE_MM = 16;

        public void accept_data(object data)
        {
            DataframeTLx493D df = (DataframeTLx493D)data;

            if (refresh_rate_scenario.update)
            {
                double x_mT = df.x_mT;
                double y_mT = df.y_mT;
                double z_mT = df.z_mT;

                // Multiplying both arguments by the sign of z puts the second one at or above
                // zero, so the angle stays within -π/2..π/2 whatever the z polarity; for z = 0
                // both arguments are zero and Atan2 returns 0.
                int sign = Math.Sign(z_mT);
                double dist_mm = (Math.Atan2(x_mT * sign, z_mT * sign) + 1) * 8;
                // Maps angle a to 16 - (a + 1) * 8, clamped to 0..16: a = 0 gives 8 mm, a = -1
                // gives 16 mm, and a ≥ 1 gives 0.
                dist_mm = Math.Max(0, Math.Min(RANGE_MM, RANGE_MM - dist_mm));

                if(dist_mm < TO_ZERO_THOLD_MM)
                {
                    dist_mm = 0;
                }

                // Linear in distance: 8 mm gives 1200 RPM, and 16 mm gives the full 2400.
                double speed_gauge = dist_mm / RANGE_MM * RANGE_RPM;

                // Slews the shown speed towards the target by at most GAUGE_ACC per accepted frame
                // without overshooting; going from 0 to 1200 takes 30 frames.
                if (speed_gauge >= speed_gauge_current)
                {
                    speed_gauge_current = Math.Min(speed_gauge_current + GAUGE_ACC, speed_gauge);
                }
                else
                {
                    speed_gauge_current = Math.Max(speed_gauge_current - GAUGE_ACC, speed_gauge);
                }

                Dispatcher.Invoke(
                    () =>
                    {
                        // Pausing both charts lets all four series change before they redraw.
                        chart_sensor.UpdaterState = LiveCharts.UpdaterState.Paused;
                        chart_speed.UpdaterState = LiveCharts.UpdaterState.Paused;

                        // Truncated extremes across the three axes; the larger of the top value
                        // and the magnitude of the bottom value sets a symmetric range.
                        int m1 = (int)Math.Max(Math.Max(x_mT, y_mT), z_mT);
                        int m2 = (int)Math.Min(Math.Min(x_mT, y_mT), z_mT);

                        int axis_max_abs = Math.Max(m1, Math.Abs(m2));

                        // The axis only grows: for 45 mT, the limits become ±60 ((45 / 20 + 1) *
                        // 20 with integer division) and the step becomes 22.5.
                        if (axis_max_abs > chart_sensor_axis_Y.MaxValue)
                        {
                            double step_sensor_axis = Math.Abs(axis_max_abs) / 2.0;
                            chart_sensor_axis_Y.Separator.Step = step_sensor_axis;
                            chart_sensor_axis_Y.Unit = step_sensor_axis;
                            chart_sensor_axis_Y.MaxValue = (axis_max_abs / 20 + 1) * 20;
                            chart_sensor_axis_Y.MinValue = -(axis_max_abs / 20 + 1) * 20;
                        }

                        series_x.Values.Add(x_mT);
                        series_y.Values.Add(y_mT);
                        series_z.Values.Add(z_mT);
                        series_dist.Values.Add(dist_mm);

                        // All four series get one point per frame, so checking series_x alone
                        // keeps each at 100 points by dropping the oldest.
                        if (series_x.Values.Count > CHARTS_POINT_COUNT)
                        {
                            series_x.Values.RemoveAt(0);
                            series_y.Values.RemoveAt(0);
                            series_z.Values.RemoveAt(0);
                            series_dist.Values.RemoveAt(0);
                        }

                        chart_sensor.UpdaterState = LiveCharts.UpdaterState.Running;
                        chart_speed.UpdaterState = LiveCharts.UpdaterState.Running;

                        // Text values refresh under their own gate, while the speed text and gauge
                        // below change on every accepted frame.
                        if (refresh_rate_labels.update)
                        {
                            Bx_mT = string.Format("{0,6:F1}mT", x_mT);
                            By_mT = string.Format("{0,6:F1}mT", y_mT);
                            Bz_mT = string.Format("{0,6:F1}mT", z_mT);
                            distance_mm = string.Format("{0,6:F1}mm", dist_mm);
                        }

                        speed_sim_RPM = string.Format("{0,5:0}RPM", speed_gauge_current);
                        gauge_speed.Value = speed_gauge_current;
                    }
                );
            }
        }
        
        /// <summary>
        /// Largest change in shown RPM per accepted frame.
        /// </summary>
        const double GAUGE_ACC = 40;
        /// <summary>
        /// Carried across frames as the slew's starting point; on_open resets it, so a reopened
        /// view starts at 0 RPM.
        /// </summary>
        double speed_gauge_current = 0;

        public void accept_parameter(string name, object value)
        {
        }

        public void on_open()
        {
            speed_gauge_current = 0;

        }

        public void on_close()
        {
        }

        private void btn_hint_Click(object sender, RoutedEventArgs e)
        {
            // Opens the trigger help modally with the main window's icon, blocking until it
            // closes.
            new WinTrigger() { Icon = Application.Current.MainWindow.Icon }.ShowDialog();
        }
    }
}
