/*
 * A WPF control that turns a stream of three-axis magnetic field frames into a rotation angle for
 * a magnet turning off its shaft axis. Every frame enters through accept_data. A magnet counts as
 * present when any axis reaches the presence threshold. While present, the signed half turns of
 * each axis pair are counted until two full turns are seen. Then the placement, the axis pair that
 * carries the rotating field, is fixed and the angle is computed from that pair. An optional
 * calibration removes offsets, amplitude mismatch and phase skew, with the _state machine deciding
 * which steps apply; results go to text boxes, a chart, a turn gauge, an animated 3D crank and an
 * optional log.
 */
using RALVEREL.Misc;
using RALVEREL.Sensor;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LiveCharts;
using LiveCharts.Wpf;
using System.Diagnostics;
using System.Threading;
using System;
using RALVEREL.Views;
using System.ComponentModel;
using GUI_TLx493D.Views.Dialogs;
using GUI_TLx493D.DataStructs;
using System.Collections.Generic;
using RALVEREL.DataStructs;

namespace GUI_TLx493D.Views.Scenarios.OutOfShaft
{
    public partial class ViewOutOfShaft : UserControl, RALVEREL.Views.IScenario, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the property setters below so that bindings against this control, which is its
        /// own DataContext, refresh.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Multiplies a radian value into degrees, so π becomes 180.
        /// </summary>
        const double rad2degree = 180.0 / System.Math.PI;
        /// <summary>
        /// A swing of more than 160° away from a pair's reference angle counts as one half turn in
        /// detect_mode_iterate.
        /// </summary>
        const float HALF_ARC = 160.0f;

        /// <summary>
        /// A frame counts as showing a magnet when the magnitude on at least one axis is 5 mT or
        /// more.
        /// </summary>
        const double PRESENCE_THOLD_mT = 5;

        /// <summary>
        /// Also sets the frame period of the crank fade, which is 1000 / 60 = 16 ms in integer
        /// math.
        /// </summary>
        const int VIEW_FPS_CAP = 60;
        /// <summary>
        /// Each chart series keeps at most this many points, and the oldest point is dropped first.
        /// </summary>
        const int CHART_SAMPLES_COUNT = 100;

        /// <summary>
        /// A calibrated angle within ±1.5° of 45° or 135° counts as a sample there; the same
        /// tolerance is handed to the single calibration dialog.
        /// </summary>
        const double CAL_SINGLE_ALLOWED_ANGLE_ERR = 1.5;
        /// <summary>
        /// Weight of a new phase error estimate in learn_phase_corr, paired there with a 0.98
        /// weight for the old value.
        /// </summary>
        const double CAL_PHASE_CORR_LEARN_RATE = 0.02;

        /// <summary>
        /// Its update flag gates the chart, gauge and crank animation work in accept_data; it is
        /// built with VIEW_FPS_CAP.
        /// </summary>
        RALVEREL.Misc.RefreshRateData rrate_general = new RALVEREL.Misc.RefreshRateData(VIEW_FPS_CAP);
        /// <summary>
        /// Its update flag gates the text box refresh in accept_data; it is built with 10.
        /// </summary>
        RALVEREL.Misc.RefreshRateData rrate_labels = new RALVEREL.Misc.RefreshRateData(10);

        /// <summary>
        /// Background of the 3D group box while placement detection is in progress.
        /// </summary>
        readonly SolidColorBrush brush_position_bg = new SolidColorBrush(Color.FromRgb(252, 252, 194));

        /// <summary>
        /// Set through accept_parameter("readout"); single calibration and some log actions depend
        /// on it.
        /// </summary>
        bool readout_on = false;
        /// <summary>
        /// Current step of the state machine; set_state is its only writer.
        /// </summary>
        volatile State _state = State.MODE_UNKNOWN_IDLE;

        /// <summary>
        /// Axis pair that carries the rotating field; written only by set_placement, and Unknown
        /// until detection ends.
        /// </summary>
        volatile Placement placement = Placement.Unknown;
        /// <summary>
        /// DETECT lets detect_mode_decide pick the pair; the other values force a pair through a
        /// numeric cast to Placement.
        /// </summary>
        PlacementDetection placement_detection = PlacementDetection.DETECT;
        /// <summary>
        /// True once crank_show has finished and false once crank_hide has finished.
        /// </summary>
        bool crank_shown = false;
        /// <summary>
        /// Set before an animation thread starts and cleared by that thread at its end, so
        /// accept_data never starts a second fade while one runs.
        /// </summary>
        volatile bool animation_running = false;
        Thread th_animations;

        /// <summary>
        /// Per-axis extremes in mT since the last reset to MODE_UNKNOWN_IDLE; they feed placement
        /// detection and the offset and amplitude calibration.
        /// </summary>
        float x_min, x_max, y_min, y_max, z_min, z_max;
        /// <summary>
        /// Reference angle of each axis pair, in −180..180; it moves to the current angle every
        /// time a half turn is counted.
        /// </summary>
        float start_angle_xy, start_angle_xz, start_angle_yz;
        /// <summary>
        /// Signed half-turn counts per axis pair; a magnitude of 4, two full turns one way, ends
        /// detection, and turns back and forth cancel out.
        /// </summary>
        int halves_count_xy, halves_count_xz, halves_count_yz;

        /// <summary>
        /// Presence result of the previous frame, used to detect insertion and removal edges; it
        /// also adds one step to the progress bar.
        /// </summary>
        volatile bool crank_inserted_old = false;

        /// <summary>
        /// Whole turns added to the gauge label; changed when the gauge angle wraps across 0/360.
        /// </summary>
        int turns = 0;
        /// <summary>
        /// Gauge angle of the previous chart update, used for that wrap test.
        /// </summary>
        double turns_last_angle = 0;

        volatile bool _logging_on = false;
        /// <summary>
        /// Frames are appended while _logging_on is set and remain until btn_log_clear_Click.
        /// </summary>
        GUI_TLx493D.DataStructs.LoggingData_OutOfShaft _logging_data = new GUI_TLx493D.DataStructs.LoggingData_OutOfShaft();

        /// <summary>
        /// Set through accept_parameter("sensor"); its name and mode are copied into the log before
        /// viewing or saving.
        /// </summary>
        RALVEREL.Sensor.TLx493D _sensor;

        /// <summary>
        /// Backing field of series_collect_angle, which holds both angle series.
        /// </summary>
        LiveCharts.SeriesCollection _series_collect_angle;

        LineSeries series_angle_uncalib;
        LineSeries series_angle_calib;

        string _calib_status = "Not Calibrated";


        /// <summary>
        /// Offsets and amplitudes are in mT for the B0 and B1 axes of the placement; phase_corr is
        /// in radians.
        /// </summary>
        _CalibData calib_data;

        /// <summary>
        /// Content of the modal single calibration window; accept_data feeds it angles and reports
        /// the 45° and 135° samples to it.
        /// </summary>
        ViewCalibration uc_calib_single;
        /// <summary>
        /// Magnitude of the normalized field vector at the last frame whose calibrated angle fell
        /// near 45°.
        /// </summary>
        double mag_45;
        /// <summary>
        /// Same as mag_45, for frames near 135°.
        /// </summary>
        double mag_135;
        /// <summary>
        /// Set on the first 45° sample after a calibration starts; together with calib_sampled_135
        /// it permits the phase_corr computation.
        /// </summary>
        bool calib_sampled_45;
        bool calib_sampled_135;
        /// <summary>
        /// Set when the calibrated angle is more than 30° from both 45° and 135°, and cleared by
        /// each learning step, so the magnet must leave those windows before the next step.
        /// </summary>
        bool allow_learn_phase_corr_step = false;


        /// <summary>
        /// Builds both chart series and hides the 3D crank. It then enters MODE_UNKNOWN_IDLE, so
        /// the min/max values are reset before any frame arrives.
        /// </summary>
        public ViewOutOfShaft()
        {
            InitializeComponent();

            // The crank model is only put back by crank_show once a placement is known.
            if (this.group_3d.Children.Contains(this.geo_crank))
            {
                this.group_3d.Children.Remove(this.geo_crank);
            }

            this.color_crank.Opacity = 0;

            this.gauge_angle.DisableAnimations = true;
            // Shows turns plus the gauge fraction; with turns 2 and value 90 the label reads "2.25
            // turns".
            this.gauge_angle.LabelFormatter = (value) =>
            {
                return string.Format("{0:F2} turns", turns + (value / 360.0));
            };

            this.series_angle_uncalib = new LineSeries
            {
                Title = "Angle Uncalibrated",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Red,
                LineSmoothness = 0.0
            };

            this.series_angle_calib = new LineSeries
            {
                Title = "Angle Calibrated",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Blue,
                LineSmoothness = 0.0
            };

            // The collection is assigned before DataContext is set, so the first binding already
            // sees both series.
            update_chart_series();

            this.set_state(State.MODE_UNKNOWN_IDLE);

            this.chart.DisableAnimations = true;

            this.DataContext = this;
        }

        /// <summary>
        /// The setter raises PropertyChanged so the bound status text follows the calibration
        /// state.
        /// </summary>
        public string calib_status
        {
            get
            {
                return this._calib_status;
            }
            set
            {
                this._calib_status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(calib_status)));
            }
        }

        /// <summary>
        /// Derived from the state, the logging flag and the log size. Assigning any value, callers
        /// use null, only raises the change notification.
        /// </summary>
        public string logging_status
        {
            get
            {
                if (this.is_mode_known())
                {
                    if (this._logging_on) return "Logging Running";
                    else if (this._logging_data.frames.Count > 0) return "Logging Paused";
                    else return "Nothing Logged";
                }
                else return "Crank Position Unknown";
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(logging_status)));
            }
        }

        /// <summary>
        /// Stores the new state first and then applies its side effects, so code run inside
        /// (update_controls, the calibration checks, the status text) already sees the new state.
        /// UI work goes through Dispatcher.Invoke because the call may arrive on the frame path.
        /// </summary>
        void set_state(State state_new)
        {
            this._state = state_new;
            switch (state_new)
            {

                case State.MODE_UNKNOWN_IDLE:
                    // Placement is Unknown; the first detection frame sets every min and max
                    this.x_min = this.y_min = this.z_min = float.MaxValue;
                    // MinValue and MaxValue make the first Math.Min and Math.Max in accept_data
                    // take that frame's values directly.
                    this.x_max = this.y_max = this.z_max = float.MinValue;

                    this.Dispatcher.Invoke(() =>
                    {
                        this.update_calib_progress(true);
                        this.update_warn_remove_crank();
                        this.turns = 0;
                        this.gauge_angle.Value = 0.0;

                        // Chart updating is paused while the series are cleared and resumed
                        // afterwards; the same pattern is used for every series change.
                        this.chart.UpdaterState = UpdaterState.Paused;
                        this.series_angle_calib.Values.Clear();
                        this.series_angle_uncalib.Values.Clear();
                        this.chart.UpdaterState = UpdaterState.Running;

                        this.tbox_angle_uncal.Text = "-";
                        this.tbox_angle_cal.Text = "-";
                        this.tbox_angle_dif.Text = "-";
                        this.tbox_cal_ampl.Text = "-";
                        this.tbox_cal_offset_B0.Text = "-";
                        this.tbox_cal_offset_B1.Text = "-";
                        this.tbox_cal_phase_err.Text = "-";
                        this.calib_status = "Not Calibrated";

                        set_placement(Placement.Unknown);

                        // Logging is stopped by unchecking the toggle and running its click
                        // handler, so _logging_on, the button text and the status change together.
                        if (this._logging_on)
                        {
                            this.tbtn_log.IsChecked = false;
                            this.tbtn_log_Click(null, null);
                        }

                        this.update_controls();
                    });
                    break;

                // update_calib_progress marshals itself to the UI thread, so no Dispatcher call is
                // needed here.
                case State.MODE_UNKNOWN_DETECTING:
                    // Placement is Unknown, but min / max of all axes are being checked
                    this.update_calib_progress(true);
                    break;

                case State.MODE_KNOWN:
                    this.Dispatcher.Invoke(() =>
                    {
                        this.update_calib_progress(false);
                        this.update_warn_remove_crank();

                        this.chart.UpdaterState = UpdaterState.Paused;
                        this.series_angle_calib.Values.Clear();
                        this.chart.UpdaterState = UpdaterState.Running;

                        this.tbox_angle_uncal.Text = "-";
                        this.tbox_angle_cal.Text = "-";
                        this.tbox_angle_dif.Text = "-";
                        this.tbox_cal_ampl.Text = "-";
                        this.tbox_cal_offset_B0.Text = "-";
                        this.tbox_cal_offset_B1.Text = "-";
                        this.tbox_cal_phase_err.Text = "-";
                        this.calib_status = "Not Calibrated";

                        this.update_controls();
                    });
                    break;

                // Offsets and amplitudes come from the min/max values at this moment. Continuous
                // calibration only starts updating them again in CALIB_CONTI_DONE; until then they
                // keep the values from the detection turns.
                case State.CALIB_SINGLE_STARTED:
                case State.CALIB_CONTI_STARTED:
                    // Requires placement
                    this.update_calib_amp_off();
                    // The calibrated series is emptied because it only receives points in the DONE
                    // and HOLD states.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.chart.UpdaterState = UpdaterState.Paused;
                        this.series_angle_calib.Values.Clear();
                        this.chart.UpdaterState = UpdaterState.Running;

                        this.tbox_angle_uncal.Text = "-";
                        this.tbox_angle_cal.Text = "-";
                        this.tbox_angle_dif.Text = "-";
                        this.tbox_cal_ampl.Text = "-";
                        this.tbox_cal_offset_B0.Text = "-";
                        this.tbox_cal_offset_B1.Text = "-";
                        this.tbox_cal_phase_err.Text = "-";
                        this.calib_status = "Not Calibrated";

                        this.update_controls();
                    });
                    break;
                    
                case State.CALIB_SINGLE_DONE:
                case State.CALIB_CONTI_DONE:
                    // Requires placement + offset and amplitude calb
                    this.Dispatcher.Invoke(() =>
                    {
                        // make calibrated series align with uncalibrated
                        for (int i = 0; i < this.series_angle_uncalib.Values.Count; i++)
                        {
                            this.series_angle_calib.Values.Add(double.NaN);
                        }
                        // _state already holds the new value, so this tells the two DONE states
                        // apart.
                        if (State.CALIB_SINGLE_DONE == this._state)
                        {
                            this.calib_status = "Calibrated Once";
                        }
                        else
                        {
                            this.calib_status = "Calibrating Continuously";
                        }
                        this.update_controls();
                    });
                    break;

                // Reached only from btn_calib_cont_Click on the UI thread, so no Dispatcher call
                // is used. Min/max tracking and phase learning stop, but the current calibration
                // stays applied.
                case State.CALIB_CONTI_HOLD:
                    // Same as above, but pause calibration
                    this.calib_status = "Calibrating Continuously (paused)";
                    this.update_controls();
                    break;
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged so the chart binding picks up a newly assigned
        /// collection.
        /// </summary>
        public LiveCharts.SeriesCollection series_collect_angle
        {
            get
            {
                return this._series_collect_angle;
            }
            set
            {
                this._series_collect_angle = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(series_collect_angle)));
            }
        }

        void update_chart_series()
        {
            SeriesCollection stmp = new SeriesCollection();
            stmp.Add(this.series_angle_uncalib);
            stmp.Add(this.series_angle_calib);
            this.series_collect_angle = stmp;
        }

        /// <summary>
        /// Offset is the midpoint of the min/max range of each placement axis, and amplitude is
        /// half that range. For example, x from −20 to 30 mT gives an offset of 5 and an amplitude
        /// of 25. An Unknown placement sets all four values to 0.
        /// </summary>
        private void update_calib_amp_off()
        {
            double B0_max_mT, B0_min_mT;
            double B1_max_mT, B1_min_mT;

            switch (this.placement)
            {
                case Placement.XY:
                    B0_min_mT = this.x_min;
                    B0_max_mT = this.x_max;
                    B1_min_mT = this.y_min;
                    B1_max_mT = this.y_max;
                    break;

                case Placement.XZ:
                    B0_min_mT = this.x_min;
                    B0_max_mT = this.x_max;
                    B1_min_mT = this.z_min;
                    B1_max_mT = this.z_max;
                    break;

                case Placement.YZ:
                    B0_min_mT = this.y_min;
                    B0_max_mT = this.y_max;
                    B1_min_mT = this.z_min;
                    B1_max_mT = this.z_max;
                    break;

                default:
                    B0_min_mT = 0;
                    B0_max_mT = 0;
                    B1_min_mT = 0;
                    B1_max_mT = 0;
                    break;
            }

            this.calib_data.B0_offset = (B0_max_mT + B0_min_mT) / 2;
            this.calib_data.B1_offset = (B1_max_mT + B1_min_mT) / 2;
            this.calib_data.B0_amp = (B0_max_mT - B0_min_mT) / 2;
            this.calib_data.B1_amp = (B1_max_mT - B1_min_mT) / 2;
        }


        /// <summary>
        /// Handles one sensor frame in a fixed order: presence edge, min/max tracking, detection
        /// step, angle and calibration math, logging, then rate-limited label and chart updates.
        /// Each later step sees the state changes made by the earlier ones in the same frame.
        /// </summary>
        public void accept_data(object data)
        {
            // The argument is expected to be a DataframeTLx493D; the cast throws for any other
            // type.
            RALVEREL.DataStructs.DataframeTLx493D frame = (RALVEREL.DataStructs.DataframeTLx493D)data;

            bool crank_inserted = this.is_crank_inserted(frame);
            // Removing the magnet discards detection and returns to MODE_UNKNOWN_IDLE; inserting
            // it records the start angles and begins detection with this frame.
            if (crank_inserted != crank_inserted_old)
            {
                // crank was removed / inserted
                this.crank_inserted_old = crank_inserted;
                if (!crank_inserted)
                {
                    detect_mode_discard();
                }
                else
                {
                    detect_mode_start(frame);
                }
            }

            if ((State.MODE_UNKNOWN_DETECTING == this._state) || (State.CALIB_CONTI_DONE == this._state))
            {
                // check all axis min / max for auto placement detection (or) calibration update
                this.x_min = Math.Min(frame.x_mT, this.x_min);
                this.x_max = Math.Max(frame.x_mT, this.x_max);
                this.y_min = Math.Min(frame.y_mT, this.y_min);
                this.y_max = Math.Max(frame.y_mT, this.y_max);
                this.z_min = Math.Min(frame.z_mT, this.z_min);
                this.z_max = Math.Max(frame.z_mT, this.z_max);

                if (State.CALIB_CONTI_DONE == this._state)
                {
                    // Update offset and amplitude automatically
                    update_calib_amp_off();
                }
            }

            // Runs after the min/max update, so a placement decided on this frame includes its own
            // values.
            if (State.MODE_UNKNOWN_DETECTING == this._state)
            {
                // checking angle progression for auto placement detection
                detect_mode_iterate(frame);
            }

            // These stay 0 while the mode is unknown, and the log records them that way.
            double B0_mT = 0;
            double B1_mT = 0;
            double angle_uncal_dgr = 0;
            double angle_calib_dgr = 0;

            if (this.is_mode_known())
            {
                axes_mT(frame, this.placement, out B0_mT, out B1_mT);
                angle_uncal_dgr = angle_dgr(B0_mT, B1_mT);

                if (this.is_calib_amp_off())
                {
                    // Maps each axis onto about −1..1; for example B0 = 30 mT with offset 5 and
                    // amplitude 25 gives 1.0.
                    B0_mT = (B0_mT - this.calib_data.B0_offset) / this.calib_data.B0_amp;
                    B1_mT = (B1_mT - this.calib_data.B1_offset) / this.calib_data.B1_amp;
                    angle_calib_dgr = angle_dgr(B0_mT, B1_mT);

                    // Feed phase correction
                    bool is45 = Math.Abs(angle_calib_dgr - 45) < CAL_SINGLE_ALLOWED_ANGLE_ERR;
                    bool is135 = Math.Abs(angle_calib_dgr - 135) < CAL_SINGLE_ALLOWED_ANGLE_ERR;
                    if (is45 || is135)
                    {
                        if (is45)
                        {
                            this.mag_45 = magnitude(B0_mT, B1_mT);
                        }
                        else
                        {
                            this.mag_135 = magnitude(B0_mT, B1_mT);
                        }

                        // phase_corr is computed only when the other angle was already sampled on
                        // an earlier frame, because the flags are set after this check. Continuous
                        // calibration then moves to CALIB_CONTI_DONE, while single calibration
                        // stays started until its dialog closes.
                        if (State.CALIB_SINGLE_STARTED == this._state || State.CALIB_CONTI_STARTED == this._state)
                        {
                            if ((is45 && calib_sampled_135) || (is135 && calib_sampled_45))
                            {
                                this.calib_data.phase_corr = phase_corr(this.mag_45, this.mag_135);

                                if (State.CALIB_CONTI_STARTED == this._state)
                                {
                                    this.set_state(State.CALIB_CONTI_DONE);
                                }
                            }

                            // Only the first sample of each angle sets its flag and notifies the
                            // single calibration dialog.
                            if (!this.calib_sampled_45 && is45)
                            {
                                this.calib_sampled_45 = true;
                                if (State.CALIB_SINGLE_STARTED == this._state)
                                {
                                    this.uc_calib_single.set_sampled_45();
                                }
                            }
                            else if (!this.calib_sampled_135 && is135)
                            {
                                this.calib_sampled_135 = true;
                                if (State.CALIB_SINGLE_STARTED == this._state)
                                {
                                    this.uc_calib_single.set_sampled_135();
                                }
                            }
                        }
                        else if (State.CALIB_CONTI_DONE == this._state)
                        {
                            learn_phase_corr();
                        }
                    }
                    else if ((Math.Abs(angle_calib_dgr - 45) > 30) && (Math.Abs(angle_calib_dgr - 135) > 30))
                    {
                        allow_learn_phase_corr_step = true;
                    }

                    // Add offset and apply amplitude and phase correction for visualization
                    if (this.is_calib_amp_off_phase())
                    {
                        // Undoes the phase skew applied to B1 and then uses the same atan2 + 180
                        // form as angle_dgr. With phase_corr 0, Bx_new equals B1 and the result
                        // equals the offset- and amplitude-corrected angle.
                        double Bx_new = (B1_mT - B0_mT * Math.Sin(-this.calib_data.phase_corr)) / Math.Cos(-this.calib_data.phase_corr);
                        angle_calib_dgr = Math.Atan2(B0_mT, Bx_new) * rad2degree + 180;
                    }
                }
            }
             
            // The logged frame is written field by field; without full calibration the calibration
            // columns hold neutral values (ratio 1, offsets 0, phase 0).
            if (this._logging_on)
            {
                LoggingFrame_OutOfShaft lf;
                lf.x_mT = frame.x_mT;
                lf.y_mT = frame.y_mT;
                lf.z_mT = frame.z_mT;
                lf.angle_uncal = angle_uncal_dgr;
                if (this.is_calib_amp_off_phase())
                {
                    lf.angle_cal = (this.is_calib_amp_off_phase()) ? angle_calib_dgr : 0;
                    // The ratio is B1/B0, matching ampl_name, and the phase is logged in degrees.
                    lf.amp_ratio = this.calib_data.B1_amp / this.calib_data.B0_amp;
                    lf.B0_offset = this.calib_data.B0_offset;
                    lf.B1_offset = this.calib_data.B1_offset;
                    lf.phase_corr = this.calib_data.phase_corr * rad2degree;
                }
                else
                {
                    lf.angle_cal = 0;
                    lf.amp_ratio = 1;
                    lf.B0_offset = 0;
                    lf.B1_offset = 0;
                    lf.phase_corr = 0;
                }
                lf.cal = this.is_calib_amp_off_phase();
                // Marks frames taken while continuous calibration is done or on hold.
                lf.autocal = (State.CALIB_CONTI_DONE == this._state) || (State.CALIB_CONTI_HOLD == this._state);
                this._logging_data.frames.AddLast(lf);
            }

            // The angles used here are the values computed above for this frame, captured by the
            // lambda.
            if (this.rrate_labels.update)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.tbox_x.Text = string.Format("{0,6:F1}mT {1,5:0}LSB", frame.x_mT, frame.x_LSB);
                    this.tbox_y.Text = string.Format("{0,6:F1}mT {1,5:0}LSB", frame.y_mT, frame.y_LSB);
                    this.tbox_z.Text = string.Format("{0,6:F1}mT {1,5:0}LSB", frame.z_mT, frame.z_LSB);
                    this.tbox_angle_uncal.Text = string.Format("{0,6:F1}°", angle_uncal_dgr);
                    if (this.is_calib_amp_off_phase())
                    {
                        this.tbox_angle_cal.Text = string.Format("{0,6:F1}°", angle_calib_dgr);
                        this.tbox_angle_dif.Text = string.Format("{0,6:F1}°", angle_calib_dgr - angle_uncal_dgr);
                        this.tbox_cal_ampl.Text = string.Format("{0,6:F1}", this.calib_data.B1_amp / this.calib_data.B0_amp);
                        this.tbox_cal_phase_err.Text = string.Format("{0,6:F1}°", this.calib_data.phase_corr * rad2degree);
                        this.tbox_cal_offset_B0.Text = string.Format("{0,5:F1}mT", this.calib_data.B0_offset);
                        this.tbox_cal_offset_B1.Text = string.Format("{0,5:F1}mT", this.calib_data.B1_offset);
                    }
                });
            }

            if (this.rrate_general.update)
            {
                bool mode_is_known = this.is_mode_known();
                // A fade starts only when none is running and the shown crank disagrees with
                // whether the mode is known: crank_show after detection, crank_hide after a reset.
                if (!this.animation_running && (this.crank_shown != mode_is_known))
                {
                    // show / hide crank
                    if (mode_is_known)
                    {
                        th_animations = new Thread(crank_show);
                        animation_running = true;
                        th_animations.Start();
                    }
                    else
                    {
                        th_animations = new Thread(crank_hide);
                        animation_running = true;
                        th_animations.Start();
                    }
                }

                this.Dispatcher.Invoke(() =>
                {
                    // only add angles to chart and progress gauge manually if no animation is running
                    if ((this.crank_shown && !this.animation_running) || (!this.crank_shown && this.animation_running))
                    {
                        // During any calibration state the offset- and amplitude-corrected angle
                        // drives the gauge, the dialog and the 3D rotation.
                        double a = this.is_calib_amp_off() ? angle_calib_dgr : angle_uncal_dgr;
                        double angle_gauge = 360 - a;
                        // Crossing the 0/360 seam bumps the count; for example, a last gauge angle
                        // of 350 and a new one of 10 adds one turn, and the reverse subtracts one.
                        if (this.turns_last_angle > 280 && angle_gauge < 40) this.turns++;
                        else if (this.turns_last_angle < 40 && angle_gauge > 280) this.turns--;
                        this.turns_last_angle = angle_gauge;


                        // The single calibration dialog receives angles at the chart rate, not at
                        // the frame rate.
                        if (this._state == State.CALIB_SINGLE_STARTED)
                        {
                            this.uc_calib_single.accept_data(a);
                        }

                        this.chart.UpdaterState = UpdaterState.Paused;
                        this.series_angle_uncalib.Values.Add(angle_uncal_dgr);
                        if (this.series_angle_uncalib.Values.Count > CHART_SAMPLES_COUNT)
                        {
                            this.series_angle_uncalib.Values.RemoveAt(0);
                        }
                        if (this.is_calib_amp_off_phase())
                        {
                            this.series_angle_calib.Values.Add(angle_calib_dgr);
                            if (this.series_angle_calib.Values.Count > CHART_SAMPLES_COUNT)
                            {
                                this.series_angle_calib.Values.RemoveAt(0);
                            }
                        }
                        this.chart.UpdaterState = UpdaterState.Running;
                        this.gauge_angle.Value = angle_gauge;
                        this.rot_crank_angle.Angle = a;
                    }
                });
            }
        }

        /// <summary>
        /// Blends the new error estimate into phase_corr with weights 0.98 and 0.02, so a steady
        /// error e brings phase_corr toward e. For example, starting at 0 with e = 0.1 rad, one
        /// step gives 0.002 rad. The step runs only when armed and then disarms itself.
        /// </summary>
        private void learn_phase_corr()
        {
            if (this.allow_learn_phase_corr_step)
            {
                this.allow_learn_phase_corr_step = false;

                // Same formula as phase_corr(), applied to the latest 45° and 135° magnitudes.
                double e = 2 * Math.Atan2(this.mag_135 - this.mag_45, this.mag_135 + this.mag_45);

                this.calib_data.phase_corr = 0.98 * this.calib_data.phase_corr + CAL_PHASE_CORR_LEARN_RATE * e;
            }
        }

        /// <summary>
        /// Selects the two axis readings named by the placement; Unknown returns 0 for both.
        /// </summary>
        private void axes_mT(RALVEREL.DataStructs.DataframeTLx493D frame, Placement place, out double B0_mT, out double B1_mT)
        {
            switch (place)
            {
                case Placement.XY:
                    B0_mT = frame.x_mT;
                    B1_mT = frame.y_mT;
                    break;

                case Placement.XZ:
                    B0_mT = frame.x_mT;
                    B1_mT = frame.z_mT;
                    break;

                case Placement.YZ:
                    B0_mT = frame.y_mT;
                    B1_mT = frame.z_mT;
                    break;

                default:
                    B0_mT = 0;
                    B1_mT = 0;
                    break;
            }
        }

        /// <summary>
        /// Recomputes which buttons are enabled from the state, readout_on, _logging_on and the log
        /// size; it must run on the UI thread.
        /// </summary>
        void update_controls()
        {
            this.tbtn_log.IsEnabled = this.is_mode_known();

            // Log actions need at least one frame and are blocked only while logging and readout
            // are both on.
            bool enable_logging_data_action = (this._logging_data.frames.Count > 0) && (!this._logging_on || !this.readout_on);
            this.btn_log_view.IsEnabled = enable_logging_data_action;
            this.btn_log_save.IsEnabled = enable_logging_data_action;
            this.btn_log_clear.IsEnabled = enable_logging_data_action;
            this.logging_status = null;

            bool calibrating_continuously = _state == State.CALIB_CONTI_DONE || _state == State.CALIB_CONTI_STARTED;

            // Single calibration needs live readout because its dialog waits for incoming angles.
            this.btn_calib_single.IsEnabled = this.is_mode_known() && this.readout_on;
            this.btn_calib_cont.IsEnabled = this.is_mode_known();
            // Brackets mark continuous calibration as active; on hold shows the plain text.
            this.btn_calib_cont.Content = calibrating_continuously
                ? "[Calibrate (Continuous)]" : "Calibrate (Continuous)";
            // Clearing is possible in every calibration state, since those are the states where
            // offsets are applied.
            this.btn_calib_clear.IsEnabled = this.is_calib_amp_off();
        }

        /// <summary>
        /// Euclidean length of the (B0, B1) vector.
        /// </summary>
        private static double magnitude(double B0_mT, double B1_mT)
        {
            return Math.Sqrt(Math.Pow(B0_mT, 2) + Math.Pow(B1_mT, 2));
        }

        /// <summary>
        /// Equal magnitudes give 0. For example mag_135 = 1.1 and mag_45 = 0.9 give 2·atan2(0.2,
        /// 2.0) ≈ 0.199 rad, about 11.4°.
        /// </summary>
        private static double phase_corr(double mag_45, double mag_135)
        {
            return 2 * Math.Atan2(mag_135 - mag_45, mag_135 + mag_45);
        }

        /// <summary>
        /// True in MODE_KNOWN and in every calibration state.
        /// </summary>
        private bool is_mode_known()
        {
            return (State.MODE_UNKNOWN_IDLE != this._state)
                && (State.MODE_UNKNOWN_DETECTING != this._state);
        }

        /// <summary>
        /// True in the STARTED, DONE and HOLD calibration states, the ones where offsets and
        /// amplitudes are applied.
        /// </summary>
        private bool is_calib_amp_off()
        {
            return (State.MODE_KNOWN != this._state)
                && (State.MODE_UNKNOWN_IDLE != this._state)
                && (State.MODE_UNKNOWN_DETECTING != this._state);
        }

        /// <summary>
        /// True only in the DONE and HOLD states, the ones where phase correction is also applied.
        /// </summary>
        private bool is_calib_amp_off_phase()
        {
            return (State.CALIB_SINGLE_DONE == this._state)
                        || (State.CALIB_CONTI_DONE == this._state)
                        || (State.CALIB_CONTI_HOLD == this._state);
        }

        /// <summary>
        /// True when any axis magnitude is not below the threshold; a NaN reading also counts as
        /// present because every comparison with NaN is false.
        /// </summary>
        private bool is_crank_inserted(RALVEREL.DataStructs.DataframeTLx493D frame)
        {
            return
                !(Math.Abs(frame.x_mT) < PRESENCE_THOLD_mT) ||
                !(Math.Abs(frame.y_mT) < PRESENCE_THOLD_mT) ||
                !(Math.Abs(frame.z_mT) < PRESENCE_THOLD_mT);
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when needed. The bar shows 25 per largest half-turn
        /// count, plus 25 while a magnet is present; for example two half turns with the magnet in
        /// give 75.
        /// </summary>
        private void update_calib_progress(bool show)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => { this.update_calib_progress(show); });
            }
            else
            {
                if (show)
                {
                    int index_max = Math.Max(
                        Math.Abs(this.halves_count_xy),
                        Math.Max(
                            Math.Abs(this.halves_count_xz),
                            Math.Abs(this.halves_count_yz))) + (this.crank_inserted_old ? 1 : 0);
                    this.pb_calib.Value = 25 * index_max;
                    this.pb_calib.Visibility = Visibility.Visible;
                    this.tb_mode_detect_hint.Visibility = Visibility.Visible;
                    this.gb_3d.Background = this.brush_position_bg;
                }
                else
                {
                    this.pb_calib.Visibility = Visibility.Hidden;
                    this.tb_mode_detect_hint.Visibility = Visibility.Hidden;
                    this.gb_3d.Background = Brushes.White;
                }
            }
        }

        /// <summary>
        /// Only "sensor" and "readout" are handled; any other name is ignored.
        /// </summary>
        public void accept_parameter(string name, object value)
        {
            switch (name)
            {
                case "sensor":
                    this._sensor = (RALVEREL.Sensor.TLx493D)value;
                    break;

                case "readout":
                    this.readout_on = (bool)value;
                    update_controls();
                    break;
            }
        }

        /// <summary>
        /// Refreshes the controls so the enabled states match the values stored while the view was
        /// closed.
        /// </summary>
        public void on_open()
        {
            update_controls();
        }

        /// <summary>
        /// atan2 with B0 as the first argument, shifted by 180 into 0..360. For example B0 = 1, B1
        /// = 0 gives 270, and B0 = 0, B1 = 1 gives 180.
        /// </summary>
        private static double angle_dgr(double B0_mT, double B1_mT)
        {
            return Math.Atan2(B0_mT, B1_mT) * rad2degree + 180;
        }

        /// <summary>
        /// Unshifted, in −180..180; used only for half-turn detection.
        /// </summary>
        private float angle_xy_dgr(RALVEREL.DataStructs.DataframeTLx493D data)
        {
            return (float)(Math.Atan2(data.x_mT, data.y_mT) * rad2degree);
        }
        private float angle_xz_dgr(RALVEREL.DataStructs.DataframeTLx493D data)
        {
            return (float)(Math.Atan2(data.x_mT, data.z_mT) * rad2degree);
        }
        private float angle_yz_dgr(RALVEREL.DataStructs.DataframeTLx493D data)
        {
            return (float)(Math.Atan2(data.y_mT, data.z_mT) * rad2degree);
        }

        /// <summary>
        /// Toggles between DONE and HOLD. From any other known state it restarts continuous
        /// calibration with both samples cleared; pressing it during CALIB_CONTI_STARTED therefore
        /// restarts the sampling.
        /// </summary>
        private void btn_calib_cont_Click(object sender, RoutedEventArgs e)
        {
            if (State.CALIB_CONTI_DONE == this._state)
            {
                this.set_state(State.CALIB_CONTI_HOLD);
            }
            else if (State.CALIB_CONTI_HOLD == this._state)
            {
                this.set_state(State.CALIB_CONTI_DONE);
            }
            else
            {
                if (this.is_mode_known())
                {
                    this.calib_sampled_45 = false;
                    this.calib_sampled_135 = false;
                    this.set_state(State.CALIB_CONTI_STARTED);
                }
            }
        }

        private void tbtn_log_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; comparing with true treats null as off.
            this._logging_on = true == this.tbtn_log.IsChecked;
            this.tbtn_log.Content = this._logging_on ? "[Logging]" : "Logging";
            this.logging_status = null;
            this.update_controls();
        }

        private void btn_log_clear_Click(object sender, RoutedEventArgs e)
        {
            this._logging_data.frames.Clear();
            this.update_controls();
        }

        /// <summary>
        /// Copies the axis names and sensor details into the log before showing it in a modal
        /// window. The save window created from the view shares the same log object.
        /// </summary>
        private void btn_log_view_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Window
            {
                Width = this.ActualWidth,
                Height = this.ActualHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Title = "View Logged Data",
                Icon = ((MainWindow)Application.Current.MainWindow).Icon
            };

            this._logging_data.B0 = this.B0_name;
            this._logging_data.B1 = this.B1_name;
            this._logging_data.sensor_name = this._sensor.ToString();
            this._logging_data.sensor_mode = this._sensor.mode;

            ViewLoggingView view_log = new ViewLoggingView();
            view_log.set_data(this._logging_data);
            view_log.win_save_factory = () =>
            {
                Window res = ViewLoggingSaveFile.factory();
                ViewLoggingSaveFile view = ((ViewLoggingSaveFile)res.Content);
                view.logging_data = this._logging_data;
                return res;
            };

            win.Content = view_log;
            win.ShowDialog();
        }

        /// <summary>
        /// Fills the same log metadata as the view action and then opens the save dialog modally.
        /// </summary>
        private void btn_log_save_Click(object sender, RoutedEventArgs e)
        {
            this._logging_data.B0 = this.B0_name;
            this._logging_data.B1 = this.B1_name;
            this._logging_data.sensor_name = this._sensor.ToString();
            this._logging_data.sensor_mode = this._sensor.mode;

            Window win = ViewLoggingSaveFile.factory();
            win.Icon = ((MainWindow)Application.Current.MainWindow).Icon;
            ((ViewLoggingSaveFile)win.Content).logging_data = this._logging_data;

            win.ShowDialog();
        }

        /// <summary>
        /// Axis letter of B0 for the current placement, or '?' while it is unknown.
        /// </summary>
        public char B0_name
        {
            get
            {
                switch (this.placement)
                {
                    case Placement.XZ:
                    case Placement.XY:
                        return 'X';
                    case Placement.YZ:
                        return 'Y';
                    default:
                        return '?';
                }
            }
        }
        
        /// <summary>
        /// Axis letter of B1 for the current placement, or '?' while it is unknown.
        /// </summary>
        public char B1_name
        {
            get
            {
                switch (this.placement)
                {
                    case Placement.YZ:
                    case Placement.XZ:
                        return 'Z';
                    case Placement.XY:
                        return 'Y';
                    default:
                        return '?';
                }
            }
        }

        /// <summary>
        /// Names the amplitude ratio B1/B0; for XZ this reads "Z/X".
        /// </summary>
        public string ampl_name
        {
            get
            {
                return B1_name.ToString() + '/' + B0_name.ToString();
            }
        }

        private void btn_log_hint_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Window
            {
                Width = 596,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Help: Logging",
                Content = new ViewLoggingHelp(),
                Icon = ((MainWindow)Application.Current.MainWindow).Icon
            };
            win.ShowDialog();
        }

        /// <summary>
        /// MODE_KNOWN drops all calibration values from use and resets the calibration texts and
        /// status.
        /// </summary>
        private void btn_calib_clear_Click(object sender, RoutedEventArgs e)
        {
            this.set_state(State.MODE_KNOWN);
            this.update_controls();
        }

        private void btn_calib_hint_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Window
            {
                Width = 600,
                Height = 380,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Help: Calibration",
                Content = new ViewHelpCalibration(),
                Icon = ((MainWindow)Application.Current.MainWindow).Icon
            };
            win.ShowDialog();
        }

        /// <summary>
        /// The state is set before ShowDialog, so frames arriving while the dialog is open feed it.
        /// After the dialog closes, its success flag decides between keeping the calibration and
        /// falling back to MODE_KNOWN.
        /// </summary>
        private void btn_calib_single_Click(object sender, RoutedEventArgs e)
        {
            this.uc_calib_single = new ViewCalibration();
            this.uc_calib_single.allowed_angle_error = CAL_SINGLE_ALLOWED_ANGLE_ERR;
            Window win = new Window
            {
                Width = 400,
                Height = 400,
                Title = "Out of Shaft Calibartion Single",
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Content = this.uc_calib_single,
                Icon = ((MainWindow)Application.Current.MainWindow).Icon
            };

            this.calib_sampled_45 = false;
            this.calib_sampled_135 = false;
            this.set_state(State.CALIB_SINGLE_STARTED);
            win.ShowDialog();

            if (this.uc_calib_single.success)
            {
                this.set_state(State.CALIB_SINGLE_DONE);
            }
            else
            {
                this.set_state(State.MODE_KNOWN);
            }
        }

        /// <summary>
        /// The modal dialog starts from the current detection choice, and its result replaces it.
        /// </summary>
        private void btn_detection_settings_Click(object sender, RoutedEventArgs e)
        {
            WinDetectionSettings dialog = new WinDetectionSettings(this.placement_detection);
            dialog.Icon = Application.Current.MainWindow.Icon;
            dialog.ShowDialog();
            this.placement_detection = dialog.PlacementDetection;
        }

        /// <summary>
        /// A new choice takes effect at the next end of detection; an unexpected index leaves the
        /// choice unchanged.
        /// </summary>
        private void cb_placement_detection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (this.cb_placement_detection.SelectedIndex)
            {
                case 0:
                    this.placement_detection = PlacementDetection.DETECT;
                    break;
                case 1:
                    this.placement_detection = PlacementDetection.XY;
                    break;
                case 2:
                    this.placement_detection = PlacementDetection.XZ;
                    break;
                case 3:
                    this.placement_detection = PlacementDetection.YZ;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For every combo item whose content is a StackPanel with a TextBlock second child, that
        /// TextBlock is shown on unselected items once the mode is known. The test relies on every
        /// calibration state being declared after MODE_KNOWN.
        /// </summary>
        private void update_warn_remove_crank()
        {
            foreach (ComboBoxItem item in this.cb_placement_detection.Items)
            {
                bool is_sel = item == this.cb_placement_detection.SelectedItem;
                UIElementCollection chi = (item.Content as StackPanel)?.Children;
                if (chi != null && chi.Count >= 2)
                {
                    TextBlock tb_warn_remove = chi[1] as TextBlock;
                    if (tb_warn_remove != null)
                    {
                        tb_warn_remove.Visibility =
                            ((!is_sel) && (this._state >= State.MODE_KNOWN)) ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on th_animations: the model is added to the scene before fading in. The flags are
        /// cleared last so accept_data starts the next update only after the fade ends.
        /// </summary>
        private void crank_show()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (!this.group_3d.Children.Contains(this.geo_crank))
                {
                    this.group_3d.Children.Add(this.geo_crank);
                }
            });
            this.play_animation_crank_fade(true);

            this.crank_shown = true;
            this.animation_running = false;
        }

        /// <summary>
        /// Runs on th_animations: the model fades out first and is removed from the scene
        /// afterwards.
        /// </summary>
        private void crank_hide()
        {
            this.play_animation_crank_fade(false);
            this.Dispatcher.Invoke(() =>
            {
                if (this.group_3d.Children.Contains(this.geo_crank))
                {
                    this.group_3d.Children.Remove(this.geo_crank);
                }
            });
            this.crank_shown = false;
            this.animation_running = false;
        }

        /// <summary>
        /// Steps i through 0, 16, 32, 48, 64, 80 and 96, so seven frames with opacity i/100, each
        /// padded to 16 ms, followed by an exact final 1 or 0. Dispatcher.Invoke is synchronous, so
        /// each lambda sees the current i.
        /// </summary>
        private void play_animation_crank_fade(bool fade_in)
        {
            Stopwatch sw_runtime = new Stopwatch();
            Stopwatch sw_fps = new Stopwatch();

            sw_fps.Restart();
            for (int i = 0; i < 100; i += 1000 / VIEW_FPS_CAP)
            {
                sw_runtime.Restart();

                this.Dispatcher.Invoke(() =>
                {
                    double val = (fade_in ? i * 0.01 : 1 - (i * 0.01));
                    this.color_crank.Opacity = val;
                });

                int runtime = (int)sw_runtime.ElapsedMilliseconds;
                if (runtime < 1000 / VIEW_FPS_CAP)
                {
                    Thread.Sleep(1000 / VIEW_FPS_CAP - runtime);
                }
            }
            this.Dispatcher.Invoke(() =>
            {
                this.color_crank.Opacity = fade_in ? 1 : 0;
            });
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when needed. For a known pair it positions and tilts
        /// the 3D crank; Unknown leaves the transform as it is. In every case it notifies the axis
        /// name properties.
        /// </summary>
        private void set_placement(Placement place_new)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.set_placement(place_new);
                });
            }
            else
            {
                this.placement = place_new;
                switch (this.placement)
                {
                    case Placement.XZ:
                        this.trans_crank.OffsetX = -9;
                        this.trans_crank.OffsetY = 4.5;
                        this.trans_crank.OffsetZ = 25;
                        this.rot_crank_x.Angle = 9;
                        this.rot_crank_y.Angle = -45;
                        break;
                    case Placement.YZ:
                        this.trans_crank.OffsetX = 28;
                        this.trans_crank.OffsetY = 6.2;
                        this.trans_crank.OffsetZ = 20;
                        this.rot_crank_x.Angle = 9;
                        this.rot_crank_y.Angle = 45;
                        break;
                    case Placement.XY:
                        this.trans_crank.OffsetX = 14;
                        this.trans_crank.OffsetY = 24;
                        this.trans_crank.OffsetZ = 18;
                        this.rot_crank_x.Angle = -82;
                        this.rot_crank_y.Angle = 0;
                        break;
                }
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ampl_name)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(B0_name)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(B1_name)));
            }
        }

        /// <summary>
        /// Clears the half-turn counts; MODE_UNKNOWN_IDLE then resets the min/max values and the
        /// UI.
        /// </summary>
        private void detect_mode_discard()
        {
            this.halves_count_xy = 0;
            this.halves_count_xz = 0;
            this.halves_count_yz = 0;
            this.set_state(State.MODE_UNKNOWN_IDLE);
        }

        /// <summary>
        /// Returns the shortest angular distance, 0..180, between two −180..180 angles. The sign is
        /// positive when the second angle lies within 180° above the first. For example origin 170
        /// and delta −170 give +20, and origin 10 and delta −10 give −20.
        /// </summary>
        private float arc(float angle_origin_dgr, float angle_delta_dgr)
        {
            float abs_angle = System.Math.Abs(angle_origin_dgr - angle_delta_dgr) % 360;
            float res = abs_angle < 180 ? abs_angle : 360 - abs_angle;

            // Shifting both angles into 0..360 lets the half-circle test below handle the wrap
            // with a single comparison.
            angle_origin_dgr += 180;
            angle_delta_dgr += 180;

            float angle_to = (angle_origin_dgr + 180) % 360;
            bool coll;
            if (angle_to > angle_origin_dgr)
            {
                coll = angle_delta_dgr >= angle_origin_dgr && angle_delta_dgr <= angle_to;
            }
            else
            {
                coll = angle_delta_dgr >= angle_origin_dgr || angle_delta_dgr <= angle_to;
            }
            
            return coll ? res : -res;
        }

        /// <summary>
        /// The start angles become the references from which half turns are measured.
        /// </summary>
        private void detect_mode_start(RALVEREL.DataStructs.DataframeTLx493D data)
        {
            start_angle_xy = this.angle_xy_dgr(data);
            start_angle_xz = this.angle_xz_dgr(data);
            start_angle_yz = this.angle_yz_dgr(data);
            this.set_state(State.MODE_UNKNOWN_DETECTING);
        }

        /// <summary>
        /// For each pair, a swing of more than HALF_ARC from the reference counts one signed half
        /// turn and moves the reference. When any pair reaches four, the placement is chosen or
        /// forced and the state becomes MODE_KNOWN.
        /// </summary>
        private void detect_mode_iterate(RALVEREL.DataStructs.DataframeTLx493D data)
        {
            float angle_xy_dgr = this.angle_xy_dgr(data);
            float angle_xz_dgr = this.angle_xz_dgr(data);
            float angle_yz_dgr = this.angle_yz_dgr(data);

            float dif_xy_dgr = this.arc(this.start_angle_xy, angle_xy_dgr);
            float dif_xz_dgr = this.arc(this.start_angle_xz, angle_xz_dgr);
            float dif_yz_dgr = this.arc(this.start_angle_yz, angle_yz_dgr);

            if (Math.Abs(dif_xy_dgr) > HALF_ARC)
            {
                this.start_angle_xy = angle_xy_dgr;
                this.halves_count_xy += (dif_xy_dgr > 0) ? 1 : -1;
                this.update_calib_progress(true);
            }
            if (Math.Abs(dif_xz_dgr) > HALF_ARC)
            {
                this.start_angle_xz = angle_xz_dgr;
                this.halves_count_xz += (dif_xz_dgr > 0) ? 1 : -1;
                this.update_calib_progress(true);
            }
            if (Math.Abs(dif_yz_dgr) > HALF_ARC)
            {
                this.start_angle_yz = angle_yz_dgr;
                this.halves_count_yz += (dif_yz_dgr > 0) ? 1 : -1;
                this.update_calib_progress(true);
            }

            if (Math.Abs(this.halves_count_xy) >= 4 ||
                Math.Abs(this.halves_count_xz) >= 4 ||
                Math.Abs(this.halves_count_yz) >= 4)
            {
                if (this.placement_detection == PlacementDetection.DETECT)
                {
                    this.detect_mode_decide();
                }
                else
                {
                    // The numeric values XZ, YZ and XY are the same in both enums, and DETECT is
                    // excluded by the branch above.
                    this.set_placement((Placement)this.placement_detection);
                }
                this.set_state(State.MODE_KNOWN);
            }
        }

        /// <summary>
        /// The axis with the smallest min/max range is treated as lying off the rotation plane, so
        /// the other two become the placement. Ties go to x first, then y. For example ranges x 4,
        /// y 60 and z 55 give YZ.
        /// </summary>
        private void detect_mode_decide()
        {
            float range_x = this.x_max - this.x_min;
            float range_y = this.y_max - this.y_min;
            float range_z = this.z_max - this.z_min;

            if (range_x <= range_y && range_x <= range_z)
            {
                this.set_placement(Placement.YZ);
            }
            else if	(range_y <= range_x && range_y <= range_z)
            {
                this.set_placement(Placement.XZ);
            }
            else
            {
                this.set_placement(Placement.XY);
            }
        }

        public void on_close()
        {
        }

        /// <summary>
        /// Declaration order matters: update_warn_remove_crank compares states with &gt;=
        /// MODE_KNOWN.
        /// </summary>
        enum State
        {
            MODE_UNKNOWN_IDLE,
            MODE_UNKNOWN_DETECTING,
            MODE_KNOWN,

            CALIB_SINGLE_STARTED,
            CALIB_SINGLE_DONE,

            CALIB_CONTI_STARTED,
            CALIB_CONTI_DONE,
            CALIB_CONTI_HOLD
        }

        /// <summary>
        /// Numeric values match PlacementDetection so a forced choice can be cast directly.
        /// </summary>
        enum Placement
        {
            XZ = 0,
            YZ = 1,
            XY = 2,
            Unknown = 3
        }

        public enum PlacementDetection
        {
            XZ = 0,
            YZ = 1,
            XY = 2,
            DETECT = 3
        }

        /// <summary>
        /// Offsets and amplitudes come from update_calib_amp_off; phase_corr is set in accept_data
        /// and learn_phase_corr, in radians.
        /// </summary>
        struct _CalibData
        {
            public double B0_offset;
            public double B1_offset;

            public double B0_amp;
            public double B1_amp;

            public double phase_corr;
        }


    }
}
