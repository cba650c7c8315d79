using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALVEREL.DataStructs;
using RALVEREL.Flasher;
using RALVEREL.Port;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>
    /// Through the real serial port, with the board stand-in running:
    /// stubs/TLx493DBoard/board.sh run dotnet test TLx493D.sln. The board keeps its defaults: a
    /// TLI_W2BW on firmware 1.4.2, its field x = 40 cos, y = 40 sin, z = 20 mT turning around Z.
    /// </summary>
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// Null when the variable is unset, in which case open fails with a hint instead of a later
        /// null error.
        /// </summary>
        static readonly string PORT = Environment.GetEnvironmentVariable("TLX493D_BOARD_PORT");

        /// <summary>
        /// xUnit builds a new instance for each test, so these fields are never shared between
        /// tests.
        /// </summary>
        PortManagerSerial port_manager = new PortManagerSerial();
        TLx493D sensor = new TLx493D();
        IOPipeline ios;

        public void Dispose()
        {
            // ios is still null when a test never reached the pipeline, as in the discovery test
            // or after a failed assert in open.
            ios?.destroy();
        }

        /// <summary>
        /// Opens the discovered port in a pipeline built as ViewMain's factories build it, and
        /// matches the board's baud rate.
        /// </summary>
        void open()
        {
            Assert.True(PORT != null, "TLX493D_BOARD_PORT is unset: run under stubs/TLx493DBoard/board.sh run");
            int index = port_manager.DiscoverAvailable().IndexOf(PORT);
            Assert.True(index >= 0, PORT + " is not discovered");
            // The frontend given here is the sensor field, so tests read its type and range
            // directly after connect.
            ios = new IOPipeline(port_manager.GetPort(index), port_manager, sensor,
                new SensorBackend[] { new PlatformSerialBackend(), new TLx493DBackend(new TLx493DConfig()) }, new ProtocolSerial());
            Assert.False(ios.Port.Open().isError);
            ios.init();
            Assert.All(ios.SensorBackends, b => Assert.True(b.init_pre_program(ios)));
        }

        void connect()
        {
            open();
            // Every backend's post-program step runs before the frontend's Init, and the tests
            // check the sensor type and range only after both.
            Assert.All(ios.SensorBackends, b => Assert.False(b.init_post_program(ios).isError));
            Assert.False(ios.Sensor.Init().isError);
        }

        List<DataframeTLx493D> frames(int count)
        {
            var list = new List<DataframeTLx493D>();
            var done = new ManualResetEvent(false);
            EventHandler<SensorDataEvent> handler = (s, e) =>
            {
                lock (list)
                {
                    // Frames that arrive after the target is met but before the handler is removed
                    // are ignored, so exactly count come back.
                    if (list.Count < count)
                        list.Add((DataframeTLx493D)((DataframeTLx493D)e.data).Clone());
                    if (list.Count == count)
                        done.Set();
                }
            };
            ios.DataReady += handler;
            // Waits at most 10 s, and a board too slow for 200 frames fails the assertion below,
            // which reports how many arrived.
            bool all = done.WaitOne(10000);
            ios.DataReady -= handler;
            Assert.True(all, "frames missing: " + list.Count);
            return list;
        }

        [Fact]
        public void DiscoveryListsTheBoardsPort()
        {
            Assert.Contains(PORT, port_manager.DiscoverAvailable());
        }

        [Fact]
        public void ConnectRaisesTheBaudRateAndInitDetectsTheSensorType()
        {
            connect();
            // The connection is expected to end on the last entry of SUPPORTED_BAUDRATE.
            Assert.Equal(PortSerial.SUPPORTED_BAUDRATE.Last(), ((PortSerial)ios.Port).BaudRate);
            Assert.Equal(TLx493D.SensorType.TLI_W2BW, sensor.type);
            Assert.Equal(TLx493D.Range.Full, sensor.range);
        }

        [Fact]
        public void ReadoutFollowsTheTurningFieldInEveryRange()
        {
            connect();
            Assert.Equal(SensorResultType.OK, sensor.readout_start());
            // Ranges are switched in the order X1, X2, X4, which leaves the frontend at X4 as
            // checked after the loop.
            foreach (Func<SensorResultType> set_range in new Func<SensorResultType>[] { sensor.set_X1, sensor.set_X2, sensor.set_X4 })
            {
                Assert.Equal(SensorResultType.OK, set_range());
                // readings sent before the range reply may still be converted with the new factor
                Thread.Sleep(100);
                var list = frames(200);
                Assert.All(list, f =>
                {
                    // The x-y magnitude is 40 mT at any angle: x = 40 cos a and y = 40 sin a give
                    // sqrt(1600) = 40. The ±0.3 mT band therefore tests each range's scaling
                    // without knowing the angle.
                    Assert.InRange(Math.Sqrt(f.x_mT * f.x_mT + f.y_mT * f.y_mT), 39.7, 40.3);
                    Assert.InRange(f.z_mT, 19.8, 20.2);
                    Assert.InRange(f.temp_C, 24.9, 25.1);
                });
                // More than five distinct x values among 200 frames show that the readings follow
                // the turning field and are not one repeated frame.
                Assert.True(list.Select(f => f.x_mT).Distinct().Count() > 5, sensor.range + ": the field does not turn");
            }
            Assert.Equal(TLx493D.Range.X4, sensor.range);
            Assert.Equal(SensorResultType.OK, sensor.readout_stop());
        }

        [Fact]
        public void FlashingIsRequiredOnlyForAnotherFirmwareVersion()
        {
            open();
            var flasher = new FlasherSegger();
            // 1.4.2 is the board's default firmware, so only 1.4.3 asks for flashing.
            Assert.False(flasher.isFlashingRequired(ios, new VersionSoftware(1, 4, 2)));
            Assert.True(flasher.isFlashingRequired(ios, new VersionSoftware(1, 4, 3)));
        }
    }
}
