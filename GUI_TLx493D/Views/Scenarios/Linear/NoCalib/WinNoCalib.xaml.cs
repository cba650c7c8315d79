/*
 * Two-step calibration dialog: it captures the latest reading pair at the zero position and again
 * at the distance position, then writes both angles and the entered distance to config. set_sample
 * stores each reading under sample_lock and forwards it to whichever step view is shown.
 * btn_continue_Click moves from SAMPLE_ZERO to SAMPLE_DIST, and then closes with DialogResult
 * true.
 */
using System;
using System.Windows;

namespace GUI_TLx493D.Views.Scenarios.Linear.NoCalib
{
    /// <summary>
    /// Interaction logic for WinNoCalib.xaml
    /// </summary>
    public partial class WinNoCalib : Window
    {
        private enum _State { SAMPLE_ZERO, SAMPLE_DIST };

        private _State state;
        private double B1_sampled;
        private double B0_zero;
        private double B1_zero;
        private double B0_half;
        private double B1_half;
        private ViewSampleZero view_zero = new ViewSampleZero();
        private ViewSampleDist view_dist = new ViewSampleDist();
        private LinearConfig.LinearConfigPublic config;
        private readonly object sample_lock = new object();
        /// <summary>
        /// Before any set_sample call the pair is (1, 0), so pressing Continue at once gives
        /// Math.Atan2(1, 0) = π/2.
        /// </summary>
        private double B0_sampled = 1;

        public WinNoCalib(LinearConfig config, char B0, char B1)
        {
            InitializeComponent();
            this.config = config.CloneData();
            view_dist.set_B0B1(B0, B1);
            view_zero.set_B0B1(B0, B1);
            set_state(_State.SAMPLE_ZERO);
        }

        public LinearConfig ResultConfig
        {
            // Each get builds a new LinearConfig from config, including the values set on the
            // second Continue.
            get => new LinearConfig(config);
        }

        public void set_sample(double B0, double B1)
        {
            switch (state)
            {
                case _State.SAMPLE_ZERO:
                    view_zero.accept_data(B0, B1);
                    break;
                case _State.SAMPLE_DIST:
                    view_dist.accept_data(B0, B1);
                    break;
            }
            // The lock keeps B0 and B1 together as one pair when this runs on another thread while
            // a button handler reads them.
            lock (sample_lock)
            {
                B0_sampled = B0;
                B1_sampled = B1;
            }
        }

        private void btn_continue_Click(object sender, RoutedEventArgs e)
        {
            switch (state)
            {
                case _State.SAMPLE_ZERO:
                    lock (sample_lock)
                    {
                        B0_zero = B0_sampled;
                        B1_zero = B1_sampled;
                    }
                    set_state(_State.SAMPLE_DIST);
                    break;
                case _State.SAMPLE_DIST:
                    lock (sample_lock)
                    {
                        B0_half = B0_sampled;
                        B1_half = B1_sampled;
                    }
                    // B0 is the y argument and B1 the x argument, so readings (1, 1) give π/4 ≈
                    // 0.785 and (0, -1) give π.
                    config.atan2_at_0 = Math.Atan2(B0_zero, B1_zero);
                    config.atan2_at_d = Math.Atan2(B0_half, B1_half);
                    config.atan2_sampled_at_d = view_dist.sample_distance;
                    config.sampled = true;
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog.
                    DialogResult = true;
                    Close();
                    break;
            }
        }

        private void btn_reset_Click(object sender, RoutedEventArgs e)
        {
            // Going back to the first step leaves the old captures in place until Continue
            // overwrites them; both views keep their contents, since they are created once and
            // reused.
            set_state(_State.SAMPLE_ZERO);
        }

        private void set_state(_State state)
        {
            this.state = state;

            // Clearing first leaves only the current step's view in the placeholder.
            view_placeholder.Children.Clear();

            switch (state)
            {
                case _State.SAMPLE_ZERO:
                    view_placeholder.Children.Add(view_zero);
                    break;
                case _State.SAMPLE_DIST:
                    view_placeholder.Children.Add(view_dist);
                    break;
            }

            // Reset is pointless on the first step, so it is enabled only in SAMPLE_DIST.
            btn_reset.IsEnabled = ! state.Equals(_State.SAMPLE_ZERO);
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
