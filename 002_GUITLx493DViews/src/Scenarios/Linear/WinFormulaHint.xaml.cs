using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Linear
{
    /// <summary>
    /// Interaktionslogik für WinFormulaHint.xaml
    /// </summary>
    public partial class WinFormulaHint : Window
    {
        /// <summary>
        /// These properties raise no change notification, so values assigned after the bindings
        /// have read them are not shown.
        /// </summary>
        public char B0_name {get;set;}
        public char B1_name { get; set; }


        public WinFormulaHint()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


    }
}
