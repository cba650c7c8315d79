/*
 * A power-consumption help panel that turns a sensor's settings into strings for bound fields.
 * update_from_sensor fills five string properties. Each setter raises PropertyChanged, so the XAML
 * bound through DataContext = this refreshes. The current estimate comes from the static
 * current_uA_from_sensor_string, which can also be used without a panel. factory_win wraps a new
 * panel in a fixed window; the caller still has to call update_from_sensor on its content.
 */
using RALVEREL.Sensor;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewPowerHelp.xaml
    /// </summary>
    public partial class ViewPowerHelp : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every shown value reads "0" until update_from_sensor runs.
        /// </summary>
        private String _I_DD = "0";
        private String _I_DD_fm = "0";
        private String _frequency = "0";
        private String _t_Bx = "0";
        private String _t_temp = "0";

        public ViewPowerHelp()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            (this.Parent as Window)?.Close();
        }

        /// <summary>
        /// Gen uA current from TLx493D sensor for user help window
        /// </summary>
        public static string current_uA_from_sensor_string(TLx493D sensor)
        {
            // When readout is false, a fixed string is returned and no sensor timings are read.
            if (!sensor.readout)
                return "0,007";

            // Supply current is 3.7 for TLV_A1B6 and 3.4 for any other type, the same values
            // update_from_sensor puts in I_DD_fm.
            var I_DD = TLx493D.SensorType.TLV_A1B6 == sensor.type ? 3.7 : 3.4;
            var t_ADC = sensor.ADC_time_us;
            var frequency = sensor.frequency;
            // Supply current times ADC time times frequency, divided by 1000. For example, 3.4 ×
            // 100 × 10 / 1000 = 3.4.
            var uA = (I_DD * t_ADC * frequency) / 1000.0;

            // Values of 1 or more round up to a whole number (3.4 gives "4"). From 0.1 to under 1
            // they round to one decimal (0.34 gives "0.3"). Smaller values show three decimals
            // (0.0123 gives "0.012").
            if (uA >= 1)
            {
                return String.Format("{0:0}", Math.Ceiling(uA));
            }
            else if (uA >= 0.1)
            {
                return String.Format("{0:0.0}", Math.Round(uA, 1));
            }
            else
            {
                return String.Format("{0:0.000}", uA);
            }
        }

        /// <summary>
        /// Each setter raises PropertyChanged with its own name, even when the value is unchanged.
        /// </summary>
        public String I_DD                  { get { return _I_DD; }                 set { _I_DD = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("I_DD")); } }
        public String I_DD_fm               { get { return _I_DD_fm; }              set { _I_DD_fm = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("I_DD_fm")); } }
        public String frequency             { get { return _frequency; }            set { _frequency = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("frequency")); } }
        public String t_Bx                  { get { return _t_Bx; }                 set { _t_Bx = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("t_Bx")); } }
        public String t_temp                { get { return _t_temp; }               set { _t_temp = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("t_temp")); } }

        /// <summary>
        /// Updates all properties according to the currently used sensor type and settings
        /// </summary>
        public void update_from_sensor(TLx493D sensor)
        {
            I_DD = ViewPowerHelp.current_uA_from_sensor_string(sensor);
            I_DD_fm = sensor.type == TLx493D.SensorType.TLV_A1B6 ? "3.7" : "3.4";
            // Frequency shows two decimals. Both ADC times use their default ToString.
            frequency = String.Format("{0:0.00}", sensor.frequency);
            t_Bx = sensor.ADC_time_Bx_us.ToString();
            t_temp = sensor.ADC_time_Temperature_us.ToString();
        }

        // Factory: creates preconfigured parent window
        public static Window factory_win()
        {
            // The icon comes from casting Application.Current.MainWindow to MainWindow, so this
            // must only be called while that main window exists.
            return new Window()
            {
                Width = 480,
                Height = 370,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Power Consumption Estimation",
                Content = new ViewPowerHelp(),
                Icon = ((MainWindow)System.Windows.Application.Current.MainWindow).Icon
            };
        }
    }
}
