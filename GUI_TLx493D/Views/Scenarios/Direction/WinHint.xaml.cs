using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Direction
{
    /// <summary>
    /// <see cref="Window"/> that contains all information about what graph represents what magnetic field direction and what direction corresponds to the board outizde.
    /// </summary>
    public partial class WinHint : Window
    {
        /// <summary>
        /// Create the window.
        /// </summary>
        public WinHint()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When pressing the back button close this window.
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // A closed Window cannot be shown again, so each hint needs a new WinHint instance.
            this.Close();
        }
    }
}
