using System;
using System.Runtime.InteropServices;
using RALVEREL.DataStructs;
using System.IO;
using System.IO.Ports;
using RALVEREL.Misc;

namespace RALVEREL.Port
{
    //According http://support.microsoft.com/kb/916020, WinCE 5 and earlier does not support the ReadTotalTimeoutMultiplier!
    //The WriteTotalTimeoutMultiplier is supported from both WinCE5.0 and up.
    [StructLayout(LayoutKind.Sequential)]
    public struct COMMTIMEOUTS
    {
        /// <summary>
        /// Passed by ref to port_set_timeouts, so field order and 32-bit widths must stay as in the
        /// Win32 COMMTIMEOUTS layout.
        /// </summary>
        public UInt32 ReadIntervalTimeout;                  // in milliseconds
        public UInt32 ReadTotalTimeoutMultiplier;           // in milliseconds
        public UInt32 ReadTotalTimeoutConstant;             // in milliseconds
        public UInt32 WriteTotalTimeoutMultiplier;          // in milliseconds
        public UInt32 WriteTotalTimeoutConstant;            // in milliseconds
    }

    /// <summary>
    /// Values come from member order, 0 to 4, matching the Win32 NOPARITY to SPACEPARITY constants.
    /// They are stored as a byte in PortConfigWin32.parity, so reordering the members changes what
    /// is sent.
    /// </summary>
    public enum ParityWin32 : int
    {
        NOPARITY = 0,           //No Parity (default)
        ODDPARITY,              //Odd Parity
        EVENPARITY,         //Even Parity
        MARKPARITY,           //Mark Parity
        SPACEPARITY,        //Space Parity
    }

    /// <summary>
    /// Implicit values 0, 1 and 2. The StopBits getter and setter depend on this order.
    /// </summary>
    public enum StopBitsWin32 : int
    {
        ONESTOPBIT = 0,     //1 Stop bit
        ONE5STOPBITS,       //1.5 Stop bits
        TWOSTOPBITS,        //2 Stop bits
    }

    /// <summary>
    /// Passed by ref to the native helper, so field order and widths must match its struct. All
    /// fields are zero until the properties are set, and PortSerial sets all four before open().
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PortConfigWin32
    {
        public uint baudrate;            // Baudrate at which running       
        public byte bytesize;            // Number of bits/byte,4-8  
        public byte stopbits;            // 0,1,2 = 1, 1.5, 2 
        public byte parity;              // 0-4=None,Odd,Even,Mark,Space 
    }

    public struct COMMPROP_t
    {
        public UInt16 wPacketLength; // Packet Length in bytes
        public UInt16 wPacketVersion; // Packet Version
        public UInt32 dwServiceMask; // Service Mask
        public UInt32 dwReserved1; // Reserved for future use
        public UInt32 dwMaxTxQueue; // Max Tx Buffer size in bytes (No limit on system)
        public UInt32 dwMaxRxQueue; // Max Rx Buffer size in bytes (No limit on system)
        public UInt32 dwMaxBaud; // Max Baud rate in bitsper second (No limit on system)
        public UInt32 dwProvSubType; // Defines the communication provider used
        public UInt32 dwProvCapabilities; // Defines the communication capabilities provided
        public UInt32 dwSettableParams; // Defines the parameters that can be configured by the service provider
        public UInt32 dwSettableBaud; // Defines the baud rate that can be configured by the service provider
        public UInt16 wSettableData; // Defines the number of bits that can be configured by the service provider
        public UInt16 wSettableStopParity; // Defines the length and parity settings that can be configured by the service provider
        public UInt32 dwCurrentTxQueue; // The current number of bytes in the serial port's output buffer
        public UInt32 dwCurrentRxQueue; // The current number of bytes in the serial port's input buffer
        public UInt32 dwProvSpec1; // Service provider specific data
        public UInt32 dwProvSpec2; // Service provider specific data
        public UInt16 wcProvChar; // Service provider specific data field
    };

    /// <summary>
    /// Keeps configuration in managed structs and applies it at open(): port settings first, then
    /// timeouts. While open, only BaudRate and the timeout setters push changes. DataBits, StopBits
    /// and Parity are sent with the next open() or BaudRate change.
    /// </summary>
    public class PortSerialWin32
    {
        const UInt32 READ_TIMEOUT_INTERVAL_DEFAULT = 0;
        const UInt32 READ_TIMEOUT_DEFAULT = 100;             // Should be 1ms, but then the port fails to open. A timeout of 20ms is OK for operaton, but drops the packet reception rate to ~80%. Therefore user interface functions should not call this function with a timeout of 1ms (which can result in an infinite loop when attempting to read a corrupt port)
        const UInt32 READ_TIMEOUT_MULTIPLIER_DEFAULT = 0;
        const UInt32 WRITE_TIMEOUT_DEFAULT = 100;
        const UInt32 WRITE_TIMEOUT_MULTIPLIER_DEFAULT = 1;
        /// <summary>
        /// Changes only in open() and Close().
        /// </summary>
        Boolean is_open;                                // For this class only..
       
        private PortConfigWin32 config_port;
        protected COMMTIMEOUTS config_timeouts;

        [System.Runtime.InteropServices.DllImport(@"kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string dll_path);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr port_open([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 15)] char[] port_name);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void port_close(IntPtr port);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int port_read(IntPtr port, [In] [Out] byte[] data, UInt32 offset, UInt32 len);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int port_write(IntPtr port, [In][Out] byte[] data, UInt32 offset, UInt32 len);

        /// <summary>
        /// A nonzero result is treated as failure and logged as a system error code.
        /// </summary>
        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt64 port_set_timeouts(IntPtr port, ref COMMTIMEOUTS timeouts_ptr);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt64 port_set_config(IntPtr port, ref PortConfigWin32 conf_ptr);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int get_COMMPROP(IntPtr port, ref COMMPROP_t props);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 port_get_config(IntPtr port, ref PortConfigWin32 conf_ptr);

        [DllImport("SerialPortWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int port_clear_rx_buffer(IntPtr port);

        /// <summary>
        /// Starts at -1. open() counts only a handle above 0 as success.
        /// </summary>
        private IntPtr handle = new IntPtr(-1);       

        public PortSerialWin32()
        {
            config_timeouts.ReadIntervalTimeout = READ_TIMEOUT_INTERVAL_DEFAULT;
            config_timeouts.ReadTotalTimeoutMultiplier = READ_TIMEOUT_MULTIPLIER_DEFAULT;
            config_timeouts.ReadTotalTimeoutConstant = READ_TIMEOUT_DEFAULT;
            config_timeouts.WriteTotalTimeoutConstant = WRITE_TIMEOUT_DEFAULT;
            config_timeouts.WriteTotalTimeoutMultiplier = WRITE_TIMEOUT_MULTIPLIER_DEFAULT;
        }

        public String PortName
        {
            get; set;
        }

        private object lock_port = new object();

        public UInt32 ReadTimeout
        {
            get { return config_timeouts.ReadTotalTimeoutConstant; }
            set
            {
                // Both branches leave the interval and multiplier at 0, so the timeout is exactly
                // ReadTotalTimeoutConstant regardless of the requested length. With 10, a read
                // returns once len bytes arrive or 10 ms have passed.
                if (value == 0)
                {
                    // All 0 prescribes that ReadFile should return immediately and this is not a valid combinations.
                    config_timeouts.ReadIntervalTimeout = 0;
                    config_timeouts.ReadTotalTimeoutConstant = 0;
                    config_timeouts.ReadTotalTimeoutMultiplier = 0;
                }
                else
                {
                    config_timeouts.ReadIntervalTimeout = 0;                                // Interbyte timeout
                    config_timeouts.ReadTotalTimeoutConstant = value;                       // If value=0, the OS reads 1 byte then drops other bytes in the COM buffer!
                    config_timeouts.ReadTotalTimeoutMultiplier = 0;                    // No Timeout
                }

                // Has no effect while closed. open() applies config_timeouts, so values set
                // earlier are kept.
                UInt64 x = set_timeouts();
                if (x != 0) Log.error("[PortSerialWin32][ReadTimeout Set] Error=" + x);
            }
        }

        public UInt32 WriteTimeout
        {
            get { return config_timeouts.WriteTotalTimeoutConstant; }
            set
            {
                // All 0 prescribes that WriteFile shall return immediately and this is not a valid combinations.
                if (value == 0)
                {
                    config_timeouts.WriteTotalTimeoutConstant = 0;
                    config_timeouts.WriteTotalTimeoutMultiplier = 0;
                }
                else
                {
                    config_timeouts.WriteTotalTimeoutConstant = (value);
                    // The total write timeout is the constant plus 1 ms per byte, so 100 with a
                    // 500-byte write allows 600 ms.
                    config_timeouts.WriteTotalTimeoutMultiplier = 1;                  
                }

                UInt64 x = set_timeouts();
                if (x != 0) Log.error("[PortSerialWin32][WriteTimeout Set] Error=" + x);
            }
        }

        public Int32 BaudRate
        {
            get { return (Int32)config_port.baudrate; }
            set
            {
                // Shares lock_port with read and write, so the reconfiguration does not interleave
                // with a transfer on the same handle.
                lock (lock_port)
                {
                    config_port.baudrate = (uint)value;
                    if (is_open)
                    {
                        // Sends the whole config_port, so data bits, stop bits or parity changed
                        // since open() are applied here as well.
                        UInt64 x = port_set_config(handle, ref config_port);
                        if (x != 0) Log.error("[PortSerialWin32][Baudrate Set] Error=" + x);
                    }
                }
            }
        }

        public Int32 DataBits
        {
            get { return config_port.bytesize; }
            // Only the low 8 bits are kept, so 264 is stored as 8. There is no range check.
            set { config_port.bytesize = (byte)(value & 0xFF); }
        }

        public StopBits StopBits
        {
            get
            {
                // A zeroed config or an unknown value reads back as One, since ONESTOPBIT is 0.
                switch ((StopBitsWin32)config_port.stopbits)
                {
                    case StopBitsWin32.ONESTOPBIT:
                        return StopBits.One;
                    case StopBitsWin32.ONE5STOPBITS:
                        return StopBits.OnePointFive;
                    case StopBitsWin32.TWOSTOPBITS:
                        return StopBits.Two;                
                    default:
                        return StopBits.One;
                }
            }
            set
            {
                switch (value)
                {
                    case StopBits.None:
                        throw new ArgumentException("StopBits.None not supported in SerialPortWin32", "StopBits");
                    case StopBits.One:
                        config_port.stopbits = (byte)StopBitsWin32.ONESTOPBIT;
                        break;
                    case StopBits.OnePointFive:
                        config_port.stopbits = (byte)StopBitsWin32.ONE5STOPBITS;
                        break;
                    case StopBits.Two:
                        config_port.stopbits = (byte)StopBitsWin32.TWOSTOPBITS;
                        break;
                    // Values outside the enum leave the stored setting unchanged.
                    default:
                        break;
                }
            }
        }

        public Parity Parity
        {
            get
            {
                // A zeroed config reads back as Parity.None.
                switch ((ParityWin32)config_port.parity)
                {
                    case ParityWin32.NOPARITY:                 
                        return Parity.None;
                    case ParityWin32.EVENPARITY:
                        return Parity.Even;
                    case ParityWin32.ODDPARITY:
                        return Parity.Odd;
                    case ParityWin32.SPACEPARITY:
                        return Parity.Space;
                    case ParityWin32.MARKPARITY:
                        return Parity.Mark;

                    default:
                        return Parity.None;
                }
            }
            set
            {
                switch (value)
                {
                    case Parity.None:
                        config_port.parity = (byte)ParityWin32.NOPARITY  ;
                        break;
                    case Parity.Even:
                        config_port.parity = (byte)ParityWin32.EVENPARITY;
                        break;
                    case Parity.Odd:
                        config_port.parity = (byte)ParityWin32.ODDPARITY;
                        break;
                    case Parity.Space:
                        config_port.parity = (byte)ParityWin32.SPACEPARITY;
                        break;
                    case Parity.Mark:
                        config_port.parity = (byte)ParityWin32.MARKPARITY;
                        break;
                    // Values outside the enum leave the stored setting unchanged.
                    default:
                        break;
                }
            }
        }
        
        private UInt64 set_timeouts()
        {
            if (is_open)
            {
                return port_set_timeouts(handle, ref config_timeouts);
            }

            // Also returned while closed, so 0 does not mean the timeouts reached the device.
            return 0;
        }

        public ResultUser open()
        {
            // The \\.\ prefix is the Win32 device-namespace form, which names such as COM10 need.
            // The '\0' is added because a char[] carries no terminator of its own.
            string port_name_internal = @"\\.\" + PortName + '\0';
            handle = port_open(port_name_internal.ToCharArray());       

            // Both -1 and 0 count as failure.
            is_open = handle.ToInt32() > 0;

            if (is_open)
            {

                UInt64 ret = 0;

                // Config is applied before timeouts. If either call fails, is_open stays true and
                // the handle stays open.
                ret = port_set_config(handle, ref config_port);
                if (ret > 0)
                {
                    Log.error("[PortSerialWin32] Failed to configure device. System Error Code " + ret);
                    return ResultUser.Error("Failed to configure COM device. System Error Code " + ret);
                }

                ret = port_set_timeouts(handle, ref config_timeouts);
                if (ret > 0)
                {
                    Log.error("[PortSerialWin32] Failed to configure device timeouts. System Error Code " + ret);
                    return ResultUser.Error("Failed to configure COM device. System Error Code " + ret);
                }

                return ResultUser.Success;
            }
            else
            {
                return ResultUser.Error("Failed to open COM port. Another application might be using this device. Disconecting and reconnecting the device may resolve the issue.");
            }
        }

        public void Close()
        {         
            // Cleared first so the setters stop pushing to the handle. The handle value itself is
            // kept.
            is_open = false;
            port_close(handle);        
        }

        public void clear_rx_buffer()
        {
            // No lock and no open check. PortSerial calls it only while open or right after a
            // successful open.
            port_clear_rx_buffer(handle);
        }

        public Boolean IsOpen {
            get {
                return is_open;
            }
        }

        public Int32 read(byte[] data, Int32 offset, Int32 len)
        {
            lock (lock_port)
            {
                // PortSerial uses this count directly as the cache size.
                return port_read(handle, data, (UInt32)offset, (UInt32)len);
            }
		}

		public Boolean write(byte[] data, Int32 offset, Int32 len)
        {          
            lock (lock_port)
            {
                // A partial write counts as failure.
                return (len == port_write(handle, data, (uint)offset, (uint)len));
            }
        }

        /// <summary>
        /// Loads the helper from a win32 or win64 folder beside the assembly, picked by pointer
        /// size so it matches the process bitness. Once it is loaded by full path, the DllImport
        /// calls naming SerialPortWin32.dll resolve to this already loaded module.
        /// </summary>
        public static bool load()
        {
            string dll_name;

            // CodeBase gives the assembly's own folder, independent of the current directory.
            string executingPath = Path.GetDirectoryName(new Uri(typeof(PortSerial).Assembly.CodeBase).LocalPath);

            if (8 == IntPtr.Size)
            {
                // 64-bit process
                dll_name = "win64";
            }
            else
            {
                dll_name = "win32";
            }

            string dllpath = executingPath + "\\" + dll_name +"\\SerialPortWin32.dll";
            IntPtr handle;
            try
            {
                handle = LoadLibrary(dllpath);

            }
            catch (Exception ee)
            {
                Log.error("[PortSerialWin32] Load SerialPortWin32("+dll_name +") DLL -> FAIL");
                Log.error("[PortSerialWin32] Failed to call LoadLibrary");
                return false;
            }

            if (System.IntPtr.Zero == handle)
            {
                // The error code is meaningful here because LoadLibrary is imported with
                // SetLastError = true.
                Log.error("[PortSerialWin32] Load SerialPortWin32(" + dll_name + ") DLL -> FAIL with error=" + Marshal.GetLastWin32Error());
                return false;
            }

            Log.verb("[PortSerialWin32] Load SerialPortWin32(" + dll_name + ") DLL -> SUCCESS");
            return true;
        }
    }        
}
