/*
 * Drives the receive chain through LinkRig by feeding reading frames into FakeLinkBoard. It
 * watches DataReady, the port's pending bytes and the drop counters. CircularBufferPacket is also
 * tested on its own through the Ring and Add helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALVEREL.DataStructs;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>The receive pipeline: IOPipeline, ThreadRX0, CircularBufferPacket, ThreadRX1.</summary>
    public class PipelineTests
    {
        // x = 100 LSB, temperature raw 1310: 13 mT and 53 °C on a TLE.
        static readonly byte[] reading = FakeLinkBoard.Reading(0x64, 0, 0, 0x1E, 0x00, 0x50);

        [Fact]
        public void ReadingOnTheLinkReachesDataReadyConverted()
        {
            // The board reports type 2, which selects the conversion the 13 mT and 53 °C
            // expectations rest on.
            using (var rig = new LinkRig().Init(2))
            {
                DataframeTLx493D frame = null;
                rig.Io.DataReady += (s, e) => frame = (DataframeTLx493D)((DataframeTLx493D)e.data).Clone();
                rig.Board.Feed(reading);
                LinkRig.WaitFor(() => frame != null);
                Assert.Equal(13.0, frame.x_mT, 3);
                Assert.Equal(53.0, frame.temp_C, 3);
            }
        }

        [Fact]
        public void SuspendedRXLeavesBytesOnThePortUntilResumed()
        {
            using (var rig = new LinkRig())
            {
                int frames = 0;
                rig.Io.DataReady += (s, e) => Interlocked.Increment(ref frames);
                rig.Io.SuspendRX();
                rig.Board.Feed(reading);
                Thread.Sleep(100);
                // Every byte is still unread 100 ms after the feed, so suspension stops reading
                // the port itself.
                Assert.Equal(reading.Length, rig.Board.Pending);
                rig.Io.ResumeRX();
                LinkRig.WaitFor(() => frames == 1);
            }
        }

        [Fact]
        public void DestroyStopsReadoutClosesThePortAndEndsTheThreadsOnce()
        {
            // This rig is not in a using block because destroy is called twice on purpose, and the
            // second call must add no second 204 command.
            var rig = new LinkRig();
            rig.Io.destroy();
            rig.Io.destroy();
            Assert.True(rig.Board.Closed);
            Assert.Equal(1, rig.Board.Headers.Count(h => h == 204));
            // Bytes fed after destroy stay pending because the reading threads are gone.
            rig.Board.Feed(reading);
            Thread.Sleep(50);
            Assert.Equal(reading.Length, rig.Board.Pending);
        }

        [Fact]
        public void ReadingsWithNoRoomInTheBufferAreDroppedAndCounted()
        {
            using (var rig = new LinkRig(buffer_count: 2))
            {
                var gate = new ManualResetEventSlim(false);
                // The handler blocks until the gate opens, holding one reading while the others
                // fill the two-slot ring.
                rig.Io.DataReady += (s, e) => gate.Wait();
                for (int i = 0; i < 6; i++) rig.Board.Feed(reading);
                LinkRig.WaitFor(() => rig.Io.ThreadRX0.num_dropped >= 3);   // one in the handler, two in the ring
                gate.Set();
                // Each of the six readings ends up either consumed or counted as dropped.
                LinkRig.WaitFor(() => rig.Io.ThreadRX1.packets_consumed_total + rig.Io.ThreadRX0.num_dropped == 6);
            }
        }

        static CircularBufferPacket Ring(uint count)
        {
            var b = new CircularBufferPacket { ReadingCountMax = count };
            b.init();
            return b;
        }

        static bool Add(CircularBufferPacket b, int header)
        {
            // Add commits whatever sits in buff_in and returns false when there is no room.
            b.buff_in.Header = header;
            return b.Add();
        }

        [Fact]
        public void RingKeepsOrderRefusesWhenFullAndReportsTheDropOnTheNextPeek()
        {
            var b = Ring(3);
            int dropped = 0;
            b.RiseDataDropped = true;
            b.DataDropped += (s, e) => dropped++;
            Assert.True(Add(b, 1) && Add(b, 2) && Add(b, 3));
            // The fourth add fails in a ring of three. The drop is reported only by the following
            // Peek, which still returns the oldest entry, 1.
            Assert.False(Add(b, 4));
            Assert.True(b.Peek());
            Assert.Equal(1, b.buff_out.Header);
            Assert.Equal(1, dropped);
            // Peek freed a slot, so 5 fits and comes out after 2 and 3, and the single drop is not
            // reported again.
            Assert.True(Add(b, 5));
            var rest = new List<int>();
            while (b.Size > 0 && b.Peek()) rest.Add(b.buff_out.Header);
            Assert.Equal(new[] { 2, 3, 5 }, rest);
            Assert.Equal(1, dropped);
        }

        [Fact]
        public void FullFiresOnceAboveItsThresholdAndEmptyOnceBelowItsOwn()
        {
            var b = Ring(10);
            b.BufferFullRise = b.BufferEmptyRise = true;
            // On ten slots the thresholds are 5 and 2 entries: full fires when the size goes above
            // 5, and empty fires when it drops below 2.
            b.BufferFullThreashold = 50;
            b.BufferEmptyThreashold = 20;
            int full = 0, empty = 0;
            b.BufferFull += (s, e) => Interlocked.Increment(ref full);
            b.BufferEmpty += (s, e) => Interlocked.Increment(ref empty);
            for (int i = 0; i < 5; i++) Add(b, i);
            Thread.Sleep(50);
            Assert.Equal(0, full);                  // 5 is not above 5
            Add(b, 5);
            Add(b, 6);
            // Sizes 6 and 7 are both above 5, yet full fires once. The counters are polled rather
            // than read right after Add.
            LinkRig.WaitFor(() => full == 1);
            while (b.Size > 2) b.Peek();
            Thread.Sleep(50);
            Assert.Equal(0, empty);                 // 2 is not below 2
            // Going from 2 entries to 1 fires empty.
            b.Peek();
            LinkRig.WaitFor(() => empty == 1);
            // Emptying the ring fires no second empty and no further full.
            b.Peek();
            Thread.Sleep(50);
            Assert.Equal(1, full);
            Assert.Equal(1, empty);
        }

        [Fact]
        public async Task DisableReleasesABlockedPeekAndRefusesAdds()
        {
            var b = Ring(2);
            // Peek on an empty ring blocks, so it runs on another task until disable releases it
            // with false.
            var peek = Task.Run(() => b.Peek());
            await Task.Delay(50);
            b.disable();
            Assert.Same(peek, await Task.WhenAny(peek, Task.Delay(5000)));
            Assert.False(await peek);
            Assert.False(Add(b, 1));
        }

        [Fact]
        public void RingRejectsFewerThanTwoSlotsAndThresholdsOutsidePercent()
        {
            // A one-slot ring is rejected, and the thresholds are percentages, so 101 and −1 throw
            // at the setter.
            Assert.Throws<ArgumentException>(() => Ring(1));
            var b = Ring(2);
            Assert.Throws<ArgumentException>(() => b.BufferFullThreashold = 101);
            Assert.Throws<ArgumentException>(() => b.BufferEmptyThreashold = -1);
        }
    }
}
