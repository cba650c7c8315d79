/*
 * First calibration step: shows the chart with its marker at 0° and the live readings, passing
 * axis letters and data on to the two views.
 */
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Linear.NoCalib
{
    /// <summary>
    /// Interaction logic for ViewSampleZero.xaml
    /// </summary>
    public partial class ViewSampleZero : UserControl
    {
        public ViewSampleZero()
        {
            InitializeComponent();
            view_chart.sample_at = 0;
        }

        public void set_B0B1(char B0, char B1)
        {
            view_chart.B0 = B0;
            view_chart.B1 = B1;

            view_values.B0_name = B0;
            view_values.B1_name = B1;
        }

        public void accept_data(double B0, double B1)
        {
            view_values.accept_data(B0, B1);
        }
    }
}
