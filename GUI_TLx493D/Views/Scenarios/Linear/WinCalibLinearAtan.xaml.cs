/*
 * Runs a step-by-step calibration dialog over a stream of paired readings B0 and B1 that arrive
 * through accept_data. A State field drives the steps: a swipe records the B0 extremes, then a
 * sample at zero distance, then an alignment check at distance d, and, when linear is false, a
 * sample at 2d from which view_atan2_k_result fits a K factor. next_state first runs
 * handle_state_exit for the step being left, which turns its raw readings into atan2 angles. It
 * then advances the state and calls handle_state_enter and update_gui. OK copies the results into
 * ResultConfig or ResultK and closes with DialogResult true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RALVEREL.Misc;

namespace GUI_TLx493D.Views.Scenarios.Linear
{
    /// <summary>
    /// Interaction logic for WinCalibLinearAtan.xaml
    /// </summary>
    public partial class WinCalibLinearAtan : Window
    {
        /// <summary>
        /// Steps in order. The linear path goes from SAMPLE_AT_D straight to COMPLETE and skips
        /// SAMPLE_AT_D2.
        /// </summary>
        enum State
        {
            SWIPE,
            SAMPLE_AT_0,
            SAMPLE_AT_D,
            SAMPLE_AT_D2,
            COMPLETE
        }

        State state;
        bool linear;
        LinearConfig result_config;
        LinearConfig.LinearConfigPublic config;

        /// <summary>
        /// Running B0 extremes of the swipe, each paired with the B1 read at the same moment. Both
        /// extremes restart at 0 on each entry to SWIPE.
        /// </summary>
        double swipe_b0_min;
        double swipe_b0_max;
        double swipe_b1_at_min;
        double swipe_b1_at_max;
        /// <summary>
        /// Reading at distance d: the swipe extreme with the larger B0 magnitude, chosen when SWIPE
        /// is left.
        /// </summary>
        double b0_at_d;
        double b1_at_d;
        double atan2_at_d;

        /// <summary>
        /// Armed by a Sample click on the UI thread and cleared by the next reading in accept_data,
        /// which may run on another thread, hence volatile.
        /// </summary>
        volatile bool sampling = false;
        double b0_at_0;
        double b1_at_0;
        double atan2_at_0;

        /// <summary>
        /// Sampling distance; starts from the config's atan2_sampled_at_d, then follows the
        /// distance text box.
        /// </summary>
        double d;

        double b0_at_d2;
        double b1_at_d2;
        double atan2_at_d2;

        bool initialized;

        /// <summary>
        /// Set only by OK in K mode, as ResultConfig is set only in linear mode; both stay null
        /// otherwise.
        /// </summary>
        ViewLinear.CalibKData result_k;
        double k;
        /// <summary>
        /// Null when the fit in view_atan2_k_result gave no K; k then keeps its earlier value.
        /// </summary>
        double? result_atan2_k;

        /// <summary>
        /// Cleared only when the K fit fails, which makes next_state restart from SWIPE.
        /// </summary>
        bool success;

        public char B0_name {get;set;} = '0';
        public char B1_name {get;set;} = '1';

        /// <summary>
        /// The config is copied, so the caller's object is untouched until OK builds a new one. The
        /// distance text is set before initialized is true, so its TextChanged handler skips
        /// parsing and d is assigned directly.
        /// </summary>
        public WinCalibLinearAtan(LinearConfig config, bool linear, char B0_name, char B1_name)
        {
            InitializeComponent();
            this.linear   = linear;
            this.B0_name  = B0_name;
            this.B1_name  = B1_name;
            this.config   = config.CloneData();
            Title = linear ? "Linear Calibration" : "Atan2 K Calibration";
            tb_calib_title.Text = linear ? "Calibration Linear" : "Calibration Atan2 K";
            tbox_sample_at_d_distance.Text = string.Format("{0:F1}", config.atan2_sampled_at_d);
            d = config.atan2_sampled_at_d;
            border_sample_at_2d.Visibility = linear ? Visibility.Visible : Visibility.Collapsed;
            calib_reset();
            DataContext = this;
            initialized = true;
        }

        public LinearConfig ResultConfig { get { return result_config; } }

        public ViewLinear.CalibKData ResultK { get { return result_k; } }

        /// <summary>
        /// Throttles display refreshes: readings are still processed when rrate.update is false,
        /// and only the text boxes skip the update.
        /// </summary>
        readonly RefreshRateData rrate = new RefreshRateData(10);

        readonly Brush BRUSH_BG_HIGHLIGHT = new SolidColorBrush(Color.FromRgb(255, 228, 209));
        readonly Brush BRUSH_BG_DEFAULT = new SolidColorBrush(Color.FromRgb(221, 221, 221));

        readonly Brush BRUSH_BORDER_HIGHLIGHT = Brushes.White;
        /// <summary>
        /// Both border brushes are white, so the active step stands out only by its background.
        /// </summary>
        readonly Brush BRUSH_BORDER_DEFAULT  = Brushes.White;

        Brush border_from_enabled(bool enabled)
        {
            if (!enabled) return BRUSH_BORDER_DEFAULT;
            return BRUSH_BORDER_HIGHLIGHT;
        }

        Brush background_from_enabled(bool enabled)
        {
            if (!enabled) return BRUSH_BG_DEFAULT;
            return BRUSH_BG_HIGHLIGHT;
        }

        /// <summary>
        /// Called once per reading, possibly from another thread, so text boxes are touched only
        /// inside Dispatcher.Invoke. Each state uses the reading differently, and COMPLETE ignores
        /// it.
        /// </summary>
        public void accept_data(double B0, double B1)
        {
            if (state == State.SWIPE)
            {
                // B0 values between the current extremes change nothing, so each pair keeps the B1
                // taken at its extreme.
                if (B0 > swipe_b0_max)
                {
                    swipe_b0_max   = B0;
                    swipe_b1_at_max = B1;
                }
                if (B0 < swipe_b0_min)
                {
                    swipe_b0_min   = B0;
                    swipe_b1_at_min = B1;
                }
                if (rrate.update)
                {
                    Dispatcher.Invoke(() =>
                    {
                        tbox_swipe_min.Text = $"{swipe_b0_min,6:F1}";
                        tbox_swipe_max.Text = $"{swipe_b0_max,6:F1}";
                    });
                }
            }
            else if (state == State.SAMPLE_AT_0)
            {
                // Only the first reading after a Sample click is kept. next_state then waits until
                // the UI thread has advanced the step.
                if (sampling)
                {
                    sampling = false;
                    b0_at_0 = B0;
                    b1_at_0 = B1;
                    next_state();
                }
            }
            else if (state == State.SAMPLE_AT_D)
            {
                if (rrate.update)
                {
                    Dispatcher.Invoke(() =>
                    {
                        double atan2_now = Math.Atan2(B0, B1);
                        // Angle of the larger-magnitude swipe extreme minus the current angle, in
                        // radians. Example: an extreme at 1.20 and a current angle of 1.16 give
                        // 0.04, which rounds to 0.0 and turns the border green; a difference of
                        // 0.06 rounds to 0.1 and stays red.
                        double measured = (Math.Abs(swipe_b0_max) > Math.Abs(swipe_b0_min) ? Math.Atan2(swipe_b0_max, swipe_b1_at_max) : Math.Atan2(swipe_b0_min, swipe_b1_at_min)) - atan2_now;
                        double measured_round = Math.Round(measured, 1);
                        tbox_sample_at_d_indicator.Text = $"{measured_round:F1}";
                        tbox_sample_at_d_indicator.BorderBrush = (Math.Abs(measured_round) < 0.1 ? Brushes.ForestGreen : Brushes.Red );
                    });
                }
            }
            else if (state == State.SAMPLE_AT_D2)
            {
                if (sampling)
                {
                    sampling = false;
                    b0_at_d2 = B0;
                    b1_at_d2 = B1;
                    next_state();
                }
            }
        }

        void calib_reset()
        {
            // Re-enters itself on the UI thread when called from elsewhere, since it touches
            // controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                {
                    calib_reset();
                });
                return;
            }
            // Runs the leaving step's exit handler first, then SWIPE's entry handler, which sets
            // success back to true and zeroes the extremes.
            handle_state_exit();
            // A Sample click that no reading has answered yet is dropped.
            sampling = false;
            state = State.SWIPE;
            handle_state_enter();
            update_gui();
            view_atan2_k_result.charts_reset();
        }

        void next_state()
        {
            // Invoke is synchronous, so a caller on the reading thread waits until the transition
            // is done.
            Dispatcher.Invoke(() =>
            {
                handle_state_exit();
                // Only the SAMPLE_AT_D2 exit can clear success, so a failed K fit throws away all
                // readings and starts over.
                if (!success)
                {
                    state = State.SWIPE;
                    calib_reset();
                    return;
                }
                // COMPLETE has no case and stays where it is.
                switch (state)
                {
                    case State.SWIPE:         state = State.SAMPLE_AT_0;   break;
                    case State.SAMPLE_AT_0:   state = State.SAMPLE_AT_D;   break;
                    case State.SAMPLE_AT_D:   state = linear ? State.COMPLETE : State.SAMPLE_AT_D2; break;
                    case State.SAMPLE_AT_D2:  state = State.COMPLETE;   break;
                }
                handle_state_enter();
                update_gui();
            });
        }

        /// <summary>
        /// Turns the readings of the step being left into atan2(B0, B1) angles in radians.
        /// </summary>
        void handle_state_exit()
        {
            switch (state) {
                case State.SWIPE:
                    // When both magnitudes are equal, the maximum is taken.
                    if (Math.Abs(swipe_b0_min) > Math.Abs(swipe_b0_max))
                    {
                        b0_at_d = swipe_b0_min;
                        b1_at_d = swipe_b1_at_min;
                    } else
                    {
                        b0_at_d = swipe_b0_max;
                        b1_at_d = swipe_b1_at_max;
                    }
                    atan2_at_d = Math.Atan2(b0_at_d, b1_at_d);
                    break;
                case State.SAMPLE_AT_0:
                    atan2_at_0 = Math.Atan2(b0_at_0, b1_at_0);
                    break;
                case State.SAMPLE_AT_D:
                    // Labels the next step with twice the sampling distance, e.g. 10 for d = 5.
                    tb_sample_at_d2.Text = $"{2*d:F1}";
                    break;
                case State.SAMPLE_AT_D2:
                    atan2_at_d2 = Math.Atan2(b0_at_d2, b1_at_d2);
                    // Fits K from the three readings at 0, d and 2d, passing 2d as the distance.
                    result_atan2_k = view_atan2_k_result.set_readings(new double[] { b0_at_0, b0_at_d, b0_at_d2 }, new double[] { b1_at_0, b1_at_d, b1_at_d2 }, 2*d);
                    if (result_atan2_k.HasValue)
                    {
                        k = result_atan2_k.Value;
                    }
                    success = result_atan2_k.HasValue;
                    break;
            }
        }

        void handle_state_enter()
        {
            switch (state) {
                case State.SWIPE:
                    success = true;
                    // Because both start at 0, the minimum moves only for negative B0 and the
                    // maximum only for positive B0.
                    swipe_b0_min = 0;
                    swipe_b0_max = 0;
                    break;
                case State.SAMPLE_AT_D:
                    // Setting the text raises TextChanged, which parses it into d. As a result d
                    // becomes 5 when the swipe-extreme angle is positive and -5 otherwise.
                    tbox_sample_at_d_distance.Text = (atan2_at_d > 0) ? "5" : "-5";
                    break;
            }
        }

        /// <summary>
        /// Enables and highlights only the current step's panel. The sample buttons stay disabled
        /// while a Sample click waits for its reading.
        /// </summary>
        void update_gui()
        {
            border_swipe                  .IsEnabled   = (state == State.SWIPE);
            border_swipe                  .BorderBrush = border_from_enabled(state == State.SWIPE);
            border_swipe                  .Background  = background_from_enabled(state == State.SWIPE);
            border_sample_at_0            .IsEnabled   = (state == State.SAMPLE_AT_0);
            border_sample_at_0            .BorderBrush = border_from_enabled(state == State.SAMPLE_AT_0);
            border_sample_at_0            .Background  = background_from_enabled(state == State.SAMPLE_AT_0);
            btn_sample_at_0_ok            .IsEnabled   = !sampling;
            border_sample_at_d            .IsEnabled   = (state == State.SAMPLE_AT_D);
            border_sample_at_d            .BorderBrush = border_from_enabled(state == State.SAMPLE_AT_D);
            border_sample_at_d            .Background  = background_from_enabled(state == State.SAMPLE_AT_D);
            if (state != State.SAMPLE_AT_D)
                tbox_sample_at_d_indicator.BorderBrush = Brushes.DarkGray;
            border_sample_at_2d           .IsEnabled   = (state == State.SAMPLE_AT_D2);
            border_sample_at_2d           .BorderBrush = border_from_enabled(state == State.SAMPLE_AT_D2);
            border_sample_at_2d           .Background  = background_from_enabled(state == State.SAMPLE_AT_D2);
            border_sample_at_2d           .Visibility  = !linear ? Visibility.Visible : Visibility.Collapsed;
            btn_sample_at_d2_ok           .IsEnabled   = !sampling;
            border_view_atan2_k           .IsEnabled   = (state == State.COMPLETE);
            border_view_atan2_k           .BorderBrush = Brushes.DarkGray;
            border_view_atan2_k           .Visibility  = !linear ? Visibility.Visible : Visibility.Collapsed;
            tbox_atan2_k_hint             .Visibility  =  (state == State.COMPLETE) ? Visibility.Visible : Visibility.Hidden;
            tbox_atan2_k_hint             .Text        = $"K={k:F2} in ATAN2({B0_name} * K, {B1_name})";
            tb_complete                   .Visibility  = (state == State.COMPLETE) ? Visibility.Visible : Visibility.Collapsed;
            // OK is usable only after a completed run whose K fit, if there was one, succeeded.
            btn_ok.IsEnabled = (state == State.COMPLETE && success);
        }

        private void btn_restart_Click(object sender, RoutedEventArgs e)
        {
            calib_reset();
        }
        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // Linear mode writes the angles at 0 and d into the copied config and marks it
            // sampled; the new LinearConfig copies it again.
            if (linear)
            {
                config.atan2_at_0 = atan2_at_0;
                config.atan2_at_d = atan2_at_d;
                config.atan2_sampled_at_d = d;
                config.sampled = true;
                result_config = new LinearConfig(config);
            }else
            {
                // K mode reports the angle at 2d as its d-reading, with 2d as the distance.
                result_k               = new ViewLinear.CalibKData();
                result_k.atank_at_0        = atan2_at_0;
                result_k.atank_at_d        = atan2_at_d2;
                result_k.atank_sampled_at_d = d * 2;
                result_k.k = k;
            }
            DialogResult = true;
            Close();
        }

        private void btn_swipe_ok_Click(object sender, RoutedEventArgs e)
        {
            next_state();
        }

        /// <summary>
        /// Only arms sampling; the capture and the step change happen in accept_data on the next
        /// reading.
        /// </summary>
        private void btn_sample_at_0_ok_Click(object sender, RoutedEventArgs e)
        {
            if (!sampling)
            {
                sampling = true;
                update_gui();
            }
        }

        private void btn_sample_at_d_ok_Click(object sender, RoutedEventArgs e)
        {
            next_state();
        }

        private void btn_sample_at_d2_ok_Click(object sender, RoutedEventArgs e)
        {
            if (!sampling)
            {
                sampling = true;
                update_gui();
            }
        }

        private void tbox_sample_at_d_distance_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the text set during construction, before d is assigned.
            if (!initialized)
                return;
            tbox_handle_TextChanged(tbox_sample_at_d_distance, ref d);
        }


        /// <summary>
        /// Accepts both '.' and ',' as the decimal mark by turning dots into commas and parsing
        /// with German culture. Example: "2.5" becomes "2,5" and gives 2.5.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            string s = tbox.Text.Trim(' ').Replace('.', ',');
            // An emptied box counts as 0, while a lone minus keeps the old value so that a
            // negative number can be typed.
            if (s == "")
            {
                value = 0;
                return;
            }
            if (s == "-")
                return;
            // Unparsable text is replaced by the last good value, with the caret moved to the end.
            if (!Double.TryParse(s, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out double value_new))
            {
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;

                return;
            }
            value = value_new;
        }
    }
}
