/*
 * Shows two field readings as text in millitesla under headings that name their axis letters. The
 * setters of B0_name and B1_name write the heading text. accept_data passes new readings to the UI
 * thread, but only when rrate_base.update is true.
 */
using RALVEREL.Misc;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Linear.NoCalib
{
    /// <summary>
    /// Interaction logic for ViewB0B1Values.xaml
    /// </summary>
    public partial class ViewB0B1Values : UserControl
    {
        private RefreshRateData rrate_base = new RefreshRateData(16);

        public ViewB0B1Values()
        {
            InitializeComponent();
        }

        public char B0_name 
        {
            get => '0';
            set
            {
                tb_B0_name.Text = string.Format("Value B{0}:", value);
            }
        }

        public char B1_name
        {
            get => '0';
            set
            {
                tb_B1_name.Text = string.Format("Value B{0}:", value);
            }
        }

        /// <summary>
        /// May be called from a worker thread: BeginInvoke queues the text update on the UI thread
        /// without waiting for it. "{0,7:F2}" right-aligns to seven characters with two decimals,
        /// so 3.14159 shows as "   3.14mT".
        /// </summary>
        public void accept_data(double B0, double B1)
        {
            if (rrate_base.update)
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    tb_B0_delta.Text = string.Format("{0,7:F2}mT", B0);
                    tb_B1_delta.Text = string.Format("{0,7:F2}mT", B1);
                }));
            }
        }
    }
}
