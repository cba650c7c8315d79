/*
 * Help panel meant to be shown as a window's Content; its close button closes the hosting window.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewAverageHelp.xaml
    /// </summary>
    public partial class ViewAverageHelp : UserControl
    {
        public ViewAverageHelp()
        {
            InitializeComponent();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // Parent is a Window only when this control is that window's direct Content; otherwise
            // the cast yields null and the click does nothing.
            Window window = this.Parent as Window;
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
