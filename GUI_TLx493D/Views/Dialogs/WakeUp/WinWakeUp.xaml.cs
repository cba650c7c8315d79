using RALVEREL.DataStructs;
using RALVEREL.Sensor;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Dialogs.WakeUp {
    /// <summary>
    /// Interaction logic for WinWakeUp.xaml
    /// </summary>
    public partial class WinWakeUp : Window {
        private const double SLIDER_MIN = -200.0;   //  -200mT
        private const double SLIDER_MAX = +200.0;   //  200mT
        private const double SLIDER_ROOM = 50;      //  50mT

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, which is why timer_set_WU_event
        /// marshals to the dispatcher. With AutoReset off it fires once per start and acts as the
        /// debounce for edits.
        /// </summary>
        private Timer timer_update_WU_values = new System.Timers.Timer();

        private TLx493D sensor;
        private DateTime last_point_time;
        WakeUpConfig config;

        /// <summary>
        /// Starts as Detailed to match the XAML title, so a large first size changes nothing.
        /// </summary>
        private ViewMode viewmode = ViewMode.Detailed;
        private enum ViewMode {
            Compact,
            Detailed
        }

        // Info about updating set values
        private enum StateUpdateWU {
            WaitingForValue,
            Updating,
            Updated,
            Error
        }

        public enum StateWU {
            WokenUp,
            Idle,
            ReadoutOff,
            Disabled
        }
        private StateWU _state_WU;

        public System.Action<bool> WakeUpEnabledChangedDelegate { get; set; }

        public WinWakeUp(WakeUpConfig config, TLx493D sensor) {
            InitializeComponent();

            this.config = config;
            this.sensor = sensor;

            timer_update_WU_values.Elapsed +=
                new ElapsedEventHandler(timer_set_WU_event);
            timer_update_WU_values.AutoReset = false;

            WU_ctrl_x.init(config.x_low_LSB,
                config.x_up_LSB,
                sensor);
            WU_ctrl_y.init(config.y_low_LSB,
                config.y_up_LSB,
                sensor);
            WU_ctrl_z.init(config.z_low_LSB,
                config.z_up_LSB,
                sensor);

            WU_ctrl_x.setDelayDelegate = accept_set_with_delay;
            WU_ctrl_y.setDelayDelegate = accept_set_with_delay;
            WU_ctrl_z.setDelayDelegate = accept_set_with_delay;
            WU_ctrl_x.setNowBeginDelegate = accept_set_now_begin;
            WU_ctrl_y.setNowBeginDelegate = accept_set_now_begin;
            WU_ctrl_z.setNowBeginDelegate = accept_set_now_begin;
            WU_ctrl_x.setNowEndDelegate = accept_set_now_end;
            WU_ctrl_y.setNowEndDelegate = accept_set_now_end;
            WU_ctrl_z.setNowEndDelegate = accept_set_now_end;


            WU_ctrl_x.set_config("Bx", Brushes.Red, sensor);
            WU_ctrl_y.set_config("By", Brushes.Green, sensor);
            WU_ctrl_z.set_config("Bz", Brushes.Blue, sensor);

            last_point_time = DateTime.UtcNow;

            // Set directly rather than through set_WU_state, so tb_status_sensor stays blank until
            // the state first changes.
            _state_WU = StateWU.Idle;
            set_control_state(StateUpdateWU.Updated);

            DataContext = this;
        }

        public void accept_parameter(
    string name,
    object value) {
            switch (name) {
                // Thresholds are held in LSB, so a range change only needs the controls to
                // recompute their mT figures.
                case "sensor_range":
                    WU_ctrl_x.refresh_values_mT();
                    WU_ctrl_y.refresh_values_mT();
                    WU_ctrl_z.refresh_values_mT();
                    break;

                case "readout":
                default:
                    break;
            }
        }

        /// <summary>
        /// Also reached from set_WU_state(Idle); since _state_WU is already Idle by then, the
        /// nested set_WU_state call returns without recursing.
        /// </summary>
        private void clear_highlights() {
            Dispatcher.Invoke(new Action(() => {
                WU_ctrl_x.highlight = false;
                WU_ctrl_y.highlight = false;
                WU_ctrl_z.highlight = false;
                set_WU_state(StateWU.Idle);
            }));
        }

        #region controls' events
        //
        // This function is called when the values in the
        //  boxes are read from the sensor.
        //
        //  After this function, the boxes are NOT YET UPDATED, so do not attemp
        //  to read the boxes values here
        private void accept_set_now_begin() {
            // Cancels any pending delayed write so it cannot fire while the boxes are still being
            // filled.
            timer_update_WU_values.Stop();
            set_control_state(StateUpdateWU.WaitingForValue);
        }

        // This function is called when the values in the
        //  boxes need to be read from the sensor.
        //  This function should end without updating the boxes values.
        //
        //  In this case, the reading is also transmitted to
        //  all other boxes
        private void accept_set_now_end() {
            // Stopping first keeps a pending delayed write from repeating this one.
            timer_update_WU_values.Stop();
            target_update_WU();
        }

        // This function is called when the values in the
        //  boxes are read/modified but not yet read from the sensor.
        //  
        // This function should end without updating the boxes values.
        // After this function, the boxes will wait for
        // the user to terminate the box modification.
        //
        // If this event is triggered again, the box will be updated again (not yet
        // read) and a counter will be restarted. When this counter expiers,
        // then the target_update_WU function will be called
        private void accept_set_with_delay() {
            // Setting Interval on a running timer restarts its count, so the write happens 500 ms
            // after the last edit, e.g. edits at 0, 300 and 600 ms write at 1100 ms.
            timer_update_WU_values.Interval = 500;
            timer_update_WU_values.Start();
            set_control_state(StateUpdateWU.WaitingForValue);
        }
        #endregion






        // return false if value > lower && value < upper
        //  otherwise, returns true
        //
        // This functions is used to check if the received values are
        // in range of the wakeup
        private static bool is_outside_inclusive(short value,
            short lower, short upper) {
            // Both bounds count as outside: with lower -10 and upper 10, 10 gives true and 9 gives
            // false. If lower is not below upper, every value is outside.
            if (value > lower && value < upper)
                return false;
            return true;
        }

        #region Sensor Events
        // Called by the App
        public void accept_data(RALVEREL.DataStructs.DataframeTLx493D frame) {
            // Compared against the last successfully written thresholds in config, not the values
            // still being edited. Controls are touched directly, so this runs on the UI thread.
            WU_ctrl_x.highlight = is_outside_inclusive(
                frame.x_LSB, config.x_low_LSB, config.x_up_LSB);
            WU_ctrl_y.highlight = is_outside_inclusive(
                frame.y_LSB, config.y_low_LSB, config.y_up_LSB);
            WU_ctrl_z.highlight = is_outside_inclusive(
                frame.z_LSB, config.z_low_LSB, config.z_up_LSB);

            WU_ctrl_x.accept_point_mT(frame.x_mT);
            WU_ctrl_y.accept_point_mT(frame.y_mT);
            WU_ctrl_z.accept_point_mT(frame.z_mT);
        }
        #endregion

        // Called after the timer expires
        private void timer_set_WU_event(object source, ElapsedEventArgs e) {
            // This function starts on a new thread
            Dispatcher.Invoke(new Action(() => { target_update_WU(); }));
        }

        private RALVEREL.Sensor.SensorResultType target_update_WU() {
            // Captured before the write so the enabled delegate fires only on the
            // disabled-to-enabled transition.
            bool was_disabled = !sensor.WU_enabled;

            // This local shadows the field; this.config changes only after the sensor accepts the
            // write, so a failure keeps the previous bounds.
            TLx493D.WUConfig config = new TLx493D.WUConfig();
            config.xl = WU_ctrl_x.lower_LSB;
            config.xh = WU_ctrl_x.upper_LSB;

            config.yl = WU_ctrl_y.lower_LSB;
            config.yh = WU_ctrl_y.upper_LSB;

            config.zl = WU_ctrl_z.lower_LSB;
            config.zh = WU_ctrl_z.upper_LSB;

            var status = sensor.set_WU_ENABLE(config);
            if (status == SensorResultType.OK) {
                set_control_state(StateUpdateWU.Updated);
                this.config.x_up_LSB = WU_ctrl_x.upper_LSB;
                this.config.x_low_LSB = WU_ctrl_x.lower_LSB;
                this.config.y_up_LSB = WU_ctrl_y.upper_LSB;
                this.config.y_low_LSB = WU_ctrl_y.lower_LSB;
                this.config.z_up_LSB = WU_ctrl_z.upper_LSB;
                this.config.z_low_LSB = WU_ctrl_z.lower_LSB;

                if (was_disabled) {
                    WakeUpEnabledChangedDelegate?.Invoke(true);
                }
            }
            else
                set_control_state(StateUpdateWU.Error);
            return status;
        }

        private void set_control_state(StateUpdateWU state) {
            switch (state) {
                case StateUpdateWU.WaitingForValue:
                    // Left-aligned to eight characters; with the Consolas font the label keeps a
                    // constant width, e.g. "Waiting" gains one space.
                    tb_status.Text = $"{"Waiting",-8}";
                    tb_status.Foreground = Brushes.Orange;
                    tb_status.Background = Brushes.White;
                    break;

                case StateUpdateWU.Updating:
                    tb_status.Text = $"{"Updating",-8}";
                    tb_status.Foreground = Brushes.Yellow;
                    tb_status.Background = Brushes.White;
                    break;

                case StateUpdateWU.Updated:
                    tb_status.Text = $"{"Updated",-8}";
                    tb_status.Foreground = Brushes.Green;
                    tb_status.Background = Brushes.White;
                    break;

                case StateUpdateWU.Error:
                    tb_status.Text = $"{"Failed",-8}";
                    tb_status.Foreground = Brushes.DarkRed;
                    tb_status.Background = Brushes.White;
                    break;

                default:
                    break;
            }
        }

        public void set_WU_state(StateWU state) {
            // Repeated states are ignored. Disabled has no branch, so it updates the state but
            // leaves the label as it was.
            if (state != _state_WU) {
                _state_WU = state;
                switch (_state_WU) {
                    case StateWU.WokenUp:
                        tb_status_sensor.Text = $"WokenUp";
                        tb_status_sensor.Foreground = Brushes.Green;
                        break;

                    case StateWU.Idle:
                        tb_status_sensor.Text = $"Sleeping";
                        tb_status_sensor.Foreground = Brushes.DarkRed;
                        clear_highlights();
                        break;

                    case StateWU.ReadoutOff:
                        tb_status_sensor.Text = $"Readout Off";
                        tb_status_sensor.Foreground = Brushes.DarkGray;
                        break;

                    default:
                        break;
                }
            }
        }

        // Called by app before showing dialog
        public void spawn() {
            // Opening the dialog turns wake-up on with the current thresholds if it is off; OK
            // then leaves it on.
            if (!sensor.WU_enabled) {
                target_update_WU();
            }
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e) {
            // A pending delayed write would turn wake-up on again after the window has closed.
            timer_update_WU_values.Stop();
            // The window closes only if disabling succeeds; otherwise it stays open showing
            // Failed.
            if (sensor.set_WU_DISABLE() == SensorResultType.OK) {
                WakeUpEnabledChangedDelegate?.Invoke(false);
                Close();
            }
            else
                set_control_state(StateUpdateWU.Error);
        }

        #region tweak UI to handle small/large resolutions
        private void view_mode_compact() {
            if (viewmode != ViewMode.Compact) {
                viewmode = ViewMode.Compact;
                grid_header.Visibility = Visibility.Visible;

                WU_ctrl_x.set_view_compact();
                WU_ctrl_y.set_view_compact();
                WU_ctrl_z.set_view_compact();

                this.Title = "WakeUp Control (compact)";
            }
        }

        private void view_mode_detailed() {
            if (viewmode != ViewMode.Detailed) {
                viewmode = ViewMode.Detailed;
                grid_header.Visibility = Visibility.Visible;

                WU_ctrl_x.set_view_detailed();
                WU_ctrl_y.set_view_detailed();
                WU_ctrl_z.set_view_detailed();

                this.Title = "WakeUp Control (detailed)";
            }
        }
        #endregion


        private void btn_hint_Click(object sender, RoutedEventArgs e) {
            new WinWakeUpHint().ShowDialog();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Stored on every size change, including the first layout pass.
            config.win_width = e.NewSize.Width;
            config.win_height = e.NewSize.Height;

            // Either dimension at or below 500 switches to compact, e.g. 700 x 480.
            if (e.NewSize.Width <= 500 ||
                e.NewSize.Height <= 500) {
                view_mode_compact();
            }
            else {
                view_mode_detailed();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            this.config.win_top = ((Window)sender).Top;
            this.config.win_left = ((Window)sender).Left;
        }
    }
}
