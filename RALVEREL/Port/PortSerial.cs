/*
 * Wraps a serial port behind IPort with two backends: a native Win32 helper and
 * System.IO.Ports.SerialPort. The constructor picks the backend once, using Win32 unless its DLL
 * fails to load, and every property and call then dispatches on it. Reads go through a private
 * cache: read_to_cache fills buffer_read from the port, and both Read overloads copy bytes out of
 * it, tracking buffer_read_index and buffer_read_size under access_lock. Open must precede reads
 * because it allocates the cache at the current ReadCacheCapacity. Open and baud rate changes on
 * an open port discard pending received data.
 */
using System;
using System.IO.Ports;
using RALVEREL.DataStructs;
using System.Threading;
using RALVEREL.Misc;

using System.Diagnostics;
using System.Runtime.ConstrainedExecution;

namespace RALVEREL.Port
{
    public enum Backend
    {
        DOTNET,
        WIN32
    }

    public class PortSerial : IPort
    {
        // NOTE: Read timeouts <= 5ms or 0 cause DataObject.verify looping to receive 0-length data about 5% of the time...
        private const int READ_TIMEOUT_MS_DEFAULT = 10;
        private const int READ_CACHE_CAPACITY_DEFAULT = 100; // Make 2 ^ n to be efficient with memcpy!
        private const int WRITE_TIMEOUT_MS_DEFAULT = 50;                // Writes can be immediate upon return, so no need for a long timeout like read
        /// <summary>
        /// Only sizes the cache when Open allocates it, so a new value takes effect at the next
        /// Open.
        /// </summary>
        public uint ReadCacheCapacity { get; set; } = READ_CACHE_CAPACITY_DEFAULT;

        private PortSerialWin32 port_win32;
        private SerialPort port_dotnet;
        /// <summary>
        /// Cache state: buffer_read_index is the next unread byte and buffer_read_size the count of
        /// valid bytes, so unread bytes are size minus index.
        /// </summary>
        private byte[] buffer_read;
        private uint buffer_read_index;
        private Int32 buffer_read_size;
        public static readonly int[] SUPPORTED_BAUDRATE = { 115200, 256000, 512000, 1024000};
        /// <summary>
        /// Starts as WIN32; the constructor may switch it to DOTNET, and nothing changes it after
        /// that.
        /// </summary>
        protected Backend backend = Backend.WIN32;

        public PortSerial(String port_name)
        {
            // Always created, even when the Win32 backend ends up in use.
            port_dotnet = new SerialPort();              // .Net version of a serial port, which is ~30 times slower!

            port_dotnet.Handshake = Handshake.None;
            // Stays at 5 ms for each SerialPort call; the ReadTimeout property stores its value in
            // dotnet_read_timeout instead, and read_to_cache enforces that with a stopwatch.
            port_dotnet.ReadTimeout = 5;
            port_dotnet.WriteTimeout = WRITE_TIMEOUT_MS_DEFAULT;

            // With this threshold DataReceived never fires in practice, so data is polled in
            // read_to_cache. Mono has no DataReceived and refuses the setting.
            try { port_dotnet.ReceivedBytesThreshold = Int32.MaxValue; } catch (NotImplementedException) { }
            port_dotnet.ReadBufferSize = 500;
            port_dotnet.WriteBufferSize = 500;

            // The backend must be settled before the property assignments below, because every
            // setter dispatches on it; port_win32 stays null after the fallback.
            if (backend == Backend.WIN32)
            {
                // This should always be true for Win 8+
                if (PortSerialWin32.load())
                {
                    port_win32 = new PortSerialWin32();
                }
                else // Fallback to the .NET backend
                {
                    Log.warn("[DeviceCOM] Falling back to .NET backend");
                    backend = Backend.DOTNET;
                }
            }

            // The port is not open yet, so the BaudRate setter only stores the value and does not
            // clear any buffer.
            BaudRate = 115200;
            DataBits = 8;
            StopBits = StopBits.One;
            Parity = Parity.None;
            PortName = port_name;

            // On the Win32 backend the timeouts are only stored while the port is closed;
            // PortSerialWin32.open applies them.
            ReadTimeout = READ_TIMEOUT_MS_DEFAULT;
            WriteTimeout = WRITE_TIMEOUT_MS_DEFAULT;
        }

        /// <summary>
        /// Returns the port name, the same string DiscoverAvailable lists, so DeviceIsConnected can
        /// find this port.
        /// </summary>
        public String IDFromManager
        {
            get { return PortName;  }
        }

        public override string ToString()
        {
            return PortName;
        }

        public String PortName
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.PortName;
                }
                else
                {
                    return port_win32.PortName;
                }
            }

            set
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.PortName = value;
                }
                else
                {
                    port_win32.PortName = value;
                }

            }
        }

        public Int32 BaudRate
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.BaudRate;
                }
                else
                {
                    return port_win32.BaudRate;
                }
            }
            set
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.BaudRate = value;
                }
                else
                {
                    port_win32.BaudRate = value;
                }

                if (isOpen)
                {
                    ClearRXBuffer(); // Needed after changing baudrate
                }
            }
        }

        public Int32 DataBits
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.DataBits;
                }
                else
                {
                    return port_win32.DataBits;
                }
            }
            set
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.DataBits = value;
                }
                else
                {
                    port_win32.DataBits = value;
                }
            }
        }

        public StopBits StopBits
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.StopBits;
                }
                else
                {
                    return port_win32.StopBits;
                }

            }
            set
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.StopBits = value;
                }
                else
                {
                    port_win32.StopBits = value;
                }

            }
        }

        public Parity Parity
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.Parity;
                }
                else
                {
                    return port_win32.Parity;
                }
            }
            set
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.Parity = value;
                }
                else
                {
                    port_win32.Parity = value;
                }
            }
        }

        public ResultUser Open()
        {
            // A fresh cache on every Open, and ClearRXBuffer then resets the index and size, so
            // nothing from an earlier session is returned.
            buffer_read = new byte[ReadCacheCapacity];
            if (backend == Backend.DOTNET)
            {
                port_dotnet.Open();
                if (port_dotnet.IsOpen)
                {
                    ClearRXBuffer();
                    return ResultUser.Success;
                }
                else
                {
                    return ResultUser.Error("Failed to open COM port. Another application might be using this device. Disconecting and reconnecting the device may resolve the issue.");
                }
            }
            else
            {
                ResultUser result = port_win32.open();              // Triggers serial port FTDI driver notification that the port is opened, which then notifies the device to start TX, which is undesireable, so the follownig call removes unwanted junk data (probably good coding practices on top of the code we're communicating with)
                if (result.isError == false)
                {
                    ClearRXBuffer();
                }
                return result;
            }
        }

        public void Close()
        {
            if (backend == Backend.DOTNET)
            {
                port_dotnet.Close();
            }
            else
            {
                port_win32.Close();
            }
        }

        public bool isOpen
        {
            get
            {
                if (backend == Backend.DOTNET)
                {
                    return port_dotnet.IsOpen;
                }
                else
                {
                    return port_win32.IsOpen;
                }
            }
        }

        /// <summary>
        /// Deadline in ms for one cache fill on the .NET backend; -1 records that 0 was requested.
        /// </summary>
        private int dotnet_read_timeout = READ_TIMEOUT_MS_DEFAULT;

        public uint ReadTimeout
        {
            get
            {
                if (backend != Backend.DOTNET)
                {
                    return port_win32.ReadTimeout;
                }
                else
                {
                    // 0ms is a valid timeout parameter but -1 is infinite timeout!
                    if (dotnet_read_timeout != -1) {
                        // Reports -1 as 0, so a stored 0 reads back as 0; with -1 the deadline
                        // check in read_to_cache is true on the first pass, giving a single poll.
                        return (uint)dotnet_read_timeout;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            set
            {
                if (backend == Backend.DOTNET)
                {
                    dotnet_read_timeout = ((value == 0) ? (-1) : (int)value);
                }
                else
                {
                    port_win32.ReadTimeout = value;
                }
            }
        }

        public uint WriteTimeout
        {
            get
            {
                if (backend != Backend.DOTNET)
                {
                    return port_win32.WriteTimeout;
                }
                else
                {
                    // 0ms is a valid timeout parameter but -1 is infinite timeout!
                    if (port_dotnet.WriteTimeout != SerialPort.InfiniteTimeout)
                    {
                        return (uint)port_dotnet.WriteTimeout;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            set
            {
                if (backend == Backend.DOTNET)
                {
                    // On this backend a value of 0 means wait forever, yet the getter still
                    // reports it as 0.
                    port_dotnet.WriteTimeout = ((value == 0) ? SerialPort.InfiniteTimeout : (int)value);      // Timeouts <= 5ms or 0 create issues
                }
                else
                {
                    port_win32.WriteTimeout = value;
                }
            }
        }

        /// <summary>
        /// Guards the cache fields; Read, both overloads, and ClearRXBuffer hold it, and
        /// read_to_cache runs only inside them.
        /// </summary>
        private readonly Object access_lock = new Object();   // For access to RALVEREL.Core components

        /// <summary>
        /// Discards both the driver's pending input and any unread cached bytes by zeroing the
        /// index and size.
        /// </summary>
        private void ClearRXBuffer()
        {
            lock (access_lock)
            {
                if (backend == Backend.DOTNET)
                {
                    port_dotnet.DiscardInBuffer();
                }
                else
                {
                    port_win32.clear_rx_buffer();
                }

                buffer_read_index = 0;
                buffer_read_size = 0;
            }
        }

        /// <summary>
        /// Copies up to count bytes into data, refilling the cache when it runs dry, and returns
        /// how many were copied, which can be fewer than count. Example with capacity 100: 30
        /// cached bytes and count 50 copies 30, then a refill brings 100 and the next pass copies
        /// 20, returning 50. If the refill had brought only 10, both 10&lt;100 and 10&lt;20 hold,
        /// so those 10 are copied and the call returns 40 without polling again.
        /// </summary>
        public Int32 Read(byte[] data, Int32 count)
        {
            lock (access_lock)
            {
                Int32 j = 0;
                Boolean is_read_part_of_buffer = false;
                Int32 num_bytes_remaining_to_read = (count - j);

                do
                {
                    // Do the data copy first; if this can't satisfy the count, the program
                    // will re-cache new data from the COM port and then try again.

                    Int32 num_bytes_to_read = (Int32)Math.Min(num_bytes_remaining_to_read, (buffer_read_size - buffer_read_index));

                    // Copies nothing when the cache is empty, which is the normal first pass after
                    // a refill was used up.
                    Buffer.BlockCopy(buffer_read, (Int32)buffer_read_index, data, j, num_bytes_to_read);
                    j += num_bytes_to_read;
                    buffer_read_index += (UInt32)num_bytes_to_read;

                    if ((j == count) || is_read_part_of_buffer)
                    {
                        break;
                    }

                    // Only reached when every cached byte has been copied, so overwriting the
                    // cache loses nothing.
                    read_to_cache();
                    // No bytes arrived within the timeout, so the short count is returned.
                    if (buffer_read_size == 0)
                    {
                        break;
                    }

                    // Do this towards the end because we want the initial request to start writing at index 0 of the byte[]
                    num_bytes_remaining_to_read = (count - j);

                    // Minor optimization to avoid a read_to_cache() call only to not
                    // get any bytes (as the buffer is shorter than the remaining)
                    is_read_part_of_buffer = (buffer_read_size < ReadCacheCapacity) && (buffer_read_size < num_bytes_remaining_to_read);
                } while (true);

                return j;
            }
        }

        /// <summary>
        /// Returns 1 with the next byte, or 0 with data set to 0 when a refill brings nothing.
        /// </summary>
        public Int32 Read(out byte data)
        {
            lock (access_lock)
            {

                if (buffer_read_index >= buffer_read_size)
                {                  
                    read_to_cache();
                }

                if (buffer_read_size > 0)
                {
                    data = buffer_read[buffer_read_index++];
                    return 1;
                }
                else
                {
                    data = 0;
                    return 0;
                }
            }
        }

        Stopwatch watch_cache_dotnet = new Stopwatch();

        /// <summary>
        /// Replaces the cache from index 0, discarding any unread bytes; the Win32 backend fills it
        /// with one native read of up to ReadCacheCapacity bytes.
        /// </summary>
        private void read_to_cache()
        {
            buffer_read_size = 0;
            watch_cache_dotnet.Restart();

            int cache_index = 0;
            buffer_read_index = 0;

            if(backend == Backend.DOTNET)
            {
                do
                {
                    // Asks only for bytes already waiting, capped by the space left in the cache,
                    // so the SerialPort read has data to return.
                    int bytes_to_read = Math.Min((int)ReadCacheCapacity - cache_index, port_dotnet.BytesToRead);
                    if (bytes_to_read > 0)
                    {
                        try
                        {
                            // A timeout is ignored and polling continues; any other exception ends
                            // the fill and keeps the bytes read so far.
                            cache_index += port_dotnet.Read(buffer_read, cache_index, bytes_to_read);
                        }
                        catch (TimeoutException ee)
                        {
                        }
                        catch (Exception ee)
                        {
                            break;
                        }
                    }

                    // Polling stops when the cache is full or dotnet_read_timeout has elapsed;
                    // with the 10 ms default that is about two or three polls 5 ms apart.
                    if ((cache_index >= ReadCacheCapacity) || (watch_cache_dotnet.ElapsedMilliseconds >= dotnet_read_timeout) )
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(5);        // Otherwise we limit .NET serial port speed to 375kB/s
                    }
                }
                while (true);

                buffer_read_size = cache_index;
                return;
            }

            // NATIVE WIN32 VERSION BELOW
            buffer_read_size = port_win32.read(buffer_read, 0, (int)ReadCacheCapacity);
        }


        // use byte[1]{data} to use faster ReadFile() copy methods internally with fewer function calls! But still only allows 1kHz packet writes per byte
        private byte[] buff_write = new byte[1];

        /// <summary>
        /// Returns false after logging a timeout or other exception on the .NET backend; on Win32
        /// it returns true only if all len bytes were written.
        /// </summary>
        public Boolean Write(byte[] data, Int32 len)
        {
            if(backend == Backend.DOTNET)
            {
                try
                {
                    port_dotnet.Write(data, 0, len);
                }
                catch(TimeoutException ee)
                {                    
                    Log.error(string.Format("[PortSerial][.NET] Write timeout, length={0}", len));
                    return false;
                }
                catch (Exception ee)
                {
                    Log.error("[PortSerial][.NET] Write exception=" + ee.Message);
                    return false;
                }
                return true;
            }
            else
            {
                return port_win32.write(data, 0, len);
            }
        }       

        /// <summary>
        /// Sends the byte through the array overload using the shared one-byte buff_write array.
        /// </summary>
        public bool Write(byte data)
        {
            buff_write[0] = data;
            return Write(buff_write, buff_write.Length);
        }
    }
}
