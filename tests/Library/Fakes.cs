using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RALVEREL.DataStructs;
using RALVEREL.Port;
using RALVEREL.Sensor;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>
    /// Test double for the board on its serial port. It is a PortSerial that is never opened (so the
    /// baud-rate code sees a serial port) and re-implements IPort: command frames written to it are
    /// answered with reply frames of the same header, but only while the port rate equals the board rate.
    /// </summary>
    class FakeLinkBoard : PortSerial, IPort
    {
        readonly object sync = new object();
        readonly Queue<byte> rx = new Queue<byte>();
        readonly List<byte> frame = new List<byte>();
        readonly List<Tuple<int, byte[]>> commands = new List<Tuple<int, byte[]>>();
        public readonly List<byte> Written = new List<byte>();
        /// <summary>Reply payload per command header; a missing header is never answered.</summary>
        public readonly Dictionary<int, byte[]> Replies = new Dictionary<int, byte[]>();
        public int BoardBaud = 115200;
        public int FollowUpTo = int.MaxValue;   // highest rate a 0x3D baud set moves the board to
        public int Drop;                        // replies still to swallow
        public bool FailWrites, Closed;

        public FakeLinkBoard() : base("fake")
        {
            foreach (int h in new[] { 0x3D, 0x3E, 63, 203, 204, 220, 221, 222, 223, 230 })
                Replies[h] = new byte[0];
            foreach (int h in new[] { 231, 232, 233, 234 })
                Replies[h] = new byte[4];
            Replies[210] = new byte[] { 2 };
            Replies[0x52] = new byte[] { 1, 2, 0x34, 0x12, (byte)'r', (byte)'c', (byte)'1', 0 };
        }

        public static byte[] Frame(int header, params byte[] payload)
        {
            var f = new List<byte> { (byte)header, (byte)payload.Length, (byte)(payload.Length >> 8) };
            f.AddRange(payload);
            f.Add((byte)~f.Aggregate(0, (s, b) => s + b));
            return f.ToArray();
        }

        public static byte[] Reading(params byte[] six)
        {
            var f = new List<byte> { 202 };
            f.AddRange(six);
            f.Add((byte)~f.Aggregate(0, (s, b) => s + b));
            return f.ToArray();
        }

        public static byte[] Hex(string hex)
        {
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => Convert.ToByte(s, 16)).ToArray();
        }

        public void Feed(params byte[] bytes)
        {
            lock (sync) { foreach (var b in bytes) rx.Enqueue(b); Monitor.PulseAll(sync); }
        }

        public int Pending { get { lock (sync) return rx.Count; } }
        public int[] Headers { get { lock (sync) return commands.Select(c => c.Item1).ToArray(); } }
        public byte[] PayloadOf(int header) { lock (sync) return commands.Last(c => c.Item1 == header).Item2; }

        bool IPort.isOpen { get { return !Closed; } }
        ResultUser IPort.Open() { return ResultUser.Success; }
        void IPort.Close() { Closed = true; }

        int IPort.Read(out byte data)
        {
            lock (sync)
            {
                if (rx.Count == 0) Monitor.Wait(sync, 2);   // like a port read timeout
                if (rx.Count == 0) { data = 0; return 0; }
                data = rx.Dequeue();
                return 1;
            }
        }

        int IPort.Read(byte[] data, int count)
        {
            lock (sync)
            {
                int n = 0;
                while (n < count && rx.Count > 0) data[n++] = rx.Dequeue();
                return n;
            }
        }

        bool IPort.Write(byte data) { return ((IPort)this).Write(new[] { data }, 1); }

        bool IPort.Write(byte[] data, int count)
        {
            lock (sync)
            {
                if (FailWrites) return false;
                for (int i = 0; i < count; i++)
                {
                    Written.Add(data[i]);
                    frame.Add(data[i]);
                    if (frame.Count >= 3 && frame.Count == 4 + (frame[1] | frame[2] << 8))
                    {
                        answer(frame[0], frame.Skip(3).Take(frame.Count - 4).ToArray());
                        frame.Clear();
                    }
                }
                return true;
            }
        }

        void answer(int header, byte[] payload)
        {
            commands.Add(Tuple.Create(header, payload));
            byte[] reply;
            if (BaudRate != BoardBaud || !Replies.TryGetValue(header, out reply)) return;
            if (Drop > 0) { Drop--; return; }
            foreach (var b in Frame(header, reply)) rx.Enqueue(b);
            Monitor.PulseAll(sync);
            if (header == 0x3D && BitConverter.ToInt32(payload, 0) <= FollowUpTo)
                BoardBaud = BitConverter.ToInt32(payload, 0);
        }
    }

    /// <summary>
    /// The receive chain as the program joins it: FakeLinkBoard, ProtocolSerial, PlatformSerialBackend and
    /// TLx493DBackend behind a TLx493D frontend, in an IOPipeline that is initialised and destroyed.
    /// </summary>
    sealed class LinkRig : IDisposable
    {
        public readonly FakeLinkBoard Board = new FakeLinkBoard();
        public readonly TLx493D Sensor = new TLx493D();
        public readonly TLx493DBackend Backend = new TLx493DBackend(new TLx493DConfig());
        public readonly PlatformSerialBackend Platform = new PlatformSerialBackend();
        public readonly IOPipeline Io;

        public LinkRig(uint reply_timeout = 300, uint buffer_count = 100)
        {
            Io = new IOPipeline(Board, null, Sensor, new SensorBackend[] { Platform, Backend }, new RALVEREL.Protocol.ProtocolSerial());
            Io.PacketEngine.ReplyTimeout = reply_timeout;
            Io.Buffer.ReadingCountMax = buffer_count;
            Io.init();
        }

        /// <summary>Initialises the frontend for the chip type the board reports (1, 2, 4, 8).</summary>
        public LinkRig Init(byte type)
        {
            Board.Replies[210] = new[] { type };
            Assert.False(Sensor.Init().isError);
            return this;
        }

        public void Dispose() { Io.destroy(); }

        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms) Thread.Sleep(5);
            Assert.True(condition());
        }
    }

    /// <summary>PacketEngine whose expected reply header is set by the test instead of by a pending write.</summary>
    class ExpectingEngine : PacketEngine
    {
        public ExpectingEngine(int expect)
        {
            _reply_expect_header = expect;
            init();
            bind_backends(new SensorBackend[] { new TLx493DBackend(new TLx493DConfig()) });
        }
    }

#pragma warning disable 169, 414, 649
    /// <summary>Frontend whose matched be_ field is not public.</summary>
    class FrontendPrivateField : ISensorFrontent
    {
        private Func<SensorResultType> be_readout_start;
        public ResultUser Init() { return ResultUser.Success; }
        public void Cleanup() { }
    }

    /// <summary>Frontend whose be_ field does not fit the backend method's signature.</summary>
    class FrontendWrongSignature : ISensorFrontent
    {
        public Func<int> be_readout_start;
        public ResultUser Init() { return ResultUser.Success; }
        public void Cleanup() { }
    }

    class ConfigWithDefaults : SensorConfig
    {
        int _rate = 10;
        public int rate;
        static string _label = "cfg";
        public string label;
    }

#pragma warning restore 169, 414, 649

    class FakePage : IAppSettingsPage
    {
        public FakePage(string name) { PageName = name; }
        public string PageName { get; private set; }
        public void on_open() { }
        public object this[string name]
        {
            get { return null; }
            set { EventValueChanges?.Invoke(this, new AppSettingsChangedArgs(PageName, name, value)); }
        }
        public event EventHandler<AppSettingsChangedArgs> EventValueChanges;
    }
}
