/*
 * Shows a help dialog for estimating sample rates and marks the entries that match a sensor's
 * current setup. `factory_win` creates the control and calls `update_from_sensor`, then wraps the
 * control in a fixed-size window. `update_from_sensor` turns the sensor type and mode into outer
 * and inner tab positions, which `select_tabs` selects and colours. For the TLE/TLI family it also
 * bolds the text for the active range or low-power frequency. The `frequency` property raises
 * change notifications for the bindings, which resolve against the control itself.
 */
using RALVEREL.Sensor;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Dialogs {
    /// <summary>
    /// Interaction logic for ViewSamplesHelp.xaml
    /// </summary>
    public partial class ViewSamplesHelp : System.Windows.Controls.UserControl,
        System.ComponentModel.INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One brush marks both the selected outer tab and the selected inner tab, so the user can
        /// spot the active configuration.
        /// </summary>
        private static readonly Brush TAB_SELECTED_BRUSH = Brushes.LightBlue;

        /// <summary>
        /// These values are cast to int and used directly as `SelectedIndex` of `tab_ctrl_sensors`,
        /// so their order has to follow the order of the outer tabs.
        /// </summary>
        private enum TabSensor {
            TLV,
            TLE_TLI
        }
        /// <summary>
        /// The int value of each member is the position of that mode's tab inside the TLV inner
        /// `TabControl`.
        /// </summary>
        private enum TabModeTLV {
            UltraLowPower,
            LowPower,
            Fast,
            MCM
        }
        /// <summary>
        /// `LowPower_A2B6` has its own inner tab at index 1, separate from the shared `LowPower`
        /// tab at index 0.
        /// </summary>
        private enum TabModeTLE_TLI {
            LowPower,
            LowPower_A2B6,
            Fast,
            MCM
        }

        public ViewSamplesHelp() {
            InitializeComponent();
            // The XAML bindings such as `frequency` resolve against the control itself, so the
            // control is its own `DataContext`.
            this.DataContext = this;
        }

        #region View events
        /// <summary>
        /// The host window closes only when this control is the direct content of a `Window`, as in
        /// `factory_win`; with any other parent the null-conditional does nothing.
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e) {
            (this.Parent as Window)?.Close();
        }
        #endregion

        private string _frequency = "0";
        public string frequency {
            get {
                return _frequency;
            }
            set {
                _frequency = value;
                // The event name must match the property name exactly, or bound text will not
                // refresh.
                this.PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs("frequency"));
            }
        }

        // called by extern
        public void accept_frequency_app(double freq) {
            // Interpolation formats with the current culture, so 12.5 may appear as "12.5" or
            // "12,5".
            this.frequency = $"{freq}";
        }
        /// <summary>
        /// Sensor types that no case handles leave the tabs and text untouched. Bold is only ever
        /// set and never cleared, so highlights build up across calls; `factory_win` calls this
        /// once on a new control.
        /// </summary>
        public void update_from_sensor(TLx493D sensor) {
            TabSensor s;
            switch (sensor.type) {
                case TLx493D.SensorType.TLV_A1B6:
                    s = TabSensor.TLV;
                    TabModeTLV mode_tlv;
                    switch (sensor.mode) {
                        case TLx493D.Mode.ULTRA_LOW_POWER:
                            mode_tlv = TabModeTLV.UltraLowPower;
                            break;
                        case TLx493D.Mode.LOW_POWER:
                            mode_tlv = TabModeTLV.LowPower;
                            break;
                        case TLx493D.Mode.FAST:
                            mode_tlv = TabModeTLV.Fast;
                            break;
                        case TLx493D.Mode.MCM:
                            mode_tlv = TabModeTLV.MCM;
                            break;
                        // A mode that no case handles falls back to the first TLV inner tab (index
                        // 0).
                        default:
                            mode_tlv = TabModeTLV.UltraLowPower;
                            break;
                    }
                    select_tabs((int)s, (int)mode_tlv);
                    break;

                case TLx493D.SensorType.TLE_A2B6:
                case TLx493D.SensorType.TLI_W2BW:
                case TLx493D.SensorType.TLE_W2B6:
                    s = TabSensor.TLE_TLI;
                    TabModeTLE_TLI mode_tle;
                    switch (sensor.mode) {
                        case TLx493D.Mode.LOW_POWER:
                            // Only TLE_A2B6 gets the dedicated low-power tab: TLE_A2B6 in
                            // LOW_POWER leads to `select_tabs(1, 1)`, while TLI_W2BW in LOW_POWER
                            // leads to `select_tabs(1, 0)`.
                            mode_tle = sensor.type == TLx493D.SensorType.TLE_A2B6
                                ? TabModeTLE_TLI.LowPower_A2B6
                                : TabModeTLE_TLI.LowPower;
                            break;
                        case TLx493D.Mode.FAST:
                            mode_tle = TabModeTLE_TLI.Fast;
                            break;
                        case TLx493D.Mode.MCM:
                            mode_tle = TabModeTLE_TLI.MCM;
                            break;
                        default:
                            mode_tle = TabModeTLE_TLI.LowPower;
                            break;
                    }
                    select_tabs((int)s, (int)mode_tle);

                    // MCM shares the fast-mode range entries, so both modes bold the text that
                    // matches `sensor.range`.
                    if (sensor.mode == TLx493D.Mode.FAST ||
                        sensor.mode == TLx493D.Mode.MCM) {
                        switch (sensor.range) {
                            case TLx493D.Range.Full:
                                tb_tle_fast_full_xyzt.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.Range.X2:
                                tb_tle_fast_x2_xyzt.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.Range.X4:
                                tb_tle_fast_x4_xyzt.FontWeight = FontWeights.Bold;
                                break;
                            default:
                                break;
                        }
                    }
                    else if (sensor.mode == TLx493D.Mode.LOW_POWER) {
                        // The A2B6 fast and slow frequencies have their own boxes on the same
                        // low-power path.
                        switch (sensor.low_power_frequency) {
                            case TLx493D.LowPowerFrequency.Freq770:
                                tbox_low_power_770.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq97:
                                tbox_low_power_96.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq24:
                                tbox_low_power_24.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq12:
                                tbox_low_power_12.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq6:
                                tbox_low_power_6.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq3:
                                tbox_low_power_3.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq04:
                                tbox_low_power_04.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.Freq005:
                                tbox_low_power_005.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.FreqA2B6_fast:
                                tbox_low_power_fast.FontWeight = FontWeights.Bold;
                                break;
                            case TLx493D.LowPowerFrequency.FreqA2B6_slow:
                                tbox_low_power_slow.FontWeight = FontWeights.Bold;
                                break;
                            default:
                                break;
                        }
                    }
                    break;

                default:
                    break;
            }

        }

        /// <summary>
        /// `SelectedItem` is read right after `SelectedIndex` is set, so both casts rely on the
        /// XAML structure. Every outer tab must be a `TabItem` whose `Content` is a `TabControl` of
        /// `TabItem`s, otherwise the casts throw.
        /// </summary>
        private void select_tabs(int main_tab_index,
            int sub_tab_index) {
            tab_ctrl_sensors.SelectedIndex = main_tab_index;
            ((TabItem)tab_ctrl_sensors.SelectedItem).Background =
                TAB_SELECTED_BRUSH;
            TabControl sub =
                (TabControl)((TabItem)tab_ctrl_sensors.SelectedItem).Content;
            sub.SelectedIndex = sub_tab_index;
            ((TabItem)sub.SelectedItem).Background =
                TAB_SELECTED_BRUSH;
        }

        /// <summary>
        /// The sensor state is applied before the window is built, and the window is returned
        /// without being shown, so the caller decides between `Show` and `ShowDialog`. The icon
        /// cast requires `Application.Current.MainWindow` to be a `MainWindow`, otherwise it throws
        /// `InvalidCastException`.
        /// </summary>
        public static Window factory_win(TLx493D sensor) {
            var usr_ctrl = new ViewSamplesHelp();
            usr_ctrl.update_from_sensor(sensor);
            var win = new Window {
                Width = 700,
                Height = 635,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Sensor Sample Rate Estimation",
                Content = usr_ctrl,
                Icon = ((MainWindow)Application.Current.MainWindow).Icon
            };
            return win;
        }
    }

}
