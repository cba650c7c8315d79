/*
 * Collects out-of-shaft angle frames and writes them to a semicolon-separated text file. The
 * header holds the date, time, sensor name, mode, placement and comment. The table has one
 * numbered row per frame. The characters B0 and B1 label the placement, the amplitude ratio and
 * the two offset columns. For uncalibrated frames the calibration columns hold neutral values.
 * filename builds a name from the sensor name, the mode and the current time.
 */
using RALVEREL.Sensor;
using System;
using System.Collections.Generic;
using System.Text;

namespace GUI_TLx493D.DataStructs
{
    public class LoggingData_OutOfShaft : RALVEREL.DataStructs.ILoggingData
    {
        public LinkedList<LoggingFrame_OutOfShaft> frames = new LinkedList<LoggingFrame_OutOfShaft>();
        public string sensor_name { get; set; }
        public TLx493D.Mode sensor_mode { get; set; }

        /// <summary>
        /// Both default to '?', which then appears in the placement line and the column labels
        /// until they are set.
        /// </summary>
        public char B0 { get; set; } = '?';
        public char B1 { get; set; } = '?';

        public override void save_to_file(string filename)
        {
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(filename, false, System.Text.Encoding.UTF8))
            {
                file.WriteLine("Date;" + System.DateTime.Today.ToString("dd.MM.yyyy"));
                // Unlike filename, the time here keeps colons.
                file.WriteLine("Time;" + System.DateTime.Now.ToString("HH:mm:ss"));
                file.WriteLine("Sensor name:;" + sensor_name);
                file.WriteLine("Sensor mode:;" + sensor_mode.ToString());
                file.WriteLine("Sensor placement:;" + B0.ToString() + B1.ToString());

                file.Write('\n');
                file.Write("Comment:;");
                if (comment != null)
                {
                    file.Write(comment);
                }
                file.Write("\n\n\n");   // two empty lines to separate between header and table body      
    
                // With B0 'X' and B1 'Y', this reads "Amplitude Ratio Y/X;X Offset[mT];Y
                // Offset[mT]".
                file.WriteLine("Sample;Bx[mT];By[mT];Bz[mT];Angle-Uncalibrated[°];Angle-Calibrated[°];Amplitude Ratio " + B1.ToString() + "/" + B0.ToString()
                    + ";" + B0.ToString() + " Offset[mT];" + B1.ToString() + " Offset[mT];Phase Correction[°];Calibrated[1/0];Autocalibrating[1/0];");

                int index = 1;
                foreach (var curr in frames)
                {
                    file.Write(index++.ToString() + ";");
                    file.Write(String.Format("{0:0.00};", curr.x_mT));
                    file.Write(String.Format("{0:0.00};", curr.y_mT));
                    file.Write(String.Format("{0:0.00};", curr.z_mT));
                    file.Write(String.Format("{0:0.00};", curr.angle_uncal));
                    file.Write(String.Format("{0:0.00};", (curr.cal ? curr.angle_cal : 0)));   // angle output only valid in calibrated_mode
                    // Uncalibrated rows get 1 as the amplitude ratio and 0 for the calibrated
                    // angle, both offsets and the phase correction.
                    file.Write(String.Format("{0:0.00};", (curr.cal ? curr.amp_ratio : 1)));     
                    file.Write(String.Format("{0:0.00};", (curr.cal ? curr.B0_offset : 0)));
                    file.Write(String.Format("{0:0.00};", (curr.cal ? curr.B1_offset : 0)));
                    file.Write(String.Format("{0:0.00};", (curr.cal ? curr.phase_corr : 0)));
                    // Flags are written as 1 or 0.
                    file.Write(String.Format("{0:0};", curr.cal ? 1 : 0));
                    file.Write(String.Format("{0:0};", curr.autocal ? 1 : 0));
                    file.WriteLine();
                }
            }
        }

        /// <summary>
        /// Null until set_comment is called; null writes an empty comment field.
        /// </summary>
        string comment;
        public override void set_comment(string comment)
        {
            this.comment = comment;
        }


        public override String filename()
        {
            // E.g. sensor "S1" in mode FAST at 14:05:09 gives "S1_FAST_14-05-09"; any spaces in
            // the mode name become hyphens.
            return sensor_name + "_" + sensor_mode.ToString().Replace(' ', '-') + "_" + System.DateTime.Now.ToString("HH-mm-ss");
        }
    }
}
