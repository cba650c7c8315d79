/*
 * Help panel for the logging controls, shown as a window's Content; its close button closes that
 * hosting window.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewLoggingHelp.xaml
    /// </summary>
    public partial class ViewLoggingHelp : UserControl
    {
        public ViewLoggingHelp()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // The cast gives null unless this control is the direct Content of a Window, and then
            // the click is ignored.
            Window window = this.Parent as Window;
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
