/*
 * Checks FilterRollingAverage at its default, where each input is emitted unchanged. It then
 * checks capacity 3, where the mean of three frames appears only on the next input, and clear
 * empties the window.
 */
using System.Collections.Generic;
using GUI_TLx493D.DataStructs;
using RALVEREL.DataStructs;
using Xunit;

namespace RALVEREL.Tests
{
    public class FilterRollingAverageTests
    {
        /// <summary>
        /// y and z are fixed multiples of x (−1 and 2), so one x value checks the averaging of all
        /// three axes and of negative numbers.
        /// </summary>
        static DataframeTLx493D Frame(float x_mT, short x_LSB, float temp_C)
        {
            return new DataframeTLx493D { x_mT = x_mT, y_mT = -x_mT, z_mT = 2 * x_mT, x_LSB = x_LSB, y_LSB = (short)-x_LSB, z_LSB = (short)(2 * x_LSB), temp_C = temp_C };
        }

        [Fact]
        public void CountOfOnePassesFramesThrough()
        {
            var filter = new FilterRollingAverage();
            var output = new List<DataframeTLx493D>();
            filter.output_delegate = output.Add;
            var frame = Frame(1, 10, 25);
            filter.input(frame);
            // Assert.Same shows the default emits the very instance it was given.
            Assert.Same(frame, Assert.Single(output));
        }

        [Fact]
        public void LargerCountEmitsTheMeanOnceFullAndClearRestartsIt()
        {
            var filter = new FilterRollingAverage();
            var output = new List<DataframeTLx493D>();
            filter.output_delegate = f => output.Add((DataframeTLx493D)f.Clone());
            filter.set_capacity(3);

            filter.input(Frame(1, 10, 20));
            filter.input(Frame(2, 20, 25));
            filter.input(Frame(6, 60, 30));
            Assert.Empty(output);
            // The fourth input triggers the mean of the first three only: (1 + 2 + 6) / 3 = 3 mT,
            // (10 + 20 + 60) / 3 = 30 LSB and (20 + 25 + 30) / 3 = 25 °C. Including the 100 would
            // raise all of them.
            filter.input(Frame(100, 1000, 99));
            var mean = Assert.Single(output);
            Assert.Equal(3f, mean.x_mT);
            Assert.Equal(-3f, mean.y_mT);
            Assert.Equal(6f, mean.z_mT);
            Assert.Equal((short)30, mean.x_LSB);
            Assert.Equal((short)60, mean.z_LSB);
            Assert.Equal(25f, mean.temp_C);

            filter.clear();
            output.Clear();
            filter.input(Frame(1, 10, 20));
            filter.input(Frame(1, 10, 20));
            filter.input(Frame(1, 10, 20));
            // After clear, three inputs fill the window again without any output.
            Assert.Empty(output);
        }
    }
}
