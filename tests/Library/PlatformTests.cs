/*
 * Drives the platform backend and FlasherSegger against a fake serial board inside a LinkRig. Each
 * test sets canned replies per header and the board's baud behaviour, then checks the result and
 * what the board received. The tests cover firmware reads, the baud search before programming, the
 * step-up after it and the version check that decides flashing. They also cover the error result
 * of Flash and the exception when the platform backend is missing.
 */
using RALVEREL.DataStructs;
using RALVEREL.Flasher;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>PlatformSerialBackend (firmware version, baud-rate matching) and FlasherSegger.isFlashingRequired.</summary>
    public class PlatformTests
    {
        [Fact]
        public void FirmwareVersionIsReadUpToTheSuffixTerminator()
        {
            using (var rig = new LinkRig())
            {
                // The reply reads as major 1, minor 2, the little-endian pair 34 12 as 0x1234 =
                // 4660, and the bytes before the zero as the suffix; the 78 after the terminator
                // must not end up in the suffix.
                rig.Board.Replies[0x52] = FakeLinkBoard.Hex("01 02 34 12 72 63 31 00 78");
                VersionSoftware v;
                Assert.Equal(SensorResultType.OK, rig.Sensor.get_firmware(out v));
                Assert.Equal("1.2.4660-rc1", v.ToString());
                rig.Board.Replies.Remove(0x52);
                // With no reply for header 0x52 the read times out and the out value falls back to
                // 0.0.0, with no dash because the suffix is empty.
                Assert.Equal(SensorResultType.REPLY_TIMEOUT, rig.Sensor.get_firmware(out v));
                Assert.Equal("0.0.0", v.ToString());
            }
        }

        [Theory]
        [InlineData(115200, int.MaxValue, true, false)]  // already at entry 0: nothing to set
        [InlineData(512000, int.MaxValue, true, true)]   // found, then moved to entry 0
        [InlineData(512000, 0, false, true)]             // found, but the board does not follow the set
        [InlineData(9600, 0, false, false)]              // no rate answers
        public void BeforeProgrammingTheBoardRateIsFoundAndMovedToTheDefault(int board, int follow, bool expected, bool set_sent)
        {
            using (var rig = new LinkRig(reply_timeout: 100))
            {
                // BoardBaud is the rate the board listens at; FollowUpTo is the highest rate it
                // switches to when told, so 0 makes it ignore every set.
                rig.Board.BoardBaud = board;
                rig.Board.FollowUpTo = follow;
                Assert.Equal(expected, rig.Platform.init_pre_program(rig.Io));
                // The host side ends at 115200 in every row, even when the search fails.
                Assert.Equal(115200, rig.Board.BaudRate);
                // Header 0x3D is sent whenever the board was found away from entry 0, whether or
                // not it then follows.
                Assert.Equal(set_sent, System.Array.IndexOf(rig.Board.Headers, 0x3D) >= 0);
                // Whatever the outcome, error logging must not be left suspended.
                Assert.False(rig.Io.PacketEngine.SuspendErrorLogging);
            }
        }

        [Theory]
        [InlineData(115200, int.MaxValue, 1024000)]
        [InlineData(256000, 512000, 512000)]
        [InlineData(9600, 0, 0)]
        public void AfterProgrammingTheLinkStepsUpToTheFastestRateTheBoardFollows(int board, int follow, int expected_baud)
        {
            using (var rig = new LinkRig(reply_timeout: 100))
            {
                rig.Board.BoardBaud = board;
                rig.Board.FollowUpTo = follow;
                // From 115200 with no limit the link reaches 1024000; from 256000 with a limit of
                // 512000 it stops at 512000; at 9600 nothing answers and the call reports an
                // error.
                var result = rig.Platform.init_post_program(rig.Io);
                Assert.Equal(expected_baud == 0, result.isError);
                if (expected_baud != 0)
                {
                    // Host and board must end on the same rate.
                    Assert.Equal(expected_baud, rig.Board.BaudRate);
                    Assert.Equal(expected_baud, rig.Board.BoardBaud);
                }
            }
        }

        [Theory]
        [InlineData("01 02 34 12 72 63 31 00", false)]
        [InlineData("01 02 34 12 52 43 31 00", true)]    // suffix "RC1": compared case-sensitively
        [InlineData(null, true)]                         // version cannot be read
        public void FlashingIsRequiredUnlessTheBoardReportsTheExpectedVersion(string reply, bool required)
        {
            using (var rig = new LinkRig(reply_timeout: 100))
            {
                // The null row drops the version reply so the read times out, which counts as
                // flashing required.
                if (reply == null) rig.Board.Replies.Remove(0x52);
                else rig.Board.Replies[0x52] = FakeLinkBoard.Hex(reply);
                Assert.Equal(required, new FlasherSegger().isFlashingRequired(rig.Io, new VersionSoftware(1, 2, 0x1234, "rc1")));
            }
        }

        [Fact]
        public void FlashingWithNoProgrammerForThePortIsAUserError()
        {
            // No programmer is attached for the rig's port, so Flash returns an error result
            // instead of throwing.
            using (var rig = new LinkRig(reply_timeout: 100))
                Assert.True(new FlasherSegger().Flash(rig.Io, new VersionSoftware(1, 2, 0x1234, "rc1")).isError);
        }

        [Fact]
        public void FlashingCheckNeedsThePlatformBackend()
        {
            // The pipeline gets only the TLx493D backend, so the version query has no platform
            // backend to use and the check throws.
            var io = new IOPipeline(new FakeLinkBoard(), null, new TLx493D(), new SensorBackend[] { new TLx493DBackend(new TLx493DConfig()) }, new ProtocolSerial());
            Assert.Throws<SensorBackendMissingException>(() => new FlasherSegger().isFlashingRequired(io, new VersionSoftware(1, 2, 0x1234, "rc1")));
        }
    }
}
