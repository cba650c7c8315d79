// Example of the RALVEREL library: finds the board's serial port, connects the way the program
// does (ViewDevices), and prints N readings.   Usage: mono TLx493DExample.exe N
using System;
using System.Collections.Generic;
using System.Threading;
using RALVEREL.DataStructs;
using RALVEREL.Flasher;
using RALVEREL.Misc;
using RALVEREL.Port;
using RALVEREL.Protocol;
using RALVEREL.Sensor;

namespace TLx493DExample
{
    class Program
    {
        static readonly VersionSoftware FIRMWARE_EXPECTED = new VersionSoftware(1, 4, 2);

        static int Main(string[] args)
        {
            // With no argument 10 readings are printed, and an argument that is not a number
            // throws from int.Parse before any port is touched.
            int frames = args.Length > 0 ? int.Parse(args[0]) : 10;
            Log.level = Log.Level.WARN;

            PortManagerSerial port_manager = new PortManagerSerial();
            // Only the first board found is used; any other boards are ignored.
            List<string> names = port_manager.DiscoverAvailable();
            if (names.Count == 0)
            {
                Console.Error.WriteLine("No board found.");
                return 1;
            }
            Console.WriteLine("Board on " + names[0]);

            IPort port = port_manager.GetPort(0);
            TLx493D sensor = new TLx493D();
            SensorBackend[] backends = { new PlatformSerialBackend(), new TLx493DBackend(new TLx493DConfig()) };
            IOPipeline ios = new IOPipeline(port, port_manager, sensor, backends, new ProtocolSerial());

            ResultUser result = port.Open();
            if (result.isError)
            {
                Console.Error.WriteLine(result);
                return 1;
            }
            // init runs only after the port opened; from here the finally calls destroy on every
            // return and on any exception.
            ios.init();
            try
            {
                result = connect(ios);
                if (result.isError)
                {
                    Console.Error.WriteLine(result);
                    return 1;
                }
                Console.WriteLine("Sensor " + sensor);
                return stream(ios, sensor, frames) ? 0 : 1;
            }
            finally
            {
                ios.destroy();
            }
        }

        /// <summary>
        /// The steps of ViewDevices.handle_connect after the pipeline is up. Programming itself
        /// does not run here, so a board that needs it is an error.
        /// </summary>
        static ResultUser connect(IOPipeline ios)
        {
            // The backends run in array order, platform serial first, and the first one whose
            // pre-program step fails ends the connect.
            foreach (SensorBackend backend in ios.SensorBackends)
            {
                if (!backend.init_pre_program(ios))
                    return ResultUser.Error("No baud rate matched: the board needs programming, which does not run here.");
            }
            // A board that needs flashing is reported with the expected version in the message,
            // written as "1.4.2".
            if (new FlasherSegger().isFlashingRequired(ios, FIRMWARE_EXPECTED))
                return ResultUser.Error("The board needs programming to firmware " + FIRMWARE_EXPECTED + ", which does not run here.");
            foreach (SensorBackend backend in ios.SensorBackends)
            {
                // The first error from a post-program step is returned and the later backends are
                // skipped.
                ResultUser result = backend.init_post_program(ios);
                if (result.isError)
                    return result;
            }
            // The result of the sensor's own Init is the result of the whole connect.
            return ios.Sensor.Init();
        }

        static bool stream(IOPipeline ios, TLx493D sensor, int frames)
        {
            int count = 0;
            // With frames 0 or less the event starts set, so the wait returns at once and stream
            // succeeds after only starting and stopping readout.
            ManualResetEvent done = new ManualResetEvent(frames <= 0);
            // Readings arrive on the pipeline's stage-1 thread, one dataframe reused for each.
            ios.DataReady += (s, e) =>
            {
                DataframeTLx493D frame = (DataframeTLx493D)e.data;
                // Readings can still arrive after the last one is counted, until readout_stop, so
                // the handler drops them here.
                if (count >= frames)
                    return;
                Console.WriteLine(String.Format("{0,6} {1,9:F3} {2,9:F3} {3,9:F3} mT {4,6:F1} C", count, frame.x_mT, frame.y_mT, frame.z_mT, frame.temp_C));
                // Set runs once, when the count reaches frames: with frames 10, the 10th reading.
                if (++count == frames)
                    done.Set();
            };
            Console.WriteLine(" index         x         y         z       temperature");
            if (sensor.readout_start() != SensorResultType.OK)
            {
                Console.Error.WriteLine("Readout does not start.");
                return false;
            }
            // The wait is 10 s plus 100 ms per frame, so 10 frames wait at most 11 s; false means
            // not every reading arrived in time.
            bool all = done.WaitOne(10000 + frames * 100);
            // Readout is stopped whether or not every reading arrived.
            sensor.readout_stop();
            return all;
        }
    }
}
