/*
 * At 2 Hz the interval is 500 ms: the first read of update is true, an immediate second is false,
 * and after 550 ms it is true again.
 */
using RALVEREL.Misc;
using Xunit;

namespace RALVEREL.Tests
{
    public class RefreshRateDataTests
    {
        [Fact]
        public void FirstReadUpdatesThenThrottlesUntilTheIntervalPasses()
        {
            var rrate = new RefreshRateData(rate_in_hz: 2.0);
            Assert.True(rrate.update);
            Assert.False(rrate.update);
            System.Threading.Thread.Sleep(550);
            Assert.True(rrate.update);
        }
    }
}
