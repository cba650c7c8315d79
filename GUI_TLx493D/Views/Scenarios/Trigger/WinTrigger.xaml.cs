/*
 * Modal help window opened from ViewTrigger's hint button; its close button simply closes the
 * window.
 */
using System.Windows;

namespace GUI_TLx493D.Views.Scenarios.Trigger
{
    /// <summary>
    /// Interaction logic for WinTrigger.xaml
    /// </summary>
    public partial class WinTrigger : Window
    {
        public WinTrigger()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
