/*
 * Feeds hand-built byte strings to ProtocolSerial.Read, checks the bytes write produces, and
 * drives PacketEngine.write through LinkRig for lost replies and failing writes. A frame is a
 * header, the payload size low then high byte, the payload, and the complement of the byte sum. A
 * reading (0xCA) carries six bytes and no size.
 */
using System.Diagnostics;
using System.Linq;
using RALVEREL.DataStructs;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>Framing on the serial link (ProtocolSerial) and command/reply matching (PacketEngine.write).</summary>
    public class LinkTests
    {
        /// <summary>
        /// Each fault trips exactly one Error counter: no bytes, header 0x53 where 0x52 is expected
        /// (its checksum AC is right), a cut-short size, size 65535, a short payload, and a
        /// checksum one below the correct 9F (0x52 + 4 + 1 + 2 + 3 + 4 = 0x60, complement 0x9F).
        /// </summary>
        [Theory]
        [InlineData("52 04 00 01 02 03 04 9F", ResultRead.REPLY, null)]
        [InlineData("CA 01 02 03 04 05 06 20", ResultRead.READING, null)]
        [InlineData("", ResultRead.NONE, "ErrorReadHeader")]
        [InlineData("53 00 00 AC", ResultRead.NONE, "ErrorBadHeader")]
        [InlineData("52 04", ResultRead.NONE, "ErrorReadPayloadSize")]
        [InlineData("52 FF FF", ResultRead.NONE, "ErrorBadPayloadSize")]
        [InlineData("52 04 00 01 02", ResultRead.NONE, "ErrorReadPayload")]
        [InlineData("52 04 00 01 02 03 04 9E", ResultRead.NONE, "ErrorChecksum")]
        public void ReadAcceptsValidFramesAndCountsEachFault(string bytes, ResultRead result, string counter)
        {
            var board = new FakeLinkBoard();
            // The engine expects a 0x52 reply without any write having been made.
            var engine = new ExpectingEngine(0x52);
            var protocol = new ProtocolSerial();
            protocol.bind_port(board);
            protocol.bind_packet_engine(engine);
            board.Feed(FakeLinkBoard.Hex(bytes));
            var reading = new Packet(100);

            Assert.Equal(result, protocol.Read(engine.PacketReply, reading));
            if (result != ResultRead.NONE)
                Assert.Equal(result == ResultRead.REPLY ? 4 : 6, (result == ResultRead.REPLY ? engine.PacketReply : reading).PayloadSize);
            // Every public Error property is read by reflection, so a fault that also bumps
            // another counter fails the test.
            foreach (var p in typeof(ProtocolSerial).GetProperties().Where(p => p.Name.StartsWith("Error")))
                Assert.Equal(p.Name == counter ? 1ul : 0ul, (ulong)p.GetValue(protocol));
            if (counter != null && counter != "ErrorReadHeader")
                Assert.Contains(protocol.GetStatus(), l => l.StartsWith(counter + ":") && l.EndsWith(" 1"));
        }

        [Fact]
        public void WriteSendsHeaderSizePayloadChecksumAndFailsWithThePort()
        {
            var board = new FakeLinkBoard();
            var protocol = new ProtocolSerial();
            protocol.bind_port(board);
            Assert.True(protocol.write(new Packet { Header = 0x52 }));
            Assert.True(protocol.write(new Packet(2) { Header = 0x10, PayloadAsByteArray = new byte[] { 1, 2 } }));
            // Checksums: 0x52 alone gives ~0x52 = 0xAD, and 0x10 + 2 + 1 + 2 = 0x15 gives 0xEA.
            Assert.Equal(FakeLinkBoard.Hex("52 00 00 AD 10 02 00 01 02 EA"), board.Written);
            board.FailWrites = true;
            Assert.False(protocol.write(new Packet { Header = 0x52 }));
        }

        /// <summary>
        /// One lost reply is recovered by a second send. Two lost replies exhaust both attempts,
        /// and each loss adds one to count_reply_timeout.
        /// </summary>
        [Theory]
        [InlineData(0, SensorResultType.OK, 1)]
        [InlineData(1, SensorResultType.OK, 2)]
        [InlineData(2, SensorResultType.REPLY_TIMEOUT, 2)]
        public void WriteRetriesALostReplyUpToItsAttempts(int lost, SensorResultType expected, int sent)
        {
            using (var rig = new LinkRig())
            {
                rig.Board.Drop = lost;
                Assert.Equal(expected, rig.Io.PacketEngine.write(new Packet { Header = 0x3E }));
                Assert.Equal(sent, rig.Board.Headers.Count(h => h == 0x3E));
                Assert.Equal((ulong)lost, rig.Io.PacketEngine.count_reply_timeout);
            }
        }

        [Fact]
        public void FailedPortWriteEndsEachAttemptWithoutWaitingOutTheReplyTimeout()
        {
            // A 10 s reply timeout against the 5 s limit below shows that neither of the two
            // attempts waits for a reply after the port refuses the write.
            using (var rig = new LinkRig(reply_timeout: 10000))
            {
                rig.Board.FailWrites = true;
                var watch = Stopwatch.StartNew();
                Assert.Equal(SensorResultType.WRITE_FAIL, rig.Io.PacketEngine.write(new Packet { Header = 0x3E }));
                Assert.True(watch.ElapsedMilliseconds < 5000);
                Assert.Equal(2ul, rig.Io.PacketEngine.count_write_fail);
                // Writes are restored so that destroy, run when the using block ends, talks to a
                // working port.
                rig.Board.FailWrites = false;
            }
        }

        [Fact]
        public void ASignalLeftFromAnEarlierCommandDoesNotAnswerTheNext()
        {
            using (var rig = new LinkRig(reply_timeout: 100))
            {
                rig.Io.PacketEngine.flag_write_failed();   // a write failure reported after its command timed out
                // With no reply to 0x3E, only the stale write-failed signal could end the wait
                // early, and REPLY_TIMEOUT shows it was ignored.
                rig.Board.Replies.Remove(0x3E);
                Assert.Equal(SensorResultType.REPLY_TIMEOUT, rig.Io.PacketEngine.write(new Packet { Header = 0x3E }));
            }
        }
    }
}
