/*
 * A hint window whose only code-side behavior is closing itself when its close button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs.WakeUp
{
    public partial class WinWakeUpHint : Window
    {
        public WinWakeUpHint()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
