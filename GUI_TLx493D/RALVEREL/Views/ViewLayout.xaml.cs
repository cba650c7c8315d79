/*
 * Shows the main content area and a status bar of read, drop, buffer and long-read figures. The
 * handlers are meant for events raised off the UI thread, so each one queues its text update
 * through the Dispatcher. At start the status bar is hidden and the content stretches over its
 * row.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RALVEREL.Views
{
    /// <summary>
    /// Interaction logic for ViewLayout.xaml
    /// </summary>
    public partial class ViewLayout : UserControl
    {
        public  ViewLayout()
        {
            InitializeComponent();

            bar_status.Visibility = Visibility.Hidden;
            // The content spans both rows so it fills the space of the hidden status bar.
            placeholder_content.SetValue(Grid.RowSpanProperty, 2);
        }

        /* Status Window*/

        public void accept_read_frequency(Object sender, RALVEREL.Threads.FrequencyInfoEvent e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // F0 rounds to a whole number, e.g. 99.6 is shown as "Read rate=100".
                this.lb_read_rate.Text = String.Format("Read rate={0:F0}", e.frequency);
            }));
        }


        public void accept_drop_frequency(Object sender, RALVEREL.Threads.FrequencyInfoEvent e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.lb_drop_rate.Text = String.Format("Drop rate={0:F0}", e.frequency);
            }));
        }

        public void accept_buffer_size(Object sender, RALVEREL.Threads.BufferSizeInfoEvent e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The size is shown as given, with no unit.
                this.lb_buffer_size.Text = String.Format("Buffer size={0}", e.size);
            }));
        }

        public void accept_read_long(Object sender, RALVEREL.Threads.FrequencyInfoEvent e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The period in ms is 1000 divided by the frequency, truncated, e.g. 3 Hz gives
                // 333.33 and is shown as "(333ms)".
                this.lb_read_long.Text = String.Format("Long Read={0:F0}Hz ({1:F0}ms)", e.frequency, Math.Truncate(1000/e.frequency));
            }));
        }
    }
}
