/*
 * Static panel whose only logic is a close button, which shuts the hosting window only when this
 * control is that Window's direct content.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.OutOfShaft
{
    public partial class ViewHelpCalibration : UserControl
    {
        public ViewHelpCalibration()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            (this.Parent as Window)?.Close();
        }
    }
}
