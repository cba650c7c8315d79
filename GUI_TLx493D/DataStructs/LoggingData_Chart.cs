/*
 * Collects chart frames and writes them to a semicolon-separated text file. The file has a header
 * with date, time, sensor name and comment, then one numbered row per frame. filename suggests a
 * name from the sensor name and the current time.
 */
using RALVEREL.DataStructs;
using System;
using System.Collections.Generic;
using System.Text;

namespace GUI_TLx493D.DataStructs
{
    public class LoggingData_Chart : RALVEREL.DataStructs.ILoggingData
    {
        public LinkedList<LoggingFrame_Chart> frames = new LinkedList<LoggingFrame_Chart>();
        public string sensor_name { get; set; }

        public override String filename()
        {
            // Hyphens keep colons out of the name; no extension is added, e.g. "S1_14-05-09".
            return sensor_name + "_" + System.DateTime.Now.ToString("HH-mm-ss");
        }

        public override void save_to_file(string filename)
        {
            // false overwrites any existing file; the text is written as UTF-8.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(filename, false, System.Text.Encoding.UTF8))
            {
                file.WriteLine("Date;" + System.DateTime.Today.ToString("dd.MM.yyyy"));
                file.WriteLine("Time;" + System.DateTime.Now.ToString("HH.mm.ss"));
                file.WriteLine("Sensor name:;" + sensor_name);

                // write comment            
                file.Write('\n');
                file.Write("Comment:;");
                if (comment != null)
                {
                    file.Write(comment);
                }
                // Together with the newline before "Comment:;", this leaves the comment on its own
                // line, followed by two blank lines.
                file.Write("\n\n\n");   // two empty lines to separate between header and table body

                file.WriteLine("Index;Bx[mT];By[mT];Bz[mT];Bx[LSB];By[LSB];Bz[LSB];Temperature[C];Mode[MCM=0,ULOW_POWER=1,LOW_POWER=2,FAST=3]");

                // Rows are numbered from 1 in list order.
                int index = 1;
                foreach (var curr in frames)
                {
                    file.Write((index++).ToString() + ";");
                    // Two decimals using the current culture's decimal separator, so 1.234 is
                    // written as "1.23", or as "1,23" under a culture that uses commas.
                    file.Write(String.Format("{0:0.00};", curr.x_mT));
                    file.Write(String.Format("{0:0.00};", curr.y_mT));
                    file.Write(String.Format("{0:0.00};", curr.z_mT));
                    file.Write(String.Format("{0};", curr.x_LSB));
                    file.Write(String.Format("{0};", curr.y_LSB));
                    file.Write(String.Format("{0};", curr.z_LSB));
                    file.Write(String.Format("{0:0.00};", curr.temp_C));
                    // The mode is written as its numeric value, not its name.
                    file.Write(String.Format("{0}", (Byte)curr.mode));
                    file.WriteLine();
                }
            }
        }

        /// <summary>
        /// Stays null until set_comment is called, which leaves the comment field empty.
        /// </summary>
        string comment;
        public override void set_comment(string comment)
        {
            this.comment = comment;
        }
    }
}
