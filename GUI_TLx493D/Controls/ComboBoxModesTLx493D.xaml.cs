/*
 * Shows a drop-down of sensor measurement modes and applies the chosen mode to the sensor.
 * Assigning sensor refills the list from the sensor type and selects the first entry, and that
 * selection runs the handler, so the first mode is sent to the sensor at once. The handler calls
 * mode_set. On success it records the mode as active and raises mode_changed_event with a
 * TLx493DModeChangedEvent. On failure it logs the error and puts the selection back to the last
 * accepted mode. TLx493D_mode_to_string_t turns a mode value into a readable label.
 */
using RALVEREL.Sensor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GUI_TLx493D.Controls
{
    public class TLx493DModeChangedEvent : EventArgs
    {
        /// <summary>
        /// Mode the sensor accepted, passed to subscribers of mode_changed_event.
        /// </summary>
        public TLx493D.Mode mode;
        public TLx493DModeChangedEvent(TLx493D.Mode mode)
        {
            this.mode = mode;
        }
    }

    public class TLx493D_mode_to_string_t : IValueConverter
    {
        /// <summary>
        /// One-way conversion from a mode to its label, for display only.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TLx493D.Mode mode;
            try
            {
                // Unboxing fails for anything that is not a boxed Mode, including null, and the
                // catch then returns UnsetValue instead of throwing.
                mode = (TLx493D.Mode)value;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }

            switch (mode)
            {
                case TLx493D.Mode.MCM: return "Master Control Mode";
                case TLx493D.Mode.ULTRA_LOW_POWER: return "Ultra Low Power Mode";
                case TLx493D.Mode.LOW_POWER: return "Low Power Mode";
                case TLx493D.Mode.FAST: return "Fast Mode";
                // Mode values without a label also yield UnsetValue, so the binding treats them as
                // having no value.
                default: return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Labels are never parsed back into modes.
            throw new NotSupportedException();
        }
    }



    public partial class ComboBoxModesTLx493D : UserControl
    {

        /**************************************************************************/
        /*!   CLASS MEMBERS */
        /**************************************************************************/
        private TLx493D _sensor;
        /// <summary>
        /// Last mode the sensor accepted; the selection handler reverts to it after mode_set fails.
        /// </summary>
        private TLx493D.Mode _mode_active;
        private List<TLx493D.Mode> _modes = new List<TLx493D.Mode>();
        /**************************************************************************/
        /*!   CLASS EVENTS */
        /**************************************************************************/
        public event EventHandler_TLx493DMode mode_changed_event;
        /**************************************************************************/
        /*!   ctor */
        /**************************************************************************/
        public ComboBoxModesTLx493D()
        {
            InitializeComponent();
        }

        public TLx493D sensor
        {           
            get { return _sensor; }
            // The value must not be null, because its type is read straight away.
            set
            {
                _sensor = value;

                // Clearing first stops the list from holding modes of a previously assigned
                // sensor; the handler ignores the selection change this causes because the list is
                // then empty.
                this.cb_main.Items.Clear();

                // This sensor type gets all four modes; the group checked next gets every mode
                // except ultra low power.
                if (TLx493D.SensorType.TLV_A1B6 == _sensor.type)
                {
                    this.cb_main.IsEnabled = true;
                    this.cb_main.Items.Add(TLx493D.Mode.MCM);
                    this.cb_main.Items.Add(TLx493D.Mode.ULTRA_LOW_POWER);
                    this.cb_main.Items.Add(TLx493D.Mode.LOW_POWER);
                    this.cb_main.Items.Add(TLx493D.Mode.FAST);
                    // Selecting index 0 fires cb_main_SelectionChanged, which sends MCM to the new
                    // sensor.
                    this.cb_main.SelectedIndex = 0;
                }
                else if (_sensor.in_GROUP_coef_TLE_A2B6)
                {
                    this.cb_main.IsEnabled = true;
                    this.cb_main.Items.Add(TLx493D.Mode.MCM);
                    this.cb_main.Items.Add(TLx493D.Mode.LOW_POWER);
                    this.cb_main.Items.Add(TLx493D.Mode.FAST);
                    this.cb_main.SelectedIndex = 0;
                }
                else
                {
                    // Other sensors get an empty, disabled list, so no mode can be chosen.
                    this.cb_main.IsEnabled = false;
                }
            }
        }

        private void cb_main_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty list means the change came from clearing, and there is no mode to read or
            // send.
            if (cb_main.Items.Count > 0)
            {
                var mode = (TLx493D.Mode)cb_main.SelectedValue;
                RALVEREL.Sensor.SensorResultType result = _sensor.mode_set(mode);
                if (result != RALVEREL.Sensor.SensorResultType.OK)
                {
                    RALVEREL.Misc.Log.error(String.Format("[Sensor {0}] Failed to set mode {1}: {2}", _sensor, mode, result));
                    // The handler is detached while the old mode is restored, so the revert does
                    // not call mode_set again or log a second failure.
                    cb_main.SelectionChanged -= cb_main_SelectionChanged;
                    cb_main.SelectedValue = _mode_active;
                    cb_main.SelectionChanged += cb_main_SelectionChanged;
                }
                else
                {
                    _mode_active = mode;

                    // Subscribers are notified only after the sensor has accepted the mode.
                    if (mode_changed_event != null)
                    {
                        mode_changed_event(this, new TLx493DModeChangedEvent(mode));
                    }
                }
            }
        }
    }
}
