using RALVEREL.Views;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUI_TLx493D.Views.Scenarios.Icons
{
    /// <summary>
    /// Icon to indicate the "Scenario - Rotation" in the menu.
    /// </summary>
    public partial class ViewIconRotation : UserControl
    {
        /// <summary>
        /// Time to rest on each point in milliseconds.
        /// </summary>
        private const int ADD_POINT_DELAY_MS = 30;

        /// <summary>
        /// Number of animation points.
        /// </summary>
        private const int NUM_POINTS = 9;

        private int crt_point_index;
        private AnimationIcons anim;

        /// <summary>
        /// Gauge angle in degrees, within the gauge's 0 to 360 range. Paired by index with
        /// press_points, so both tables must keep the same length (9, as NUM_POINTS).
        /// </summary>
        double[] angle_points = { 80, 100, 120, 160, 200, 225, 250, 260, 270 };
        /// <summary>
        /// Pressure bar values, within the bar's 0 to 40 range.
        /// </summary>
        int[] press_points = { 0, 5, 10, 15, 20, 30, 34, 36, 38 };

        /// <summary>
        /// Create the viem.
        /// </summary>
        public ViewIconRotation()
        {
            this.InitializeComponent();
            this.anim = new AnimationIcons(this.handle_animation_enter, this.handle_animation_leave);

            // Start at point 0, which is also where the leave animation ends, so the icon looks
            // the same before and after a hover.
            this.gauge_angle.Value = this.angle_points[0];
            this.pb_press.Value = this.press_points[0];
        }

        /// <summary>
        /// <see cref="MouseEnter"/> handler for this view.
        /// </summary>
        private void ViewScenarioIconRotation_XML_MouseEnter(object sender, MouseEventArgs e)
        {
            this.anim?.onEnter();
        }

        /// <summary>
        /// <see cref="MouseLeave"/> handler for this view.
        /// </summary>
        private void ViewScenarioIconRotation_XML_MouseLeave(object sender, MouseEventArgs e)
        {
            this.anim?.onLeave();
        }

        /// <summary>
        /// Mouse enter animation for this view.
        /// </summary>
        private void handle_animation_enter()
        {
            while (true)
            {
                // Both controls are set in one dispatcher call so the gauge and the bar always
                // show the same point.
                this.Dispatcher.Invoke(() => 
                {
                    this.gauge_angle.Value = this.angle_points[this.crt_point_index];
                    this.pb_press.Value = this.press_points[this.crt_point_index];
                });

                Thread.Sleep(ViewIconRotation.ADD_POINT_DELAY_MS);

                // The end test uses angle_points.Length, and press_points is read with the same
                // index, so a shorter press table would throw here.
                if (this.crt_point_index == angle_points.Length - 1)
                {
                    break;
                }

                this.crt_point_index++;
            }
        }

        /// <summary>
        /// Mouse leave animation for this view.
        /// </summary>
        private void handle_animation_leave()
        {
            while (true)
            {
                this.Dispatcher.Invoke(() => 
                {
                    this.gauge_angle.Value = this.angle_points[this.crt_point_index];
                    this.pb_press.Value = this.press_points[this.crt_point_index];
                });

                Thread.Sleep(ViewIconRotation.ADD_POINT_DELAY_MS);

                if (this.crt_point_index == 0)
                {
                    break;
                }

                this.crt_point_index--;
            }
        }
    }
}
