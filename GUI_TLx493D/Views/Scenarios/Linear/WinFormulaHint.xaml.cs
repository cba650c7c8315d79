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
        /// These properties raise no change notification, so the bindings read them only once the
        /// window is loaded, after the caller has assigned them.
        /// </summary>
        public char B0_name {get;set;}
        public char B1_name { get; set; }


        public WinFormulaHint()
        {
            InitializeComponent();

            Loaded += (s, e) => this.DataContext = this;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


    }
}
