/*
 * Writes a two-frame chart log to a temp file under the invariant culture and checks the header
 * lines and the data rows. It then restores the culture and deletes the file, even when an
 * assertion fails.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GUI_TLx493D.DataStructs;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    public class LoggingDataChartTests
    {
        [Fact]
        public void SavedLogHoldsHeaderAndOneRowPerFrame()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The expected rows use '.' as the decimal mark, which a culture using a comma would
            // change.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string path = Path.GetTempFileName();
            try
            {
                var log = new LoggingData_Chart { sensor_name = "TLE_A2B6" };
                log.frames.AddLast(new LoggingFrame_Chart { x_mT = 1.5f, y_mT = -2.25f, z_mT = 10f, x_LSB = 15, y_LSB = -22, z_LSB = 100, temp_C = 25f, mode = TLx493D.Mode.MCM });
                log.frames.AddLast(new LoggingFrame_Chart { x_mT = -0.5f, y_mT = 0f, z_mT = 3.25f, x_LSB = -5, y_LSB = 0, z_LSB = 31, temp_C = 26.5f, mode = TLx493D.Mode.FAST });
                log.set_comment("bench run");
                log.save_to_file(path);

                var lines = File.ReadAllLines(path);
                Assert.Contains("Sensor name:;TLE_A2B6", lines);
                Assert.Contains("Comment:;bench run", lines);
                var rows = lines.SkipWhile(l => !l.StartsWith("Index;Bx[mT];By[mT];Bz[mT];Bx[LSB];By[LSB];Bz[LSB];Temperature[C];Mode")).Skip(1).ToArray();
                // Rows are numbered from 1 and floats carry two decimals, so 1.5f becomes 1.50.
                // The mode is written as its number, 0 for MCM and 3 for FAST.
                Assert.Equal(new[] { "1;1.50;-2.25;10.00;15;-22;100;25.00;0", "2;-0.50;0.00;3.25;-5;0;31;26.50;3" }, rows);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(path);
            }
        }
    }
}
