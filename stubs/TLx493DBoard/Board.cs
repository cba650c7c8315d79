// Stands in for the TLx493D sensor board behind its USB serial port, written from the library's
// callers (ProtocolSerial, PlatformSerialBackend, TLx493DBackend, TLx493D). It speaks the serial
// framing on stdin/stdout, which board.sh links to a pty, and answers every command the backends
// send. While readout runs it streams readings of a magnet turning around Z.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TLx493DBoard
{
    public class Board
    {
        const int CMD_BOUDRATE_SET = 0x3D;
        const int CMD_BOUDRATE_HANDSHAKE = 0x3E;
        const int CMD_SET_LOW_POWER_FREQ = 0x3F;
        const int CMD_GET_FW_VERSION = 0x52;
        const int CMD_SENSOR_READINGS = 202;
        const int CMD_START_PERIODIC_READOUT = 203;
        const int CMD_STOP_PERIODIC_READOUT = 204;
        const int CMD_GET_SENSOR_TYPE = 210;
        const int CMD_SET_MCM_MODE = 220;
        const int CMD_SET_LOW_POWER_MODE = 221;
        const int CMD_SET_ULTRA_LOW_POWER_MODE = 222;
        const int CMD_SET_FAST_MODE = 223;
        const int CMD_WU_DISABLE = 230;
        const int CMD_WU_ENABLE = 231;
        const int CMD_SET_X1 = 232;
        const int CMD_SET_X2 = 233;
        const int CMD_SET_X4 = 234;

        // Result codes in the wake-up and range replies.
        const int RESULT_OK = 0;
        const int RESULT_NOT_IMPLEMENTED = -1;

        /// <summary>
        /// The host polls the port every 5 ms for at most 100 bytes, and a reading takes 8 bytes,
        /// so faster modes are slowed to this.
        /// </summary>
        public const double MAX_RATE_HZ = 1000;

        /// <summary>
        /// The field: x = 40 cos(a), y = 40 sin(a), z = 20 mT, where a turns once a second from
        /// the board's start. The mT are the same in every range.
        /// </summary>
        public const double FIELD_XY_mT = 40.0;
        public const double FIELD_Z_mT = 20.0;
        public const double FIELD_TURNS_PER_S = 1.0;

        /// <summary>
        /// Hz of each low-power rate byte, in the order of the frontend's LowPowerFrequency.
        /// </summary>
        static readonly double[] LOW_POWER_HZ = { 770, 97, 24, 12, 6, 3, 0.4, 0.05, 160, 10 };

        public enum SensorType
        {
            TLV_A1B6 = 1,
            TLE_A2B6 = 2,
            TLE_W2B6 = 4,
            TLI_W2BW = 8
        }

        enum Mode
        {
            MCM,
            ULTRA_LOW_POWER,
            LOW_POWER,
            FAST,
        }

        readonly SensorType type;
        readonly byte[] firmware;
        readonly Stream input = Console.OpenStandardInput();
        readonly Stream output = Console.OpenStandardOutput();
        readonly object output_lock = new object();
        readonly Stopwatch clock = Stopwatch.StartNew();

        volatile bool readout;
        volatile Mode mode = Mode.MCM;
        volatile int range = 1; // 1, 2 or 4 for X1, X2, X4
        volatile int low_power_rate;

        /// <summary>
        /// version is "major.minor.build" with an optional "-suffix", e.g. "1.4.2" or "1.4.2-rc1".
        /// </summary>
        public Board(SensorType type, string version)
        {
            this.type = type;
            string[] parts = version.Split(new[] { '-' }, 2);
            string[] numbers = parts[0].Split('.');
            ushort build = ushort.Parse(numbers[2]);
            byte[] sufix = Encoding.ASCII.GetBytes(parts.Length > 1 ? parts[1] : "");
            // major, minor, build little-endian, the ASCII suffix and a closing zero
            firmware = new byte[5 + sufix.Length];
            firmware[0] = byte.Parse(numbers[0]);
            firmware[1] = byte.Parse(numbers[1]);
            firmware[2] = (byte)(build & 0xFF);
            firmware[3] = (byte)(build >> 8);
            sufix.CopyTo(firmware, 4);
        }

        /// <summary>
        /// Answers commands until the input ends. A command with a bad checksum, or one the board
        /// does not know, gets no reply, as the host then times out.
        /// </summary>
        public void run()
        {
            new Thread(stream_readings) { IsBackground = true, Name = "Readings" }.Start();
            byte[] size = new byte[2];
            byte[] checksum = new byte[1];
            while (true)
            {
                int header = input.ReadByte();
                if (header < 0 || !read_exact(size))
                    return;
                byte[] payload = new byte[size[0] | (size[1] << 8)];
                if (!read_exact(payload) || !read_exact(checksum))
                    return;
                if (checksum[0] != (byte)~sum(header, size, payload))
                    continue;
                lock (output_lock)
                {
                    // A change and its reply go out between two readings, so every reading after
                    // the reply is in the new state.
                    byte[] reply = answer(header, payload);
                    if (reply != null)
                        write_frame(header, true, reply);
                }
            }
        }

        byte[] answer(int header, byte[] payload)
        {
            switch (header)
            {
                case CMD_GET_FW_VERSION:
                    return firmware;
                case CMD_GET_SENSOR_TYPE:
                    return new byte[] { (byte)type };
                case CMD_BOUDRATE_HANDSHAKE:
                case CMD_BOUDRATE_SET: // a pty carries any rate
                case CMD_WU_DISABLE:
                    return new byte[0];
                case CMD_START_PERIODIC_READOUT:
                case CMD_STOP_PERIODIC_READOUT:
                    readout = header == CMD_START_PERIODIC_READOUT;
                    return new byte[0];
                case CMD_SET_MCM_MODE:
                    return set_mode(Mode.MCM);
                case CMD_SET_LOW_POWER_MODE:
                    return set_mode(Mode.LOW_POWER);
                case CMD_SET_ULTRA_LOW_POWER_MODE:
                    return set_mode(Mode.ULTRA_LOW_POWER);
                case CMD_SET_FAST_MODE:
                    return set_mode(Mode.FAST);
                case CMD_SET_LOW_POWER_FREQ:
                    if (payload.Length == 1 && payload[0] < LOW_POWER_HZ.Length)
                        low_power_rate = payload[0];
                    return new byte[0];
                case CMD_WU_ENABLE:
                    return result(type == SensorType.TLE_W2B6 || type == SensorType.TLI_W2BW);
                case CMD_SET_X1:
                    return set_range(1, true);
                case CMD_SET_X2:
                    return set_range(2, type != SensorType.TLV_A1B6);
                case CMD_SET_X4:
                    return set_range(4, type == SensorType.TLI_W2BW);
            }
            return null;
        }

        byte[] set_mode(Mode mode)
        {
            this.mode = mode;
            return new byte[0];
        }

        byte[] set_range(int x, bool supported)
        {
            if (supported)
                range = x;
            return result(supported);
        }

        static byte[] result(bool supported)
        {
            return BitConverter.GetBytes(supported ? RESULT_OK : RESULT_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// Readings per second of the chip in its mode, as the frontend lists them; ultra low
        /// power gives 10 on every type.
        /// </summary>
        double rate_hz()
        {
            bool tlv = type == SensorType.TLV_A1B6;
            switch (mode)
            {
                case Mode.MCM:
                    return 1000;
                case Mode.FAST:
                    return tlv ? 3300 : range == 1 ? 5700 : range == 2 ? 4200 : 3200;
                case Mode.LOW_POWER:
                    return tlv ? 100 : LOW_POWER_HZ[low_power_rate];
                default:
                    return 10;
            }
        }

        void stream_readings()
        {
            double next = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                double period = 1.0 / Math.Min(rate_hz(), MAX_RATE_HZ);
                // Starts afresh on readout start, on a faster rate, and when far behind.
                if (!readout || now - next > 0.1 || next - now > period)
                    next = now;
                if (readout && now >= next)
                {
                    write_reading(next); // the field at its sample time
                    next += period;
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        void write_reading(double t)
        {
            lock (output_lock)
            {
                // A stop answered meanwhile ends the stream at once.
                if (readout)
                    write_frame(CMD_SENSOR_READINGS, false, reading(t));
            }
        }

        /// <summary>
        /// X, Y, Z and temperature low bytes, then X|Y and Z|T high nibbles, each value 12-bit two's
        /// complement in the chip's LSB for its type and range. Raw 340 (TLV) or 1210 reads 25 °C.
        /// </summary>
        byte[] reading(double t)
        {
            double a = 2 * Math.PI * FIELD_TURNS_PER_S * t;
            double mT_per_LSB = type == SensorType.TLV_A1B6 ? 0.098 : 0.13 / range;
            int x = to_LSB(FIELD_XY_mT * Math.Cos(a), mT_per_LSB);
            int y = to_LSB(FIELD_XY_mT * Math.Sin(a), mT_per_LSB);
            int z = to_LSB(FIELD_Z_mT, mT_per_LSB);
            int temp = type == SensorType.TLV_A1B6 ? 340 : 1210;
            return new byte[]
            {
                (byte)x, (byte)y, (byte)z, (byte)temp,
                (byte)(((x >> 8) & 0xF) | (((y >> 8) & 0xF) << 4)),
                (byte)(((z >> 8) & 0xF) | (((temp >> 8) & 0xF) << 4)),
            };
        }

        static int to_LSB(double mT, double mT_per_LSB)
        {
            return (int)Math.Max(-2048, Math.Min(2047, Math.Round(mT / mT_per_LSB)));
        }

        /// <summary>
        /// Header, 16-bit little-endian size (replies only), payload, and the bitwise NOT of the
        /// byte sum of all before it.
        /// </summary>
        void write_frame(int header, bool with_size, byte[] payload)
        {
            byte[] size = with_size ? new[] { (byte)payload.Length, (byte)(payload.Length >> 8) } : new byte[0];
            byte[] frame = new byte[2 + size.Length + payload.Length];
            frame[0] = (byte)header;
            size.CopyTo(frame, 1);
            payload.CopyTo(frame, 1 + size.Length);
            frame[frame.Length - 1] = (byte)~sum(header, size, payload);
            lock (output_lock)
            {
                output.Write(frame, 0, frame.Length);
                output.Flush();
            }
        }

        static byte sum(int header, byte[] size, byte[] payload)
        {
            int s = header;
            foreach (byte b in size)
                s += b;
            foreach (byte b in payload)
                s += b;
            return (byte)s;
        }

        bool read_exact(byte[] data)
        {
            for (int n = 0, r; n < data.Length; n += r)
            {
                if ((r = input.Read(data, n, data.Length - n)) <= 0)
                    return false;
            }
            return true;
        }
    }
}
