/*
 * Runs the control panel for one connected TLx493D sensor. The IOPipeline setter must run before
 * on_init, because on_init subscribes to the pipeline, shows the option groups that suit the
 * sensor, pushes the starting parameters and starts readout. Each frame goes through accept_data,
 * which passes a throttled share of frames to the wake-up window and works out the sample rate
 * about once a second. The buttons toggle readout, step the range between X1, X2 and X4, set the
 * low-power frequency and filter size, and open help dialogs. For wake-up, a one-shot timer is
 * restarted on each frame, and the status turns to Sleeping when it lapses. The UI thread, data
 * callbacks and timer callbacks share readout_on, win_WU and is_win_WU_open, with win_WU_lock
 * guarding the window handoff.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RALVEREL;
using RALVEREL.Views;
using RALVEREL.Misc;
using RALVEREL.Sensor;
using RALVEREL.DataStructs;
using GUI_TLx493D.Controls;
using GUI_TLx493D.Views.Dialogs;
using GUI_TLx493D.Views.Dialogs.WakeUp;
using System.Timers;

using Timer = System.Timers.Timer;

namespace GUI_TLx493D.Views
{
    using Port = RALVEREL.Port.PortSerial;
    using Sensor = RALVEREL.Sensor;
    using Misc = RALVEREL.Misc;

    /// <summary>
    /// Interaktionslogik für ViewControls.xaml
    /// </summary>
    public partial class ViewControls : UserControl, IViewControls, INotifyPropertyChanged
    {
        /// <summary>
        /// Refresh rate data
        /// </summary>
        Misc.RefreshRateData rrate = new Misc.RefreshRateData(20);


        /// <summary>
        /// Holds the state of active readout
        /// </summary>
        private bool readout_on;

        /// <summary>
        /// Text for the "sensor_power" and "sensor_rate" bindings; both show "0" until the first
        /// readout toggle or the first one-second rate window.
        /// </summary>
        private string _sensor_power = "0";
        private string _sensor_rate = "0";

        /// <summary>
        /// Averaging depth sent to the content view when readout starts. tbox_filter_TextChanged
        /// keeps it at 1 or more, within short range.
        /// </summary>
        short filter_capacity = 1;

        /// <summary>
        /// Both brushes are read from the control's resources in the constructor and mark the start
        /// button as Stop (red) or Start (green).
        /// </summary>
        readonly System.Windows.Media.Brush BRUSH_GREEN;
        readonly System.Windows.Media.Brush BRUSH_RED;

        IOPipeline _IOPipeline;

        Sensor.TLx493D sensor;
        Port port;

        /// <summary>
        /// Guards win_WU and is_win_WU_open, because data frames, timer callbacks and the Closing
        /// event all check whether the window can still take calls.
        /// </summary>
        readonly object win_WU_lock = new object();
        WinWakeUp win_WU;
        volatile bool is_win_WU_open = false;
        bool WU_win_created_once = false; //WinWakeUp window can be closed, but it is re-opened at same position as when closed. Initial spawning of this window is center screen.
        WakeUpConfig wu_config = new WakeUpConfig();
        /// <summary>
        /// One-shot timer. Each frame restarts it, so it only fires after a gap longer than
        /// WU_idle_timeout_ms, and that firing marks the sensor as asleep.
        /// </summary>
        Timer WU_timer_data_timeout = new Timer();
        /// <summary>
        /// Stays at 100 ms until WU_timer_set_freq adds one sensor period to it.
        /// </summary>
        double WU_idle_timeout_ms = 100.0d;

        /**
         * Sample Rate value calculation
        */
        ViewSamplesHelp view_samples;

        /// <summary>
        /// accept_data counts frames against this watch and resets both the count and the watch
        /// each time a window of at least 1000 ms closes.
        /// </summary>
        System.Diagnostics.Stopwatch sample_rate_watch = new System.Diagnostics.Stopwatch();
        int sample_rate_count = 0;
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with null args when the user presses disconnect. Closing the device is left to
        /// the subscriber.
        /// </summary>
        public event EventHandler DisconnectDelegate;

        /**
         * <summary>
         *  public Constructor
         * </summary>
         */
        public ViewControls()
        {
            InitializeComponent();

            // The brushes are read after InitializeComponent, so the resources from the XAML are
            // loaded by then.
            BRUSH_GREEN = (System.Windows.Media.Brush)Resources["brushGreen"];
            BRUSH_RED = (System.Windows.Media.Brush)Resources["brushRed"];

            // The mode selector reports changes here so the power figure and the low-power
            // frequency row can follow the new mode.
            this.cb_sensor_modes.mode_changed_event += on_mode_changed;

            // The first rate window is timed from construction, so it can span time before any
            // frame arrives.
            sample_rate_watch.Restart();

            WU_timer_data_timeout.Elapsed += WU_on_timer_timeout;
            // With AutoReset off, Elapsed fires once per Start. Without this, Idle would be
            // reported again and again during a long gap.
            WU_timer_data_timeout.AutoReset = false;

            this.DataContext = this; //Allows controls that try to split binding path from the DataContext property to reference instance members of this class.

            // The timer stays off until readout is running with wake-up enabled.
            WU_timer_stop();
        }

        public void on_init()
        {
            // Depends on the IOPipeline setter having run already; otherwise _IOPipeline, sensor
            // and port are still null.
            _IOPipeline.DataReady += accept_data;

            this.lb_name_sensor.Content =  sensor.ToString();
            this.lb_name_dev.Content = port.ToString();

            // The low-power frequency row is shown only for that sensor group and only while the
            // sensor is in low-power mode. on_mode_changed updates it later.
            this.grid_low_pow_freq.Visibility = (sensor.in_GROUP_coef_TLE_A2B6 && sensor.mode == Sensor.TLx493D.Mode.LOW_POWER) ? Visibility.Visible : Visibility.Collapsed;
            // Each feature group is shown or collapsed from the sensor's capability flags, so
            // unsupported controls never appear.
            this.grid_high_sense.Visibility = sensor.in_GROUP_X2 ? Visibility.Visible : Visibility.Collapsed;
            this.grid_high_sense_x4.Visibility = sensor.in_GROUP_X4 ? Visibility.Visible : Visibility.Collapsed;
            this.grid_WU.Visibility = sensor.in_GROUP_WU ? Visibility.Visible : Visibility.Collapsed;

            this.cb_sensor_modes.sensor = sensor;

            // If the pipeline buffer overflows, readout is stopped through on_buff_full.
            _IOPipeline.Buffer.DataDropped += on_buff_full;


            if (sensor.in_GROUP_coef_TLE_A2B6)
            {
                // A2B6 sensors offer only two named rates. The other sensors in the group list
                // eight rates in Hz, and the selection handler strips the "Hz" suffix before
                // matching.
                if(sensor.type == Sensor.TLx493D.SensorType.TLE_A2B6)
                {
                    cbox_low_power_freq.Items.Add("fast");
                    cbox_low_power_freq.Items.Add("slow");
                }
                else
                {
                    cbox_low_power_freq.Items.Add("770Hz");
                    cbox_low_power_freq.Items.Add("97Hz");
                    cbox_low_power_freq.Items.Add("24Hz");
	                cbox_low_power_freq.Items.Add("12Hz");
	                cbox_low_power_freq.Items.Add("6Hz");
	                cbox_low_power_freq.Items.Add("3Hz");
	                cbox_low_power_freq.Items.Add("0.4Hz");
	                cbox_low_power_freq.Items.Add("0.05Hz");
                }
                //triggers lastest state event, hence avoid it:
                cbox_low_power_freq.SelectedItem = null ;
                cbox_low_power_freq.SelectionChanged += cbox_low_power_freq_SelectionChanged;
                // This selection runs after the handler is attached, so SelectionChanged fires
                // once and writes the first entry (fast or 770Hz) to the sensor.
                cbox_low_power_freq.SelectedItem = cbox_low_power_freq.Items[0];
            }
            // Sends the starting state to the content view and the wake-up window, if open, before
            // readout starts.
            set_parameter("readout", readout_on);
            set_parameter("sensor", sensor);
            set_parameter("buffer", _IOPipeline.Buffer);
            set_parameter("sensor_range", sensor.range);
            update_from_range();

            // Acts like pressing Start. With readout_on still false, this calls readout_start and
            // updates the button and the dependent controls.
            btn_dev_start_Click(this, null);

            // Example: a sensor frequency of 10 gives 1000/10 + 100 = 200 ms before the status
            // turns to Sleeping.
            WU_timer_set_freq(sensor.frequency);

            WU_timer_stop();
            // Sets the status text (Disabled, ReadoutOff or WokenUp) from the current flags, since
            // the timer was just stopped.
            WU_update_state();
        
        }

        /// <summary>
        /// Sends one named value to each listener that is present: the content view if assigned and
        /// the wake-up window only while open. Neither has to exist.
        /// </summary>
        private void set_parameter(string name, object value)
        {
            if (view_content != null)
            {
                view_content.accept_parameter(name, value);
            }
            if (is_win_WU_open)
            {
                win_WU.accept_parameter(name, value);
            }
        }

        public string sensor_power
        {
            get { return _sensor_power; }
            // The setter raises PropertyChanged so the bound text updates; DataContext is this
            // control.
            set { 
                _sensor_power = value; 
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("sensor_power"));
                
            }
            
        }
        
        public string sensor_rate
        {
            get { return _sensor_rate; }
            set { 
                _sensor_rate = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("sensor_rate"));
            }
        }

        /// <summary>
        /// Accepts an incomming dataframe
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void accept_data(object sender, SensorDataEvent e)
        {
            // Only frames where rrate.update is true reach the UI thread. That limits
            // Dispatcher.Invoke calls to rrate's pace, while the rate count below still sees every
            // frame.
            if (rrate.update)
            {
                // Invoke blocks the caller until the UI work is done. The timer and window must be
                // touched on the UI thread.
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (sensor.WU_enabled)
                        {
                            // Each forwarded frame pushes back the idle timeout and sets the
                            // status to WokenUp while wake-up is enabled.
                            WU_timer_restart();
                            WU_update_state();                             
                        }
                        // Checked under the lock, so the window cannot be marked closed between
                        // the check and the call.
                        lock (win_WU_lock)
                        {
                            if (is_win_WU_open)
                            {
                                win_WU.accept_data((DataframeTLx493D)e.data);
                            }
                        }
                    })
                );
                            

            }

            #region sample_rate calculation
            // Sets the rounding digits for the displayed rate: 0 normally, 1 at 0.4 Hz and 2 at
            // 0.05 Hz in low-power mode.
            int dig_after_period = 0;
            if(sensor.in_GROUP_LowPower_Freq && sensor.mode == Sensor.TLx493D.Mode.LOW_POWER)
            {
                //when measuring 0.05 Hz, we want to print 2 digits after decimal separator
                if( sensor.low_power_frequency == Sensor.TLx493D.LowPowerFrequency.Freq04)
                {
                    dig_after_period = 1;
                }
                else if( sensor.low_power_frequency == Sensor.TLx493D.LowPowerFrequency.Freq005)
                {
                    dig_after_period = 2;
                }
            }

            sample_rate_count++;
            long t = sample_rate_watch.ElapsedMilliseconds;
            if (t >= 1000)
            {
                // Frames per second over the elapsed window. Example: 52 frames in 1040 ms give
                // 52/1040*1000 = 50. At 0.05 Hz, one frame after 20000 ms gives 0.05, kept by the
                // 2-digit rounding.
                double sample_rate_value = Math.Round((double)sample_rate_count / (double)t * 1000.0f, dig_after_period);
                // BeginInvoke posts the update without waiting. The value is captured before the
                // watch and count are reset below.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    sensor_rate = sample_rate_value.ToString();
                    if(view_samples != null)
                    {
                        // view_samples is set only while the sample-rate help dialog is open, so
                        // the measured rate reaches it live.
                        view_samples.accept_frequency_app(sample_rate_value);
                    }
                }));
                sample_rate_watch.Restart();
                sample_rate_count = 0;
            }
            #endregion
        }


        RALVEREL.DataStructs.IOPipeline IViewControls.IOPipeline
        {
            get { return _IOPipeline;  }
            // Stores the pipeline and casts its sensor and port to the concrete TLx493D and
            // PortSerial types. Other types throw InvalidCastException here.
            set {

                _IOPipeline = value;
                sensor = (Sensor.TLx493D) _IOPipeline.Sensor;
                port = (Port)_IOPipeline.Port;
            }
        }

        public IViewContent view_content { get; set; }

        private void on_buff_full(object sender, EventArgs args)
        {
            // Only acts while readout is running. It stops readout by toggling through the start
            // button handler.
            if (this.readout_on == true)
            {
                Log.error("[ViewControls] IO Buffer Full");

                // readout_on is checked again on the UI thread, because a user click may have
                // stopped readout after the first check.
                this.Dispatcher.Invoke(new Action(() => { if (this.readout_on) this.btn_dev_start_Click(this.sensor, null); }));
            }
        }

        #region control logic
        /// <summary>
        /// Closes the device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_disconnect_Click(object sender, RoutedEventArgs e)
        {
            if (this.DisconnectDelegate != null)
            {
                this.DisconnectDelegate(this, null);
            }
        }

        /// <summary>
        /// Toggles device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btn_dev_start_Click(object sender, RoutedEventArgs e)
        {
            Timetrace.Restart();
            Timetrace.Trace("[GUI]pre-cmd");
            // Starts readout when it is off and stops it when on. Timetrace marks the time taken
            // by the sensor command.
            SensorResultType res = !this.readout_on? this.sensor.readout_start() : this.sensor.readout_stop();
            Timetrace.Trace("[GUI]post-cmd");

            // All UI state changes only if the sensor accepted the command. On failure,
            // readout_on, the button and the controls stay as they were.
            if (res == SensorResultType.OK)
            {
                this.readout_on = !this.readout_on;

                if (this.readout_on)
                {
                    // Starting sends the current filter depth before the readout flag. Stopping
                    // clears the filter so the next run does not average in old samples.
                    this.set_parameter("filter_capacity", filter_capacity);
                    this.set_parameter("readout", true);
                }
                else
                {
                    this.set_parameter("readout", false);
                    this.set_parameter("filter_clear", null);
                }

                this.btn_dev_start.Content = (this.readout_on) ? "Stop" : "Start";
                this.btn_dev_start.Background = (this.readout_on) ? BRUSH_RED : BRUSH_GREEN;

                // Range and filter settings are locked while readout runs. X4 also stays locked at
                // Full range.
                this.grid_high_sense_x2.IsEnabled = !this.readout_on;
                this.grid_high_sense_x4.IsEnabled = !this.readout_on && sensor.range != Sensor.TLx493D.Range.Full;
                this.tbox_filter.IsEnabled = !this.readout_on;



                // Current draw depends on the readout state, so the power text is recomputed after
                // each toggle.
                this.sensor_power = ViewPowerHelp.current_uA_from_sensor_string(sensor);

                // The idle timer runs only while readout is on and wake-up is enabled. In every
                // other case it is stopped, so no Sleeping status is reported.
                if (this.readout_on == true && sensor.WU_enabled == true)
                {
                    WU_timer_restart();

                }
                else
                {
                    WU_timer_stop();
                }
                WU_update_state();

            }


        }
        
        private void on_mode_changed(object sender, TLx493DModeChangedEvent e)
        {
            this.sensor_power = ViewPowerHelp.current_uA_from_sensor_string(sensor);

            // Uses the mode from the event, which is the newly selected mode, to show or hide the
            // low-power frequency row.
            grid_low_pow_freq.Visibility = (sensor.in_GROUP_LowPower_Freq && e.mode == Sensor.TLx493D.Mode.LOW_POWER) ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region popup button handling

        void btn_high_sens_hint_Click(object sender, RoutedEventArgs e)
        {
            WinHighSenseHelp wFSH = new WinHighSenseHelp();
            wFSH.Icon = ((MainWindow)Application.Current.MainWindow).Icon;
            wFSH.ShowDialog();
        }

        void btn_power_hint_Click(object sender, RoutedEventArgs e)
        {
            // The helper builds the window. Its content is filled from the current sensor state
            // before the modal dialog is shown.
            Window popup = ViewPowerHelp.factory_win();
            ((ViewPowerHelp)popup.Content).update_from_sensor(this.sensor);

            popup.ShowDialog();
        }

        void btn_sample_hint_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes. Meanwhile accept_data sends rates to
            // view_samples, which is cleared afterwards so no updates reach a closed view.
            Window popup = ViewSamplesHelp.factory_win(this.sensor);
            view_samples = (ViewSamplesHelp)popup.Content;
            popup.ShowDialog();
            view_samples = null;
        }
        #endregion

        #region filter handling
        private void tbox_filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box counts as 1 but stays empty while the user is typing.
            // tbox_filter_LostFocus then writes "1".
            if (this.tbox_filter.Text == "")
            {
                this.filter_capacity = 1;
            }
            else
            {
                short f;
                // Text that is not a short, or is below 1 (for example "0", "-3", "abc" or
                // "40000"), is replaced with the last valid value and the caret moves to the end.
                // That replacement fires this handler again with valid text.
                if (!short.TryParse(this.tbox_filter.Text, out f) || f < 1)
                {
                    this.tbox_filter.Text = this.filter_capacity.ToString();
                    this.tbox_filter.SelectionStart = this.tbox_filter.Text.Length;
                    this.tbox_filter.SelectionLength = 0;
                }
                else
                {
                    this.filter_capacity = f;
                }
            }
        }

        private void tbox_filter_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.tbox_filter.Text == "")
            {
                this.tbox_filter.Text = 1.ToString();
            }
        }

        private void btn_average_hint_Click(object sender, RoutedEventArgs e)
        {
            // The popup is modal and owned by no view state, so nothing needs cleaning up after
            // ShowDialog returns.
            Window popup = new Window()
            {
                Width = 540,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Data Averaging Hint",
                Icon = ((MainWindow)Application.Current.MainWindow).Icon,
                Content = new ViewAverageHelp(),
            };

            popup.ShowDialog();
        }
        #endregion

        #region wake up
        private void WU_timer_restart()
        {
            // Restarting resets the countdown to the full idle timeout from this moment.
            WU_timer_data_timeout.Interval = WU_idle_timeout_ms;
            WU_timer_data_timeout.Start();
        }
        
        private void WU_timer_set_freq(double value)
        {
            // One sensor period plus a 100 ms margin. Lower frequencies give longer timeouts.
            // Example: 0.4 Hz gives 1000/0.4 + 100 = 2600 ms.
            WU_idle_timeout_ms = (1000.0 / value) + 100.0;
            WU_timer_data_timeout.Interval = WU_idle_timeout_ms;
        }
        
        private void WU_timer_stop()
        {
            WU_timer_data_timeout.Stop();
        }

        private void WU_update_state()
        {
            // Gives WokenUp or ReadoutOff while wake-up is enabled, and Disabled otherwise.
            // Sleeping is only set by the timer.
            if (sensor.WU_enabled == true)
            {
                
                if (readout_on == true)
                {
                    WU_set_state(WinWakeUp.StateWU.WokenUp);
                }
                else
                {
                    WU_set_state(WinWakeUp.StateWU.ReadoutOff);
                }
            }
            else
            {
                WU_set_state(WinWakeUp.StateWU.Disabled);
            }
        }

        private void WU_set_state(WinWakeUp.StateWU state)
        {
            // The timer calls this from a thread-pool thread, so the call is re-sent synchronously
            // to the UI thread before any control is touched.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() => WU_set_state(state)));
                return;
            }

            switch(state)
            {
                case WinWakeUp.StateWU.Idle:
                    this.tb_wu_status.Text = "Sleeping";
                    break;
                case WinWakeUp.StateWU.WokenUp:
                    this.tb_wu_status.Text = "WokenUp";
                    break;
                case WinWakeUp.StateWU.ReadoutOff:
                    this.tb_wu_status.Text = "ReadoutOff";
                    break;
                case WinWakeUp.StateWU.Disabled:
                    this.tb_wu_status.Text = "Disabled";
                    break;
            }

            // The same state is mirrored to the wake-up window under the lock, so a window that is
            // closing is not called.
            lock(win_WU_lock)
            {
                if(is_win_WU_open == true)
                {
                    win_WU.set_WU_state(state);
                }
            }
        }

        private void WU_on_timer_timeout(object sender, ElapsedEventArgs e)
        {

            // Reached only when no frame restarted the one-shot timer within WU_idle_timeout_ms.
            WU_set_state(WinWakeUp.StateWU.Idle);

        }


        private void btn_WU_Click(object sender, RoutedEventArgs e)
        {
            // Wake-up is refused in MCM mode and in X4 range; the user gets a warning and no
            // window opens.
            if(sensor.mode == Sensor.TLx493D.Mode.MCM)
            {
                System.Windows.MessageBox.Show("The WakeUp feature can not be enable while in Master Control Mode.", "Failed to enable WakeUp", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if(sensor.range == Sensor.TLx493D.Range.X4)
            {
                warn_X4_WU_incompatible();
                return; 
            }

            // If the window is already open, it is centered over the main window and focused
            // instead of creating a second one.
            if (is_win_WU_open == true)
            {
                lock (win_WU_lock)
                {
                    double mid_screen_top = Application.Current.MainWindow.Top + Application.Current.MainWindow.Height /2 - win_WU.Height /2;
                    double mid_screen_left = Application.Current.MainWindow.Left + Application.Current.MainWindow.Width /2 - win_WU.Width /2;
                    // Checked again under the lock, because the window may have closed after the
                    // unlocked check above.
                    if (is_win_WU_open == true)
                    {

                        win_WU.Top = mid_screen_top;
                        win_WU.Left = mid_screen_left;
                        win_WU.Focus();
                    }
                }
            }
            else
            {    
                // A new window is built from the shared wu_config and the sensor. Its delegate
                // reports wake-up on/off changes back to WU_on_enabled_changed.
                win_WU = new WinWakeUp(wu_config, sensor)
                {
                    WakeUpEnabledChangedDelegate = WU_on_enabled_changed,
                    Width = wu_config.win_width,
                    Height = wu_config.win_height,
                    Icon = ((MainWindow)Application.Current.MainWindow).Icon
                };
                
                // Only the first window opens centered on screen. Later ones open at the wu_config
                // position.
                if (WU_win_created_once == false)
                {
                    WU_win_created_once = true;
                    win_WU.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    win_WU.WindowStartupLocation = WindowStartupLocation.Manual;
                    win_WU.Left = wu_config.win_left;
                    win_WU.Top = wu_config.win_top;
                }
                

                // Closing clears is_win_WU_open so later data and state calls stop reaching the
                // window.
                win_WU.Closing += win_WU_Closing;
                win_WU.accept_parameter("readout", readout_on);
                win_WU.accept_parameter("sensor_frequency", sensor.frequency);
                win_WU.Show();
                win_WU.spawn();
                // The window is marked open only after Show and spawn. Frames and state changes
                // reach it only from that point on.
                lock (win_WU_lock)
                {
                    is_win_WU_open = true;
                }

                // Sends the current status to the new window, and restarts the idle timer if
                // frames are expected.
                WU_update_state();

                if (sensor.WU_enabled == true && readout_on == true)
                {
                    WU_timer_restart();
                }

            }
        }

        private void win_WU_Closing(object sender, CancelEventArgs e)
        {


            lock(win_WU_lock)
            {
                is_win_WU_open = false;
            }
        }

        private void WU_on_enabled_changed(bool is_WU_enabled)
        {
            // Invoke runs the changes on the UI thread, whatever thread the window calls from.
            this.Dispatcher.Invoke(new Action(() => 
                {
                    if (is_WU_enabled == true)
                    {
                        btn_WU.Background = System.Windows.Media.Brushes.Orange;
                        // The mode selector is locked while wake-up is enabled. Switching wake-up
                        // off unlocks it and stops the idle timer.
                        cb_sensor_modes.IsEnabled = false;
                        if (readout_on == true)
                        {
                            WU_set_state(WinWakeUp.StateWU.WokenUp);
                            WU_timer_restart();                       
                        }
                        else
                        {
                            WU_update_state();
                        }
                    }
                    else
                    {
                        btn_WU.Background = System.Windows.Media.Brushes.White;
                        cb_sensor_modes.IsEnabled = true;
                        WU_timer_stop();
                        WU_update_state();
                    }
                }));
        }
        #endregion

        /// <summary>
        /// Requests a new low power rate from the device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbox_low_power_freq_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections for sensors outside this group, whose combo box was left empty in
            // on_init.
            if(sensor.in_GROUP_coef_TLE_A2B6 == false)
            {
                return;
            }

            string in_str_freq = (string)cbox_low_power_freq.SelectedValue;
            // Example: "0.4Hz" becomes "0.4" and maps to Freq04, while "fast" has no suffix and
            // passes through unchanged. Unmatched text falls back to Freq770.
            string to_be_parsed_freq = (in_str_freq.EndsWith("Hz")) ? in_str_freq.Substring(0, in_str_freq.Length - 2) : in_str_freq;

            Sensor.TLx493D.LowPowerFrequency sensor_freq;
            switch(to_be_parsed_freq)
            {
                case "770":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq770;
                    break;
                case "97":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq97;
                    break;
                case "24":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq24;
                    break;
                case "12":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq12;
                    break;
                case "6":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq6;
                    break;
                case "3":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq3;
                    break;
                case "0.4":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq04;
                    break;
                case "0.05":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq005;
                    break;
                case "fast":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.FreqA2B6_fast;
                    break;
                case "slow":
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.FreqA2B6_slow;
                    break;
                default:
                    sensor_freq = Sensor.TLx493D.LowPowerFrequency.Freq770;
                    break;
            }

            if (sensor.low_power_frequency_set(sensor_freq) != SensorResultType.OK)
            {
                // If the sensor rejects the rate, the previous item is restored. The handler is
                // detached first so that restore does not send a new request. The first selection
                // has no previous item, so the box is cleared.
                this.cbox_low_power_freq.SelectionChanged -= this.cbox_low_power_freq_SelectionChanged;
                // revert value
                this.cbox_low_power_freq.SelectedValue = (e.RemovedItems.Count > 0) ? e.RemovedItems[0] : null;
                this.cbox_low_power_freq.SelectionChanged += this.cbox_low_power_freq_SelectionChanged;
            }
            else
            {
                // On success, the power figure and listeners are updated from the frequency the
                // sensor now reports.
                this.sensor_power = ViewPowerHelp.current_uA_from_sensor_string(this.sensor);
                set_parameter("sensor_frequency", sensor.frequency);

            }

            // Runs whether or not the change worked, so the idle timeout always follows
            // sensor.frequency.
            WU_timer_set_freq(sensor.frequency);

        }

        #region form validation and special cases
        public void on_close()
        {
        }

        private void warn_X4_WU_incompatible()
        {
            MessageBox.Show("High Sensitivity X4 mode and WakeUp mode are not compatible.", "X4 and WakeUp not compatible", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        }
        #endregion

        #region X2

        /// <summary>
        /// Each range button asks the sensor for a new range. On error it logs and returns, leaving
        /// the displayed range unchanged.
        /// </summary>
        private void btn_x2_on_Click(object sender, RoutedEventArgs e)
        {
            if(ExtensionsCore.isError(sensor.set_X2()))
            {
                Log.error($"[ViewControl][Sensor {sensor}]" + "Set X2: {result}");
                return;
            }
            update_from_range();
        }

        private void btn_x2_off_Click(object sender, RoutedEventArgs e)
        {
            if (ExtensionsCore.isError(sensor.set_X1()))
            {
                Log.error($"[ViewControl][Sensor {sensor}]" + "Set X1: {result}");
                return;
            }
            update_from_range();
        }
        #endregion

        #region X4
        /// <summary>
        /// X4 is refused while wake-up is enabled, the reverse of the range check in btn_WU_Click.
        /// </summary>
        private void btn_x4_on_Click(object sender, RoutedEventArgs e)
        {
            if (sensor.WU_enabled == true)
            {
                warn_X4_WU_incompatible();
                return;
            }
            if (ExtensionsCore.isError(sensor.set_X4()))
            {
                Log.error($"[ViewControl][Sensor {sensor}]" + "Set X4: {result}");
                return;
            }
            update_from_range();
        }

        private void btn_x4_off_Click(object sender, RoutedEventArgs e)
        {
            // Turning X4 off steps back to X2, not to X1.
            if (ExtensionsCore.isError(sensor.set_X2()))
            {
                Log.error($"[ViewControl][Sensor {sensor}]" + "Set X2: {result}");
                return;
            }
            update_from_range();
        }
        #endregion

        private void update_from_range()
        {
            // Any range whose enum value is at or above X2 counts as X2 on. Only X4 itself counts
            // as X4 on.
            bool is_range_X2 = sensor.range >= Sensor.TLx493D.Range.X2;
            bool is_range_X4 = sensor.range == Sensor.TLx493D.Range.X4;

            this.grid_high_sense_x2.IsEnabled = !this.readout_on;
            // A black border marks the active choice in each on/off pair, and the other border is
            // transparent.
            this.border_x2_on.BorderBrush = (is_range_X2) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;
            this.border_x2_off.BorderBrush = (!is_range_X2) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;

            // X4 can be chosen only once X2 is active.
            this.grid_high_sense_x4.IsEnabled = is_range_X2;
            this.border_x4_on.BorderBrush = (is_range_X4) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;
            this.border_x4_off.BorderBrush = (!is_range_X4) ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;
            
            sensor_power = ViewPowerHelp.current_uA_from_sensor_string(sensor);
            // Recomputes power and sends the range to listeners after every range change and once
            // at init.
            set_parameter("sensor_range", sensor.range);
        }
    }
}
