/*
 * Converts each TLx493D data frame's x, y and z components into spherical coordinates and shows
 * them both as text and as rotations of a joystick model. accept_data computes magnitude r,
 * azimuth phi and polar angle theta, then pushes labels and rotations to the UI thread under two
 * separate refresh gates. The theta gain is held in a JoystickScaling object that the settings
 * window edits by reference, so a change applies from the next frame on.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

using RALVEREL.Misc;

using RALVEREL.DataStructs;
using static RALVEREL.DataStructs.DataframeTLx493D;

using RALVEREL.Views;

namespace GUI_TLx493D.Views.Scenarios.Joystick
{
    /// <summary>
    /// Interaction logic for ViewJoystick.xaml
    /// </summary>
    public partial class ViewJoystick : UserControl, IScenario
    {
        private const double RAD2DEGREE = 360.0 / (2.0 * Math.PI);

        public ViewJoystick()
        {
            InitializeComponent();
            scaling.theta_scaling = 1;
            this.DataContext = this;
        }

        RefreshRateData rrate_joystick = new RefreshRateData(40);
        RefreshRateData rrate_labels = new RefreshRateData(10);

        JoystickScaling scaling = new JoystickScaling();
        public void accept_data(object data)
        {
            DataframeTLx493D dataframe = (DataframeTLx493D)data;

            // With x as the first argument, phi is measured from the y axis toward x; for example
            // x=3, y=4 gives about 36.9°.
            double phi = Math.Atan2(dataframe.x_mT, dataframe.y_mT);
            double phi_degrees = phi * RAD2DEGREE;

            double r_mT = Math.Sqrt(dataframe.x_mT * dataframe.x_mT + dataframe.y_mT * dataframe.y_mT + dataframe.z_mT * dataframe.z_mT);
            // The added 1E-5 keeps the division finite when all components are zero; for x=3, y=4,
            // z=0, r is 5 and theta is 90°.
            double theta = Math.Acos(dataframe.z_mT / (r_mT + 1E-5));
            double theta_degrees = theta * RAD2DEGREE;

            if (rrate_labels.update)
            {
                // Dispatcher.Invoke runs the updates on the control's UI thread, so accept_data
                // can be called from another thread.
                Dispatcher.Invoke(new Action(() =>
                {

                    tb_r.Text = $"{r_mT,5:F1}mT";
                    tb_phi.Text = $"{phi_degrees,5:F1}°";
                    tb_theta.Text = $"{theta_degrees,5:F1}°";
                }));
            }
            if (rrate_joystick.update)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // Folds the lower hemisphere onto the upper one: theta 120° with phi 30°
                    // becomes 60° and -150°; a phi of exactly 0 stays 0 because Math.Sign(0) is 0.
                    if (theta_degrees > 90)
                    {
                        theta_degrees = 180 - theta_degrees;
                        phi_degrees = phi_degrees - 180 * Math.Sign(phi_degrees);
                    }
                    rot_x.Angle = 0;
                    rot_y.Angle = -phi_degrees;
                    rot_z.Angle = -theta_degrees * scaling.theta_scaling;
                }));
            }
        }

        public void on_open()
        {
        }

        public void accept_parameter(string name, object value)
        {

        }

        private void btn_help_Click(object sender, RoutedEventArgs e)
        {
            GUI_TLx493D.Views.Dialogs.WinRPhiThetaHelp help = new GUI_TLx493D.Views.Dialogs.WinRPhiThetaHelp();

            help.Icon = Application.Current.MainWindow.Icon;
            help.ShowDialog();
        }

        public void on_close()
        {
        }

        private void btn_settings_Click(object sender, RoutedEventArgs e)
        {
            WinJoystickSettings win = new WinJoystickSettings(this.scaling);
            win.Icon = Application.Current.MainWindow.Icon;
            win.ShowDialog();
        }

        public class JoystickScaling
        {
            public double theta_scaling { get; set; }

            public JoystickScaling()
            {

            }
        }
    }
}
