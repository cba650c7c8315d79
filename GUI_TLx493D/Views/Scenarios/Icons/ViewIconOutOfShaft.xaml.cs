using RALVEREL.Views;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUI_TLx493D.Views.Scenarios.Icons
{
    /// <summary>
    /// Icon to indicate the "Scenario - Out of Shaft" in the menu.
    /// </summary>
    public partial class ViewIconOutOfShaft : UserControl
    {
        /// <summary>
        /// Delay between animation points in ms.
        /// </summary>
        private const int ADD_POINT_DELAY_MS = 30;
        /// <summary>
        /// Num points to reach from init to end.
        /// </summary>
        private const int NUM_POINTS = 18;

        /// <summary>
        /// Shared by both loops, so a leave that interrupts an enter runs back from the current
        /// point rather than from the end.
        /// </summary>
        private volatile int crt_point_index;
        private AnimationIcons anim;

        /// <summary>
        /// One crank angle in degrees per step; the crank swings out to 180 and settles back at
        /// 100. NUM_POINTS must equal this length (18), or the enter loop indexes past the end.
        /// </summary>
        double[] angle_points = new double[] { 0, 20, 40, 60, 80, 100, 120, 150, 160, 170, 180, 170, 160, 140, 130, 120, 110, 100 };

        /// <summary>
        /// Create the icon.
        /// </summary>
        public ViewIconOutOfShaft()
        {
            InitializeComponent();

            this.anim = new AnimationIcons(this.handle_animation_enter, this.handle_animation_leave);
            this.rot_crank_angle.Angle = 0;
        }

        /// <summary>
        /// Handle the animation enter.
        /// </summary>
        private void handle_animation_enter()
        {
            while (true)
            {
                this.Dispatcher.Invoke(() => 
                {
                    this.rot_crank_angle.Angle = this.angle_points[this.crt_point_index];
                });

                Thread.Sleep(ViewIconOutOfShaft.ADD_POINT_DELAY_MS);
                
                // The last point is shown and held for one delay before stopping; a full swing
                // takes about 18 × 30 ms = 540 ms.
                if (this.crt_point_index == ViewIconOutOfShaft.NUM_POINTS - 1)
                {
                    break;
                }

                this.crt_point_index++;
            }
        }

        /// <summary>
        /// Handle the animation leave.
        /// </summary>
        private void handle_animation_leave()
        {
            while (true)
            {
                this.Dispatcher.Invoke(() => 
                {
                    this.rot_crank_angle.Angle = this.angle_points[this.crt_point_index];
                });

                Thread.Sleep(ViewIconOutOfShaft.ADD_POINT_DELAY_MS);

                if (this.crt_point_index == 0)
                {
                    break;
                }

                this.crt_point_index--;
            }
        }

        /// <summary>
        /// Handle mouse enter.
        /// </summary>
        private void ViewIconOutOfShaft_XAML_MouseEnter(object sender, MouseEventArgs e)
        {
            this.anim.onEnter();
        }

        /// <summary>
        /// Handle mouse leave.
        /// </summary>
        private void ViewIconOutOfShaft_XAML_MouseLeave(object sender, MouseEventArgs e)
        {
            this.anim.onLeave();
        }
    }
}
