/*
 * Second calibration step: shows readings and a chart with markers at 90° and -90°, and takes a
 * distance typed into tbox_d. set_B0B1 and accept_data pass axis letters and readings on to the
 * chart and value views. Every text change is parsed into _sample_distance, which the
 * sample_distance property returns.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Linear.NoCalib
{
    /// <summary>
    /// Interaction logic for ViewSampleDist.xaml
    /// </summary>
    public partial class ViewSampleDist : UserControl
    {
        private double _sample_distance;

        public ViewSampleDist()
        {
            InitializeComponent();
            view_chart.sample_at = 90;
            view_chart.sample2_at = -90;

            // Setting the text raises TextChanged, so _sample_distance starts at 5.
            tbox_d.Text = "5";
        }

        public void set_B0B1(char B0, char B1)
        {
            view_values.B0_name = B0;
            view_values.B1_name = B1;
            view_chart.B0 = B0;
            tb_b0.Text = "B" + B0;
            view_chart.B1 = B1;
            tb_b1.Text = "B" + B1;
        }

        public void accept_data(double B0, double B1)
        {
            view_values.accept_data(B0, B1);
        }

        public double sample_distance
        {
            get => _sample_distance;
        }

        private void tbox_d_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbox_handle_TextChanged(tbox_d, ref _sample_distance);
        }

        private void tbox_d_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box already counts as 0 in the parser; this makes the text show it once
            // focus leaves.
            if (tbox_d.Text == "")
                tbox_d.Text = "0";
        }

        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            string text = tbox.Text.Trim(' ');

            if (text == "")
            {
                value = 0;
                return;
            }

            // A lone minus sign is allowed while a negative number is being typed, and the
            // previous value is kept.
            if (text == "-")
            {
                return;
            }

            // Dots become commas before parsing in de-DE, so "2.5" is read as "2,5" whatever the
            // system culture.
            if (!double.TryParse(text.Replace('.', ','), NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out double new_value))
            {
                // On a parse failure, the last good value is written back and the caret moved to
                // the end. This raises TextChanged again, and that text parses, because dots
                // become commas.
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;
                return;
            }

            value = new_value;
        }
    }
}
