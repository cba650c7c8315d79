/*
 * Holds the wake-up thresholds per axis in LSB, each defaulting to ±48, along with window position
 * and size. reset_WU_values restores only the thresholds and leaves the window fields unchanged.
 */
using System;

namespace GUI_TLx493D.Views.Dialogs.WakeUp
{
    public class WakeUpConfig
    {
        // values for default threshold [LSB]
        const Int16 WU_DEFAULT_UPPER = 48;
        const Int16 WU_DEFAULT_LOWER = -48;

        public void reset_WU_values()
        {
            x_low_LSB = WU_DEFAULT_LOWER;
            y_low_LSB = WU_DEFAULT_LOWER;
            z_low_LSB = WU_DEFAULT_LOWER;
            x_up_LSB = WU_DEFAULT_UPPER;
            y_up_LSB = WU_DEFAULT_UPPER;
            z_up_LSB = WU_DEFAULT_UPPER;
        }

        public Int16 x_low_LSB = WU_DEFAULT_LOWER;
        public Int16 y_low_LSB = WU_DEFAULT_LOWER;
        public Int16 z_low_LSB = WU_DEFAULT_LOWER;
        public Int16 x_up_LSB = WU_DEFAULT_UPPER;
        public Int16 y_up_LSB = WU_DEFAULT_UPPER;
        public Int16 z_up_LSB = WU_DEFAULT_UPPER;
        public double win_top = -1;
        public double win_left = -1;
        public double win_width = 720;
        public double win_height = 530;
    }
}
