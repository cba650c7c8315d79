using RALVEREL.Views;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUI_TLx493D.Views.Scenarios.Icons
{
    /// <summary>
    /// <see cref="UserControl"/> for the small icon that represents the "Scenario - Trigger".
    /// </summary>
    public partial class ViewIconTrigger : UserControl
    {
        /// <summary>
        /// Time to wait between 2 animation points in ms.
        /// </summary>
        private const int DELAY_MS = 30;
        /// <summary>
        /// Time to wait between 2 animation points when the mouse leaves.
        /// </summary>
        private const int DELAY_LEAVE_MS = 16;
        /// <summary>
        /// Index of the animation point that starts the reverse animation.
        /// </summary>
        private const int LEAVE_ANIMATION_START_INDEX = 20;

        /// <summary>
        /// Crt animation index.
        /// </summary>
        private int animation_index;

        /// <summary>
        /// Left margin of the trigger image in pixels for each step. POINTS[0] = 18 matches the
        /// XAML margin, so the first step shows no jump.
        /// </summary>
        readonly double[] POINTS = new double[]
        {
            18,
            12,
            6,
            0,
            -2,
            -4,
            -6,
            -8,
            -10,
            -12,
            -14,
            -14
        };

        private AnimationIcons animation;

        /// <summary>
        /// Create the icon.
        /// </summary>
        public ViewIconTrigger()
        {
            InitializeComponent();

            this.animation = new AnimationIcons(this.handle_animation_enter, this.handle_animation_leave);
            // Same start position as point 0, which is also where the leave animation ends.
            this.img_trigger.Margin = new Thickness(POINTS[0], 0, 0, 0);
        }

        /// <summary>
        /// Handles mouse enter.
        /// </summary>
        private void ViewIconTriggerXAML_MouseEnter(object sender, MouseEventArgs e)
        {
            this.animation.onEnter();
        }

        /// <summary>
        /// Handles mouse leave.
        /// </summary>
        private void ViewIconTriggerXAML_MouseLeave(object sender, MouseEventArgs e)
        {
            this.animation.onLeave();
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
                    this.img_trigger.Margin = new Thickness(POINTS[this.animation_index], 0, 0, 0);
                });
                Thread.Sleep(ViewIconTrigger.DELAY_MS);

                // The index stops on the last entry and is not reset, so a later leave starts from
                // there.
                if (this.animation_index == POINTS.Length - 1)
                {
                    break;
                }

                this.animation_index++;
            }
        }

        /// <summary>
        /// Handle the animation leave.
        /// </summary>
        private void handle_animation_leave()
        {
            // LEAVE_ANIMATION_START_INDEX caps the point the run back starts from; an index
            // already below it is kept.
            this.animation_index = Math.Min(this.animation_index, ViewIconTrigger.LEAVE_ANIMATION_START_INDEX);

            while (true)
            {
                this.Dispatcher.Invoke(() => 
                {
                    this.img_trigger.Margin = new Thickness(POINTS[this.animation_index], 0, 0, 0);
                });
                // The run back uses the shorter delay: all 12 points take about 12 × 16 ms = 192
                // ms, against 12 × 30 ms = 360 ms on enter.
                Thread.Sleep(ViewIconTrigger.DELAY_LEAVE_MS);

                if (this.animation_index == 0)
                {
                    break;
                }

                this.animation_index--;
            }
        }
    }
}
