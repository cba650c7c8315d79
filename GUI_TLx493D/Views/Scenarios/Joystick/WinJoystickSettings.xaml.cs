/*
 * Edits the theta gain in the joystick view's JoystickScaling object, writing each valid entry
 * straight into it, so OK only closes the window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Joystick
{
    /// <summary>
    /// Interaction logic for WinJoystickSettings.xaml
    /// </summary>
    public partial class WinJoystickSettings : Window
    {
        ViewJoystick.JoystickScaling scaling;
        public WinJoystickSettings(ViewJoystick.JoystickScaling scaling)
        {
            InitializeComponent();
            // Assigned before Text is set below, because that can raise TextChanged, whose handler
            // reads this field.
            this.scaling = scaling;
            tbox_theta.Text = string.Format("{0:F2}", scaling.theta_scaling);
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void tbox_theta_TextChanged(object sender, TextChangedEventArgs e)
        {
            double val = scaling.theta_scaling;
            tbox_handle_TextChanged(tbox_theta, ref val);
            // Negative entries are stored as their absolute value, so -1.5 becomes 1.5.
            scaling.theta_scaling = Math.Abs(val);
        }

        /// <summary>
        /// Empty text yields 0; a lone minus keeps the old value so a negative number can be typed;
        /// commas are read as decimal points; text that does not parse is replaced by the previous
        /// value, with the caret at the end.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            string cur_str = tbox.Text.Trim(' ');
            if (cur_str == "")
            {
                value = 0;
                return;
            }
            if (cur_str == "-") return;

            double d;
            if (!double.TryParse(cur_str.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;
            }
            else value = d;
        }
    }
}
