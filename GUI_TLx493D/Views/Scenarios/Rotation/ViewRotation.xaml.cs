/*
 * Turns each TLx493D dataframe into field direction and strength: an azimuth from atan2(x, y), the
 * magnitude r of all three components, and a polar angle theta. Two RefreshRateData gates throttle
 * output separately: one (10.0) for the r and phi text, and one (70.0) for the angle gauge and the
 * r progress bar.
 */
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using RALVEREL.Views;
using GUI_TLx493D.Views.Dialogs;

using System;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios.Rotation
{
    public partial class ViewRotation : UserControl, IScenario
    {
        RefreshRateData rrate_controls = new RefreshRateData(70.0);
        RefreshRateData rrate_labels = new RefreshRateData(10.0);

        public ViewRotation()
        {
            InitializeComponent();
            gauge_angle.DisableaAnimations = true;
            gauge_angle.LabelFormatter = value => (360 == value) ? null : value.ToString();
        }

        public void accept_data(object data)
        {
            DataframeTLx493D df = (DataframeTLx493D)data;
            // The arguments are (x, y), so x=1, y=0 gives π/2; the gauge adds 180 and shows 270,
            // while the text shows 90.
            double phi_rad = Math.Atan2(df.x_mT, df.y_mT);
            double phi_degrees = phi_rad / Math.PI * 180 + 180;
            double r_mT =  Math.Sqrt(df.x_mT * df.x_mT + df.y_mT * df.y_mT + df.z_mT * df.z_mT);
            // The small offset keeps a zero field from dividing by zero, giving acos(0) = π/2.
            double theta_rad = Math.Acos(df.z_mT / (r_mT + 0.00001));

            if(rrate_labels.update)
            {
                Dispatcher.Invoke(
                    () =>
                    {
                        tb_r_mT.Text = string.Format("{0,3:0}mT", r_mT);
                        tb_phi_dgr.Text = string.Format("{0,2:0}°", phi_rad * 180.0/ Math.PI); 
                    });
            }

            if(rrate_controls.update)
            { 
                Dispatcher.Invoke(
                    () =>
                    {
                        gauge_angle.Value = phi_degrees;

                        // The bar's range only widens to take in new r values; it never shrinks.
                        if(r_mT > pb_press.Maximum)
                        {
                            pb_press.Maximum = r_mT;
                        }
                        if(r_mT < pb_press.Minimum)
                        {
                            pb_press.Minimum = r_mT;
                        }
                        // Moves the bar only on a change of at least 2 mT and truncates to int:
                        // from 10, r = 11.5 is ignored, while r = 12.3 sets 12.
                        if(Math.Abs(r_mT - pb_press.Value) >= 2)
                        {
                            pb_press.Value = (int)r_mT;
                        }
                        
                    });
            }
        }
        
        public void accept_parameter(string name, object value)
        {
        }

        private void btn_help_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this handler until the help window closes.
            new WinRPhiThetaHelp() { Icon = Application.Current.MainWindow.Icon }.ShowDialog();
        }

        public void on_open()
        {
        }

        public void on_close()
        {
        }
    }
}
