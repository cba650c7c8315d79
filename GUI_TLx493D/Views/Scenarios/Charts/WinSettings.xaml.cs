/*
 * A dialog that edits a chart range object in place. A checkbox flips its use_custom flag, and
 * three text boxes set the X, Y and Z ranges in mT. The constructor copies the current values into
 * the controls. Each TextChanged handler parses its box through tbox_handle_TextChanged, shows the
 * magnitude converted to sensor LSB, and writes it back with a 2 mT floor. Values are written
 * while the user types, so the OK button only closes the window.
 */
using RALVEREL.Sensor;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Charts
{
    /// <summary>
    /// Interaction logic for WinSettings.xaml
    /// </summary>
    public partial class WinSettings : Window
    {
        /// <summary>
        /// Lower bound on a stored range. Smaller entries, including the 0 produced by an empty
        /// box, are stored as 2 mT.
        /// </summary>
        private const double RANGE_MIN_mT = 2;
        private ViewCharts.Ranges ranges;
        private TLx493D sensor;

        public WinSettings(ViewCharts.Ranges ranges, TLx493D sensor)
        {
            InitializeComponent();
            
            this.ranges = ranges;
            this.sensor = sensor;

            // The checkbox shows the linear option, so it is the inverse of use_custom. The text
            // boxes and LSB labels are enabled only when custom ranges are used.
            cbox_use_linear.IsChecked = !ranges.use_custom;
            update_from_use_linear();

            tbox_x.Text = String.Format("{0:F2}", ranges.x_mT);
            tbox_y.Text = String.Format("{0:F2}", ranges.y_mT);
            tbox_z.Text = String.Format("{0:F2}", ranges.z_mT);

        }

        private void cbox_use_linear_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it to true maps both false and null to
            // custom ranges.
            ranges.use_custom = !( cbox_use_linear.IsChecked == true );
            update_from_use_linear();
        }

        private void update_from_use_linear()
        {
            bool custom = ranges.use_custom;
            tbox_x.IsEnabled = custom;
            tbox_y.IsEnabled = custom;
            tbox_z.IsEnabled = custom;

            tb_x_LSB.IsEnabled = custom;
            tb_y_LSB.IsEnabled = custom;
            tb_z_LSB.IsEnabled = custom;
        }

        private void tbox_x_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Starts from the stored range, so a lone "-" or unparsable text keeps that range. The
            // sign is dropped, so typing -5 stores 5. The LSB label uses the value before the
            // floor is applied: typing 1 shows the LSB of 1 mT while 2 mT is stored.
            double new_value = ranges.x_mT;
            tbox_handle_TextChanged(tbox_x, ref new_value);
            new_value = Math.Abs(new_value);

            tb_x_LSB.Text = String.Format("({0:D}LSB)", (int)sensor.mT2LSB(new_value));
            ranges.x_mT = Math.Max(RANGE_MIN_mT, new_value);
        }
        private void tbox_y_TextChanged(object sender, TextChangedEventArgs e)
        {
            double new_value = ranges.y_mT;
            tbox_handle_TextChanged(tbox_y, ref new_value);
            new_value = Math.Abs(new_value);

            tb_y_LSB.Text = String.Format("({0:D}LSB)", (int)sensor.mT2LSB(new_value));
            ranges.y_mT = Math.Max(RANGE_MIN_mT, new_value);
        }
        private void tbox_z_TextChanged(object sender, TextChangedEventArgs e)
        {
            double new_value = ranges.z_mT;
            tbox_handle_TextChanged(tbox_z, ref new_value);
            new_value = Math.Abs(new_value);

            tb_z_LSB.Text = String.Format("({0:D}LSB)", (int)sensor.mT2LSB(new_value));
            ranges.z_mT = Math.Max(RANGE_MIN_mT, new_value);
        }

        /// <summary>
        /// Empty text gives 0. A lone "-" leaves value unchanged so a negative number can still be
        /// typed. Commas become dots before parsing culture-invariantly.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            double value_tmp;
            // Only spaces are trimmed; tabs and other whitespace go to the parser.
            string tbox_text = tbox.Text.Trim(new char[] { ' ' });

            if (tbox_text == "")
            {
                value = 0;
            }
            else if( tbox_text == "-" )
            {
            }
            else if (!double.TryParse(tbox_text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value_tmp))
            {
                // Unparsable text is replaced by the last good value and the caret moves to the
                // end. The rejected keystroke vanishes and typing continues after the restored
                // text.
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;
            }
            else
            {
                value = value_tmp;
            }
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
