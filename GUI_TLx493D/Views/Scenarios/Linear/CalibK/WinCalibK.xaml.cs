/*
 * Runs a four-step wizard that samples two field components at a zero, a half and a max position
 * and then shows the K calibration result. set_sample keeps the latest reading pair under a lock,
 * and each Sample click copies that pair into the current step's fields before set_state moves on.
 * After the max sample, view_result.set_readings computes K, and Ok packs it into ResultK and sets
 * DialogResult. In the non-standard setup, a chart of reference curves with marker lines guides
 * placement and the half distance is typed in; otherwise pictures of a slider at 0, 5 and 10 mm
 * are shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using GUI_TLx493D.Views.Scenarios.Linear.NoCalib;

namespace GUI_TLx493D.Views.Scenarios.Linear.CalibK {

    /// <summary>
    /// Interaction logic for WinCalibK.xaml
    /// </summary>
    public partial class WinCalibK : Window {

        public SeriesCollection series_collect { get; set; }

        /// <summary>
        /// Latest reading pair from set_sample, guarded by sample_lock so a Sample click never
        /// copies B0 from one reading and B1 from another.
        /// </summary>
        private double B0_sampled = 1d;
        private double B1_sampled;
        private readonly object sample_lock = new object();
        private enum _State {
            SAMPLE_ZERO,
            SAMPLE_HALF,
            SAMPLE_MAX,
            RESULT
        }
        /// <summary>
        /// Readings captured by the Sample button at each step and later passed to view_result in
        /// this order.
        /// </summary>
        private double B0_zero;
        private double B1_zero;
        private double B0_half;
        private double B1_half;
        private double B0_max;
        private double B1_max;
        private Series series_B0;
        private Series series_B1;
        private Series series_line;
        private Series series_line2;
        private _State state;
        /// <summary>
        /// K returned by view_result; null when the samples were rejected.
        /// </summary>
        private double? result_k_tmp;
        /// <summary>
        /// Set when the window is closed with Ok: an object holding K on success, null otherwise.
        /// </summary>
        public ViewLinear.CalibKData ResultK;
        private bool nonstd_setup;
        const double DEFAULT_SAMPLE_DIST_HALF = 5d;
        /// <summary>
        /// Number of points on each reference curve, spread evenly from −180° to 180°.
        /// </summary>
        const int points = 9;
        const int zero_padding = 0;
        private double sample_distance;
        private char B0_name;
        private char B1_name;
        private readonly Image img_hint_zero = new Image();
        private readonly Image img_hint_half = new Image();
        private readonly Image img_hint_max = new Image();

        /// <summary>
        /// Starts in SAMPLE_ZERO, the enum's default, with the non-standard setup selected; the
        /// set_state call at the end applies that state to the controls.
        /// </summary>
        public WinCalibK(LinearConfig calib, char B0_name, char B1_name) {

            InitializeComponent();
            this.B0_name = B0_name;
            this.B1_name = B1_name;

            img_hint_zero.Source = new BitmapImage(new Uri("pack://application:,,,/GUI_TLx493D;component/Assets/images/views/LinearSlider/slider_0mm.png"));
            img_hint_half.Source = new BitmapImage(new Uri("pack://application:,,,/GUI_TLx493D;component/Assets/images/views/LinearSlider/slider_5mm.png"));
            img_hint_max.Source = new BitmapImage(new Uri("pack://application:,,,/GUI_TLx493D;component/Assets/images/views/LinearSlider/slider_10mm.png"));

            series_B0 = factory_series($"B{B0_name}", Brushes.Blue);
            series_B1 = factory_series($"B{B1_name}", Brushes.Green);
            series_line = factory_series("sample", Brushes.Orange);
            // series_line2 is created here but only joins the chart in the SAMPLE_HALF step.
            series_line2 = factory_series("sample2", Brushes.Orange);

            CartesianMapper<Point> mapper = Mappers.Xy<Point>()
                .X(p => p.X)
                .Y(p => p.Y);

            series_collect = new SeriesCollection(mapper);

            series_collect.Add(series_B0);
            series_collect.Add(series_B1);
            series_collect.Add(series_line);

            chart.UpdaterState = UpdaterState.Paused;
            // With 9 points the step is 45°, so x runs −180, −135 … 180. B0 follows a sine in
            // −1..1 and B1 a cosine halved and lifted into 0..1; these are the curves the marker
            // lines are drawn against.
            for (int idx = 0; idx < points; idx++) {
                double angle = -Math.PI + idx * 2 * Math.PI / (points - 1);
                series_B0.Values.Add(new Point(angle * 180 / Math.PI, Math.Sin(angle)));
                series_B1.Values.Add(new Point(angle * 180 / Math.PI, (Math.Cos(angle) / 2d) + 0.5));
            }
            chart.UpdaterState = UpdaterState.Running;

            view_values.B0_name = B0_name;
            view_values.B1_name = B1_name;
            nonstd_setup = true;
            DataContext = this;
            set_state(state);
        }

        /// <summary>
        /// Forwards the reading to the live display, then stores it for the next Sample click.
        /// </summary>
        public void set_sample(double B0, double B1) {
            view_values.accept_data(B0, B1);
            lock (sample_lock) {
                this.B0_sampled = B0;
                this.B1_sampled = B1;
            }
        }

        private LineSeries factory_series(string title, Brush stroke) {
            LineSeries series = new LineSeries();
            series.Title = title;
            series.Values = new ChartValues<Point>();
            series.Fill = Brushes.Transparent;
            series.PointGeometry = null;
            series.Stroke = stroke;
            series.LineSmoothness = 1d;
            return series;
        }

        /// <summary>
        /// Updates hints, markers and control visibility for the given state, and only then records
        /// it in this.state, so callers may pass the current state just to refresh the UI.
        /// </summary>
        private void set_state(_State state) {
            if (nonstd_setup) {
                switch (state) {
                    case _State.SAMPLE_ZERO:
                        series_line.Values.Clear();
                        series_line.Values.Add(new Point(0d, -1.05));
                        series_line.Values.Add(new Point(0d, 1.05));
                        if (series_collect.Contains(series_line2)) {
                            series_collect.Remove(series_line2);
                        }
                        tb_hint.Text = $"Center the magnet over the sensor and press Sample.";
                        break;
                    case _State.SAMPLE_HALF:
                        // The handler is detached while the default is written so it does not run
                        // for this text; sample_distance is set directly below.
                        tbox_d.TextChanged -= tbox_d_TextChanged;
                        tbox_d.Text = $"{DEFAULT_SAMPLE_DIST_HALF,6:F2}";
                        tbox_d.TextChanged += tbox_d_TextChanged;
                        sample_distance = DEFAULT_SAMPLE_DIST_HALF;
                        series_line.Values.Clear();
                        // Two markers sit at +90° and −90° (180 / 2 is the integer 90); the user
                        // matches either one and gives the typed distance a sign to say which.
                        series_line.Values.Add(new Point(180 / 2, -1.05));
                        series_line.Values.Add(new Point(180 / 2, 1.05));
                        if (!series_collect.Contains(series_line2)) {
                            series_collect.Add(series_line2);
                        }
                        series_line2.Values.Clear();
                        series_line2.Values.Add(new Point(-180 / 2, -1.05));
                        series_line2.Values.Add(new Point(-180 / 2, 1.05));
                        tb_hint.Text = $"Place the magnet such that the B{B0_name} and B{B1_name} values are equal to the ones indicated by either marker.";
                        tb_hint2.Text = $"Please enter slider distance from center[mm]: ";
                        tb_hint3.Text = $"(Negative distance for negative Atan2 value)";
                        break;
                    case _State.SAMPLE_MAX:
                        series_line.Values.Clear();
                        // The max marker sits at ±179° on the same side as the typed half
                        // distance, and the hint asks for twice that distance.
                        if (sample_distance > 0) {
                            series_line.Values.Add(new Point(179, -1.05));
                            series_line.Values.Add(new Point(179, 1.05));
                        }
                        else {
                            series_line.Values.Add(new Point(-179, -1.05));
                            series_line.Values.Add(new Point(-179, 1.05));
                        }
                        if (series_collect.Contains(series_line2)) {
                            series_collect.Remove(series_line2);
                        }
                        tb_hint.Inlines.Clear();
                        tb_hint.Inlines.Add($"Place the slider at {sample_distance * 2}mm from center.");
                        tb_hint.Inlines.Add(new LineBreak());
                        tb_hint.Inlines.Add("(Negative distance for negative Atan2 value)");
                        tb_hint2.Text = null;
                        tb_hint3.Text = null;
                        break;
                }
            } else {
                switch (state) {
                    case _State.SAMPLE_ZERO:
                        img_hint_holder.Children.Clear();
                        img_hint_holder.Children.Add(img_hint_zero);
                        tb_hint.Inlines.Clear();
                        tb_hint.Inlines.Add("Place the slider at the 0mm marker and press ");
                        tb_hint.Inlines.Add(new Italic(new Run("Sample")));
                        tb_hint.Inlines.Add(new Run("."));
                        break;
                    case _State.SAMPLE_HALF:
                        img_hint_holder.Children.Clear();
                        img_hint_holder.Children.Add(img_hint_half);
                        tb_hint.Inlines.Clear();
                        tb_hint.Inlines.Add("Place the slider at the 5mm marker and press ");
                        tb_hint.Inlines.Add(new Italic(new Run("Sample")));
                        tb_hint.Inlines.Add(new Run("."));
                        break;
                    case _State.SAMPLE_MAX:
                        img_hint_holder.Children.Clear();
                        img_hint_holder.Children.Add(img_hint_max);
                        tb_hint.Inlines.Clear();
                        tb_hint.Inlines.Add("Place the slider at the 10mm marker and press ");
                        tb_hint.Inlines.Add(new Italic(new Run("Sample")));
                        tb_hint.Inlines.Add(new Run("."));
                        break;
                }
            }
            // Shows K with two decimals alongside the formula it applies to.
            if (state == _State.RESULT) {
                tb_hint2.Text = $"K={$"{result_k_tmp:0.00}"} in ATAN2({B0_name.ToString()} * K, {B1_name.ToString()})";
                tb_hint3.Text = null;
            }

            // The distance box shows only in the non-standard SAMPLE_HALF step. Reset is disabled
            // only in the first step, and the main button reads Ok only in RESULT.
            view_values.Visibility = state != _State.RESULT ? Visibility.Visible : Visibility.Collapsed;
            tbox_d.Visibility = (state == _State.SAMPLE_HALF && nonstd_setup) ? Visibility.Visible : Visibility.Hidden;
            tb_hint2_3.Visibility = ((nonstd_setup && (state == _State.SAMPLE_HALF || state == _State.SAMPLE_MAX)) || state == _State.RESULT)
                                       ? Visibility.Visible
                                       : Visibility.Hidden;
            chart.Visibility = nonstd_setup ? Visibility.Visible : Visibility.Hidden;
            img_hint_holder.Visibility = state != _State.RESULT ? Visibility.Visible : Visibility.Hidden;
            tb_hint.Visibility = state != _State.RESULT ? Visibility.Visible : Visibility.Hidden;
            view_result.Visibility = state == _State.RESULT ? Visibility.Visible : Visibility.Hidden;

            stackpanel_hint2.HorizontalAlignment = state == _State.RESULT ? HorizontalAlignment.Center : HorizontalAlignment.Left;

            btn_reset.IsEnabled = state != _State.SAMPLE_ZERO;
            btn_continue.Content = state == _State.RESULT ? "Ok" : "Sample";
            this.state = state;
        }

        /// <summary>
        /// Re-applies the current state so the UI switches mode without discarding samples already
        /// taken.
        /// </summary>
        private void cb_nonstd_setup_Click(object sender, RoutedEventArgs e) {
            nonstd_setup = cb_nonstd_setup.IsChecked == true;
            set_state(state);
        }

        /// <summary>
        /// Parses the box into value. Empty text gives 0, a lone '-' keeps the old value so a
        /// negative number can be typed, and unparsable text is reverted to the last value with the
        /// caret at the end. E.g. typing '12a' after '12' restores '12'; setting Text raises
        /// TextChanged again, which then parses cleanly.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value) {
            string tmp = tbox.Text.Trim(' ');
            double tmp2;

            if (tmp == "") {
                value = 0;
                return;
            } else if (tmp == "-") {
                return;
            } else if (!double.TryParse(tmp, out tmp2)) {
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;
                return;
            } else {
                value = tmp2;
            }
        }

        private void tbox_d_TextChanged(object sender, TextChangedEventArgs e) {
            tbox_handle_TextChanged(tbox_d, ref sample_distance);
        }

        /// <summary>
        /// Shows 0 for an empty box, matching the value stored when it was emptied.
        /// </summary>
        private void tbox_d_LostFocus(object sender, RoutedEventArgs e) {
            if (tbox_d.Text == "") {
                tbox_d.Text = "0";
            }
        }

        /// <summary>
        /// Returns to the first step; earlier samples stay in the fields until they are retaken.
        /// </summary>
        private void btn_reset_Click(object sender, RoutedEventArgs e) {
            set_state(_State.SAMPLE_ZERO);
        }

        /// <summary>
        /// Each Sample click copies the latest pair, under the lock, into the current step's fields
        /// and advances.
        /// </summary>
        private void btn_continue_Click(object sender, RoutedEventArgs e) {
            switch (state) {
                case _State.SAMPLE_ZERO:
                    lock (sample_lock) {
                        B0_zero = B0_sampled;
                        B1_zero = B1_sampled;
                    }
                    set_state(_State.SAMPLE_HALF);
                    break;

                case _State.SAMPLE_HALF:
                    lock (sample_lock) {
                        B0_half = B0_sampled;
                        B1_half = B1_sampled;
                    }
                    set_state(_State.SAMPLE_MAX);
                    break;

                case _State.SAMPLE_MAX:
                    lock (sample_lock) {
                        B0_max = B0_sampled;
                        B1_max = B1_sampled;
                    }
                    // The distance passed is 20, so the result chart places the samples at 0, 10
                    // and 20.
                    result_k_tmp = view_result.set_readings(new double[] { B0_zero, B0_half, B0_max },
                                                            new double[] { B1_zero, B1_half, B1_max }, 20d);
                    set_state(_State.RESULT);
                    break;

                case _State.RESULT:
                    if (result_k_tmp != null) {
                        ResultK = new ViewLinear.CalibKData();
                        ResultK.k = result_k_tmp.Value;
                        // Angles are in radians with B0 scaled by K. The distance recorded for the
                        // half sample is the typed one in the non-standard setup, and 5 otherwise.
                        ResultK.atank_at_0 = Math.Atan2(result_k_tmp.Value * B0_zero, B1_zero);
                        ResultK.atank_at_d = Math.Atan2(result_k_tmp.Value * B0_half, B1_half);
                        ResultK.atank_sampled_at_d = nonstd_setup ? sample_distance : DEFAULT_SAMPLE_DIST_HALF;
                        DialogResult = true;
                    } else {
                        // A rejected K closes the window with DialogResult false and no ResultK.
                        this.ResultK = null;
                        DialogResult = false;
                    }
                    Close();
                    break;
            }
        }

        private void btn_close_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
