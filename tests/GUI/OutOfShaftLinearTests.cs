/*
 * Checks the out-of-shaft log file format. Also checks that a LinearConfig shares no edits with a
 * copy taken by CloneData or with the data it was built from.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GUI_TLx493D.DataStructs;
using GUI_TLx493D.Views.Scenarios.Linear;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    public class OutOfShaftLinearTests
    {
        [Fact]
        public void OutOfShaftLogNamesTheAxesAndWritesNeutralValuesForUncalibratedRows()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string path = Path.GetTempFileName();
            try
            {
                // B0 and B1 name the two field axes. They appear joined as the placement XZ and in
                // the column names for the Z/X ratio and the X and Z offsets.
                var log = new LoggingData_OutOfShaft { sensor_name = "TLE_A2B6", sensor_mode = TLx493D.Mode.MCM, B0 = 'X', B1 = 'Z' };
                log.frames.AddLast(new LoggingFrame_OutOfShaft { x_mT = 10, y_mT = -1.5, z_mT = 20.25, angle_uncal = 90, angle_cal = 91.5, amp_ratio = 1.25, B0_offset = 0.5, B1_offset = -0.75, phase_corr = 5.5, cal = true, autocal = true });
                log.frames.AddLast(new LoggingFrame_OutOfShaft { x_mT = 1, y_mT = 2, z_mT = 3, angle_uncal = 45, angle_cal = 44, amp_ratio = 2, B0_offset = 1, B1_offset = 1, phase_corr = 1 });
                log.set_comment("crank");
                log.save_to_file(path);

                var lines = File.ReadAllLines(path);
                Assert.Contains("Sensor mode:;MCM", lines);
                Assert.Contains("Sensor placement:;XZ", lines);
                Assert.Contains("Comment:;crank", lines);
                var rows = lines.SkipWhile(l => !l.StartsWith("Sample;Bx[mT];By[mT];Bz[mT];Angle-Uncalibrated[°];Angle-Calibrated[°];Amplitude Ratio Z/X;X Offset[mT];Z Offset[mT];Phase Correction[°];Calibrated[1/0];Autocalibrating[1/0];")).Skip(1).ToArray();
                // The second row keeps cal and autocal false. It writes its raw axes and
                // uncalibrated angle, but writes calibrated angle 0, ratio 1 and zero offsets and
                // phase, ignoring the 44, 2 and 1 it was given. The header and every row end with
                // ';'.
                Assert.Equal(new[] { "1;10.00;-1.50;20.25;90.00;91.50;1.25;0.50;-0.75;5.50;1;1;", "2;1.00;2.00;3.00;45.00;0.00;1.00;0.00;0.00;0.00;0;0;" }, rows);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(path);
            }
        }

        [Fact]
        public void LinearConfigEditedInADialogReachesTheViewOnlyThroughANewConfig()
        {
            var config = new LinearConfig(comp: LinearConfig.Components.YZ, d_right: 20, d_left: 20, atan2_at_0: -0.05, atan2_at_d: 0.74, atan2_sampled_at_d: 5);
            var edit = config.CloneData();
            edit.comp = LinearConfig.Components.XY;
            edit.d_left = 10;
            // saved is built from edit, so the later edit.d_right = 1 must not reach it, as the
            // check for 20 shows.
            var saved = new LinearConfig(edit);
            edit.d_right = 1;

            // The original keeps YZ and 20 although its clone was edited.
            Assert.Equal(LinearConfig.Components.YZ, config.components);
            Assert.Equal(20, config.d_left);
            Assert.Equal(LinearConfig.Components.XY, saved.components);
            Assert.Equal(10, saved.d_left);
            Assert.Equal(20, saved.d_right);
            Assert.Equal(0.74, saved.atan2_at_d);
        }
    }
}
