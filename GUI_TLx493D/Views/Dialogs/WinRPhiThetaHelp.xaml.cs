/*
 * Help window that only shows its XAML content; the close button closes the window itself.
 */
using RALVEREL.Sensor;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for WinRPhiThetaHelp.xaml
    /// </summary>
    public partial class WinRPhiThetaHelp : Window
    {
        public WinRPhiThetaHelp()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // Closing a window shown with ShowDialog also returns control to the code that opened
            // it.
            this.Close();
        }
    }
}
