/*
 * Turns each magnetic field frame into angles and, after a three-point calibration, places the
 * sensor on a 3x3 grid of tiles. The user clicks tile 5, then 1, then 9 while holding the sensor
 * at those spots. Each click samples the latest readings, fills _CalibrationData and advances
 * _CalibState until it reaches READY. accept_data stores the latest phi, theta and X/Z ratio under
 * a lock for the click handlers, classifies the position with hysteresis once READY, and pushes UI
 * updates through the Dispatcher, gated by two RefreshRateData objects. update_GUI redraws
 * borders, sample readouts and the highlighted tile from this shared state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RALVEREL.Views;
using GUI_TLx493D.Views.Dialogs;
using RALVEREL.Misc;
using RALVEREL.DataStructs;

namespace GUI_TLx493D.Views.Scenarios.Direction
{
    /// <summary>
    /// Interaction logic for ViewDirection.xaml
    /// </summary>
    /// 
    public partial class ViewDirection : UserControl, IScenario
    {
        /// <summary>
        /// Mirrors the "readout" parameter. While it is false, the tile grid and the value boxes
        /// are disabled.
        /// </summary>
        private bool readout_on = false;
        private _CalibState calib_state;
        /// <summary>
        /// Volatile because accept_data, which may run off the UI thread (it marshals its UI work
        /// through the Dispatcher), reads and clears this flag while accept_parameter sets it.
        /// </summary>
        private volatile bool GUI_disabled = false;

        #region GUI_COLORS

        private readonly SolidColorBrush COLOR_BORDER_DIS = Brushes.DarkGray;
        private readonly SolidColorBrush COLOR_BORDER_EN = new SolidColorBrush(Color.FromRgb(79, 79, 47));
        private readonly SolidColorBrush COLOR_BORDER_HOVER = new SolidColorBrush(Color.FromRgb(111, 79, 47));
        private readonly SolidColorBrush COLOR_BORDER_CLICK = new SolidColorBrush(Color.FromRgb(159, 159, 127));
        private readonly SolidColorBrush COLOR_TILE_UNHIGH = Brushes.Orange;
        private readonly SolidColorBrush COLOR_TILE_HIGH = new SolidColorBrush(Color.FromRgb(247, 61, 37));

        #endregion

        /// <summary>
        /// These gate how often accept_data refreshes the label texts and the tile highlight.
        /// </summary>
        private RefreshRateData rrate_labels = new RefreshRateData(3);
        private RefreshRateData rrate_tiles = new RefreshRateData(100);

        private double last_phi_dgr = 0;
        private double last_theta_dgr = 0;
        private double last_xr = 0;
        /// <summary>
        /// Guards the three last_* values. accept_data writes them on each frame, and the mouse-up
        /// handlers read them together, so a calibration sample never mixes two frames.
        /// </summary>
        private object lock_last_values = new object();

        /// <summary>
        /// Hysteresis factors. While the sensor is in the middle column or row, the threshold to
        /// leave it is doubled. At an edge the plain threshold applies, so a deviation between 1x
        /// and 2x keeps the current position.
        /// </summary>
        private const double PHI_HYST_MID_FACTOR = 2;
        private const double PHI_HYST_EDGE_FACTOR = 1;
        private const double XR_HYST_MID_FACTOR = 2;
        private const double XR_HYST_EDGE_FACTOR = 1;

        #region Calibration data & related

        private _CalibrationData calib_data;
        private bool hovered = false;
        private bool clicked = false;

        #region Classes for Position Display

        /// <summary>
        /// Defines the left-right position the sensor is being placed in.
        /// It is defined relatively to the symbol that is present on the sensor.
        /// The integer values are chosen to be able to calculate the tile 
        /// position by pos = ((int) PosTopBot)*3 + (int) PosLeftRight.
        /// </summary>
        private enum _PosLeftRight : int { Right = 1, Middle = 2, Left = 3 };
        /// <summary>
        /// Defines the top-bottom position the sensor is being placed in.
        /// It is defined relatively to the symbol that is present on the sensor.
        /// </summary>
        private enum _PosTopBot : int { Top = 2, Middle = 1, Bottom = 0 };

        /// <summary>
        /// The last classified position, compared with each new classification. pos_to_display is
        /// the tile to highlight and pos_displayed is the tile currently highlighted; -1 means
        /// none.
        /// </summary>
        private _PosLeftRight pos_left_right = _PosLeftRight.Middle;
        private _PosTopBot pos_top_bot = _PosTopBot.Middle;
        private int pos_displayed = -1;
        private int pos_to_display = -1;

        #endregion

        #region Calibration machine state

        /// <summary>
        /// The order matters. update_GUI compares the integer values 0 to 3 to decide which sample
        /// readouts are visible, so the steps run 5, then 1, then 9, then READY.
        /// </summary>
        private enum _CalibState { CALIB_5, CALIB_1, CALIB_9, READY  }

        /// <summary>
        /// Index 0 is null so that tile numbers 1 to 9 index the array directly.
        /// </summary>
        private TextBlock[] tiles;

        /// <summary>
        /// The offsets are the readings taken at tile 5. Each threshold is a third of the deviation
        /// from those offsets. phi_thold_neg and xr_thold_pos are sampled at tile 1, and
        /// phi_thold_pos and xr_thold_neg at tile 9.
        /// </summary>
        private struct _CalibrationData
        {
            public double xr_offset;
            public double xr_thold_pos;
            public double xr_thold_neg;

            public double phi_offset;
            public double phi_thold_pos;
            public double phi_thold_neg;
        }

        #endregion Calibration machine state

        #endregion Calibration data & related

        /// <summary>
        /// Constructor of the ViewDirection GUI class
        /// </summary>
        public ViewDirection()
        {
            InitializeComponent();

            tiles = new TextBlock[] { null, tile_1, tile_2, tile_3, tile_4, tile_5, tile_6,
                tile_7, tile_8, tile_9 };

            set_calib_state(_CalibState.CALIB_5);

            update_GUI();
        }

        #region IScenario interface methods

        /// <summary>
        /// Extracts the frame to show on this GUI: X,Y,Z axis values and angles
        /// </summary>
        /// <param name="data"></param>
        public void accept_data(object data)
        {
            DataframeTLx493D frame = (DataframeTLx493D) data;

            double X = frame.x_mT;
            double Y = frame.y_mT;
            double Z = frame.z_mT;

            // xr, the X/Z ratio, decides top or bottom; with Z = 0 it becomes infinite or NaN. The
            // 0.00001 keeps the acos argument finite for a zero field, which gives theta = 90°.
            double norm = Math.Sqrt(X * X + Y * Y + Z * Z);
            double xr = X / Z;
            double thetaRad = Math.Acos(Z / (norm + 0.00001));
            double theta_dgr = (thetaRad * 180 / Math.PI);

            // Multiplying Y and Z by the sign of Z makes realZ non-negative, so phi stays within
            // -90° to 90° whichever way the sensor faces. With Z = 0, the call is atan2(0, 0),
            // which gives 0.
            int signZ = Math.Sign(Z);
            double realY = Y * signZ;
            double realZ = Z * signZ;
            double phiRad = Math.Atan2(realY, realZ);
            double phi_dgr = (phiRad * 180 / Math.PI);

            lock (lock_last_values)
            {
                last_theta_dgr = theta_dgr;
                last_phi_dgr = phi_dgr;
                last_xr = xr;
            }

            // When readout was turned off, the GUI was disabled. The first frame after readout is
            // turned back on re-enables it.
            if (GUI_disabled && readout_on)
            {
                GUI_disabled = false;
                update_GUI();
            }
            
            if (calib_state == _CalibState.READY)
            {
                // Example: with phi_offset 0 and phi_thold_neg -10, phi must fall below -20 to
                // move from Middle to Right. Once at Right, factor 1 applies, and phi must rise to
                // -10 or more to return to Middle.
                double factor_phi = pos_left_right == _PosLeftRight.Middle ?
                    PHI_HYST_MID_FACTOR : PHI_HYST_EDGE_FACTOR;

                double factor_xr = pos_top_bot == _PosTopBot.Middle ?
                    XR_HYST_MID_FACTOR : XR_HYST_EDGE_FACTOR;

                _PosLeftRight cur_lr;
                if (phi_dgr - calib_data.phi_offset < calib_data.phi_thold_neg * factor_phi)
                    cur_lr = _PosLeftRight.Right;
                else if (phi_dgr - calib_data.phi_offset > calib_data.phi_thold_pos * factor_phi)
                    cur_lr = _PosLeftRight.Left;
                else
                    cur_lr = _PosLeftRight.Middle;

                _PosTopBot cur_tb;
                // A negative xr deviation means Top and a positive one means Bottom. A NaN xr
                // fails both comparisons and classifies as Middle.
                if (xr - calib_data.xr_offset < calib_data.xr_thold_neg * factor_xr)
                    cur_tb = _PosTopBot.Top;
                else if (xr - calib_data.xr_offset > calib_data.xr_thold_pos * factor_xr)
                    cur_tb = _PosTopBot.Bottom;
                else
                    cur_tb = _PosTopBot.Middle;

                if (cur_lr != pos_left_right || cur_tb != pos_top_bot)
                {
                    pos_left_right = cur_lr;
                    pos_top_bot = cur_tb;

                    // Tile index examples: Bottom-Right gives 0*3+1 = 1, Middle-Middle gives 1*3+2
                    // = 5, Top-Left gives 2*3+3 = 9. This is set only on a change; update_GUI
                    // paints it.
                    pos_to_display = (int)cur_tb * 3 + (int)cur_lr;
                }
            }

            // Tiles are not repainted while the GUI is disabled. Invoke blocks this thread until
            // the UI thread has run the update.
            if (rrate_tiles.update && !GUI_disabled)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    update_GUI();
                }));
            }

            // The labels refresh on their own gate, even while the GUI is disabled.
            if (rrate_labels.update)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    tbox_x_mT.Text = String.Format("{0,6:F1}", X);
                    tbox_y_mT.Text = String.Format("{0,6:F1}", Y);
                    tbox_z_mT.Text = String.Format("{0,6:F1}", Z);

                    tbox_theta_dgr.Text = String.Format("{0,6:F1}", theta_dgr);
                    tbox_phi_dgr.Text = String.Format("{0,6:F1}", phi_dgr);
                }));
            }
        }

        public void accept_parameter(string name, object value)
        {
            // Only "readout" is handled; other names are ignored. Turning it off disables the GUI
            // at once. Turning it on waits for the next frame in accept_data.
            if (name == "readout")
            {
                readout_on = (bool)value;

                if (!readout_on && !GUI_disabled)
                {
                    GUI_disabled = true;
                    update_GUI();
                }
            }
        }

        /// <summary>
        /// Resets the hover and click state and refreshes the GUI
        /// </summary>
        public void on_open()
        {
            hovered = false;
            clicked = false;

            update_GUI();
        }

        private void update_GUI()
        {
            // accept_data and accept_parameter may call this from a non-UI thread, so the call
            // re-enters on the UI thread and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => { update_GUI(); }));
                return;
            }


            vb_tiles.IsEnabled = readout_on;
            // Only the border of the tile awaiting a sample is drawn. It is transparent once READY
            // and grey while disabled or while readout is off. Otherwise it uses the click, hover
            // or enabled color, in that priority.
            SolidColorBrush COLOR_BORDER_CHOSEN = calib_state == _CalibState.READY ?
                Brushes.Transparent : GUI_disabled || !readout_on ? COLOR_BORDER_DIS :
                    clicked ? COLOR_BORDER_CLICK : hovered ? COLOR_BORDER_HOVER : COLOR_BORDER_EN;

            border_5.Stroke = calib_state == _CalibState.CALIB_5 ? COLOR_BORDER_CHOSEN : Brushes.Transparent;
            border_1.Stroke = calib_state == _CalibState.CALIB_1 ? COLOR_BORDER_CHOSEN : Brushes.Transparent;
            border_9.Stroke = calib_state == _CalibState.CALIB_9 ? COLOR_BORDER_CHOSEN : Brushes.Transparent;

            // Uses the enum integers. After tile 5 is sampled (state 1 or more), its readout
            // appears. After tile 1 the tile-1 readout appears, and after tile 9 all three show.
            tb_sampled_values.Visibility = (int)calib_state > 0 ? Visibility.Visible : Visibility.Hidden;
            grid_values_5.Visibility = (int)calib_state > 0 ? Visibility.Visible : Visibility.Hidden;
            grid_values_1.Visibility = (int)calib_state > 1 ? Visibility.Visible : Visibility.Hidden;
            grid_values_9.Visibility = (int)calib_state > 2 ? Visibility.Visible : Visibility.Hidden;

            if (calib_state == _CalibState.READY && readout_on)
            {
                // Repaints only on a change: the old tile returns to the unhighlighted color
                // before the new tile is highlighted.
                if (pos_to_display != pos_displayed)
                {
                    if (pos_displayed != -1)
                    {
                        tiles[pos_displayed].Background = COLOR_TILE_UNHIGH;
                    }

                    tiles[pos_to_display].Background = COLOR_TILE_HIGH;
                    pos_displayed = pos_to_display;
                }
            }
            else if (pos_displayed != -1)
            {
                tiles[pos_displayed].Background = COLOR_TILE_UNHIGH;
                pos_displayed = -1;
            }

            tbox_x_mT.IsEnabled = readout_on;
            tbox_y_mT.IsEnabled = readout_on;
            tbox_z_mT.IsEnabled = readout_on;

            Visibility visib = ( calib_state != _CalibState.READY ) ?
                Visibility.Visible : Visibility.Hidden;

            // Stays empty in READY, when the hint is hidden anyway.
            string str_calib_num = "";
            switch (calib_state)
            {
                case _CalibState.CALIB_1:
                    str_calib_num = "1";
                    break;
                case _CalibState.CALIB_5:
                    str_calib_num = "5";
                    break;
                case _CalibState.CALIB_9:
                    str_calib_num = "9";
                    break;
            }

            // Hidden in CALIB_5, when nothing has been sampled yet.
            btn_reset_calib.Visibility = (int)calib_state == 0 ? Visibility.Hidden : Visibility.Visible;
            grid_hint_calib.Visibility = visib;
            tb_hint_calib_status.Visibility = visib;
            tb_hint_calib_num.Text = str_calib_num;
            btn_hint_calib.Content = str_calib_num;
        }

        public void on_close()
        {
        }

        #endregion

        private void block_click(object sender, MouseButtonEventArgs e)
        {

        }


        /// <summary>
        /// Each tile's handlers act only in the step that waits for that tile. Mouse-down only
        /// changes the border color; the sample is taken on mouse-up.
        /// </summary>
        private void tile_1_mouse_down(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_1)
            {
                clicked = true;
                update_GUI();
            }
        }

        private void tile_1_mouse_up(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_1)
            {
                double phi, theta, xr;
                lock (lock_last_values)
                {
                    phi = last_phi_dgr;
                    theta = last_theta_dgr;
                    xr = last_xr;
                }

                // Example: phi_offset 0 and phi 30 at tile 1 give phi_thold_neg -10. Abs fixes the
                // signs, so the tile-1 deviation always sets the negative phi threshold and the
                // positive xr threshold, whichever direction it actually had.
                calib_data.phi_thold_neg = -Math.Abs(phi - calib_data.phi_offset)/3;
                calib_data.xr_thold_pos = Math.Abs(xr - calib_data.xr_offset) / 3;

                tb_phi_1.Text = String.Format("{0,6:F1}°", phi);
                tb_theta_1.Text = String.Format("{0,6:F1}°", theta);

                set_calib_state(_CalibState.CALIB_9);

                clicked = false;
                update_GUI();
            }
        }

        private void tile_1_enter(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_1)
            {
                hovered = true;
                update_GUI();
            }
        }

        /// <summary>
        /// Leaving the tile clears clicked as well, so a press dragged off the tile returns the
        /// border to its plain color.
        /// </summary>
        private void tile_1_leave(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_1)
            {
                hovered = false;
                clicked = false;
                update_GUI();
            }
        }

        

        private void tile_5_mouse_down(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_5)
            {
                clicked = true;
                update_GUI();
            }
        }

        private void tile_5_mouse_up(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_5)
            {
                double phi, theta, xr;
                lock (lock_last_values)
                {
                    phi = last_phi_dgr;
                    theta = last_theta_dgr;
                    xr = last_xr;
                }

                // Tile 5 fixes the reference that tiles 1 and 9 are measured against, so it has to
                // be sampled first.
                calib_data.xr_offset = xr;
                calib_data.phi_offset = phi;

                tb_phi_5.Text = String.Format("{0,6:F1}°", phi);
                tb_theta_5.Text = String.Format("{0,6:F1}°", theta);

                set_calib_state(_CalibState.CALIB_1);
                clicked = false;
                update_GUI();
            }
        }

        private void tile_5_enter(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_5)
            {
                hovered = true;
                update_GUI();
            }
        }

        private void tile_5_leave(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_5)
            {
                hovered = false;
                clicked = false;
                update_GUI();
            }
        }

        private void btn_hint_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help window modally, using the main window's icon.
            new WinRPhiThetaHelp() { Icon = Application.Current.MainWindow.Icon }.ShowDialog();
        }

        private void tile_9_mouse_down(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_9)
            {
                clicked = true;
                update_GUI();
            }
        }

        private void tile_9_mouse_up(object sender, MouseButtonEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_9)
            {
                double phi, theta, xr;
                lock (lock_last_values)
                {
                    phi = last_phi_dgr;
                    theta = last_theta_dgr;
                    xr = last_xr;
                }

                // Mirror of tile 1. Tile 9 sets the positive phi threshold and the negative xr
                // threshold from its absolute deviations.
                calib_data.phi_thold_pos = Math.Abs(phi - calib_data.phi_offset) / 3;
                calib_data.xr_thold_neg = -Math.Abs(xr - calib_data.xr_offset) / 3;

                tb_phi_9.Text = String.Format("{0,6:F1}°", phi);
                tb_theta_9.Text = String.Format("{0,6:F1}°", theta);

                // The sensor is assumed to sit at tile 9 when calibration ends. Classification
                // therefore starts from Top-Left, and the hysteresis starts from an edge.
                pos_left_right = _PosLeftRight.Left;
                pos_top_bot = _PosTopBot.Top;
                pos_to_display = 9;
                set_calib_state(_CalibState.READY);
                clicked = false;
                update_GUI();
            }
        }

        /// <summary>
        /// Only assigns the state. Callers refresh the GUI themselves.
        /// </summary>
        private void set_calib_state(_CalibState state)
        {
            calib_state = state;
        }

        private void tile_9_enter(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_9)
            {
                hovered = true;
                update_GUI();
            }
        }

        private void btn_reset_calib_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the first step without clearing calib_data. Offsets and thresholds are
            // overwritten as tiles 5, 1 and 9 are sampled again, and update_GUI drops the tile
            // highlight.
            calib_state = _CalibState.CALIB_5;
            update_GUI();
        }

        private void tile_9_leave(object sender, MouseEventArgs e)
        {
            if (!GUI_disabled && calib_state == _CalibState.CALIB_9)
            {
                hovered = false;
                clicked = false;
                update_GUI();
            }
        }
    }
}
