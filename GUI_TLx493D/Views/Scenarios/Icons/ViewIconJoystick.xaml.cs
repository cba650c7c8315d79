/*
 * Tilts a joystick graphic on hover by stepping the Angle of rot_x and rot_z through paired preset
 * values, forward on enter and back on leave. Mouse events go to an AnimationIcons built from the
 * two handlers, which share crt_point_index, so a reversal continues from the current pose.
 */
namespace GUI_TLx493D.Views.Scenarios.Icons {
    using System;
    using System.Windows;
    using System.Threading;
    using System.Windows.Controls;

    using RALVEREL.Views;

    public partial class ViewIconJoystick : UserControl {

        private const int NUM_POINTS = 9;
        private const int ADD_POINT_DELAY_MS = 60;

        /// <summary>
        /// Paired angles: entry k of each array forms one pose, and both arrays need NUM_POINTS
        /// entries.
        /// </summary>
        double[] rot_x_points = new double[] { 0, 5, 10, 15, 20, -10, -40, -55, -70 };
        double[] rot_z_points = new double[] { 0, 10, 20, 25, 30, 10, -10, -35, -60 };

        private int crt_point_index;

        private AnimationIcons anim;
        public ViewIconJoystick() {
            InitializeComponent();
            anim = new AnimationIcons(handle_animation_enter, handle_animation_leave);
        }

        private void ViewScenarioIconJoystick_XML_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            anim.onEnter();
        }

        private void ViewScenarioIconJoystick_XML_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            anim.onLeave();
        }

        private void handle_animation_enter() {
            while (true) {
                this.Dispatcher.Invoke(new Action(() => {
                    rot_x.Angle = rot_x_points[crt_point_index];
                    rot_z.Angle = rot_z_points[crt_point_index];
                }));
                Thread.Sleep(ADD_POINT_DELAY_MS);
                // Checking before the increment keeps the index at 8, the last pose, rather than
                // past it; the next leave starts by reapplying that pose.
                if (crt_point_index == NUM_POINTS - 1) {
                    break;
                }

                crt_point_index++;
            }
        }

        private void handle_animation_leave() {

            while (true) {
                this.Dispatcher.Invoke(new Action(() => {
                    rot_x.Angle = rot_x_points[crt_point_index];
                    rot_z.Angle = rot_z_points[crt_point_index];
                }));
                Thread.Sleep(ADD_POINT_DELAY_MS);
                // Stops at 0, the rest pose, so a later enter starts again from the first pose.
                if (crt_point_index == 0) {
                    break;
                }

                crt_point_index--;
            }
        }
    }
}
