/*
 * Talks to the platform firmware over the serial pipeline: it reads the firmware version and sets
 * the serial baudrate before and after programming. Every command goes through the base class
 * write, and its reply is read from packet_reply. init_pre_program and init_post_program probe the
 * entries of PortSerial.SUPPORTED_BAUDRATE with a handshake packet until the device answers, then
 * try to move the device and the port together to another rate. Cleanup moves both back to the
 * first entry. Error logging of the packet engine is suspended while probing, so that handshakes
 * at wrong rates are not logged as errors.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using RALVEREL.Port;
using RALVEREL.DataStructs;
using RALVEREL.Misc;


namespace RALVEREL.Sensor
{
    public class PlatformSerialBackend : SensorBackend
    {
        #region CONSTANTS

        // Commands related ITP
        const int ITP_CMD_CUSTOM_2SWITCH_SENSOR_READINGS = 0x14; // standard big data sensor reading format 
        const int ITP_CMD_CUSTOM_2SWITCH_MODE = 0x15; // set mode command for ITP control of 2 switches


        // Commands
        const int CMD_GET_FW_VERSION = 0x52;
        const int CMD_BOUDRATE_SET = 0x3D;
        const int CMD_BOUDRATE_HANDSHAKE = 0x3E;
        const int CMD_SET_LOW_POWER_FREQ = 0x3F;
        const int CMD_TEST_UART = 0x6C;
        const int CMD_START_PERIODIC_READOUT = 0xCB;
        const int CMD_STOP_PERIODIC_READOUT = 0xCC;
        const int CMD_GET_SENSOR_TYPE = 0xD2;

        //The new commands...
        // SET COMMANDS
        const int CMD_SET_MCM_MODE = 0xDC;
        const int CMD_SET_LOW_POWER_MODE = 0xDD;
        const int CMD_SET_ULTRA_LOW_POWER_MODE = 0xDE;
        const int CMD_SET_FAST_MODE = 0xDF;
        // WU SET COMMANDS
        const int CMD_WU_DISABLE = 0xE6;
        const int CMD_WU_ENABLE = 0xE7;
        // Sampling frequency COMMANDS
        const int CMD_SET_X1 = 0xE8;
        const int CMD_SET_X2 = 0xE9;
        const int CMD_SET_X4 = 0xEA;
        // GET READINGS COMMANDS
        const int CMD_SENSOR_READINGS = 0xCA;
        #endregion


        public PlatformSerialBackend() : base(null)
        {

        }

        /// <summary>
        /// Sends an empty version request and, on OK, decodes the reply payload. Example: bytes 01
        /// 02 34 12 then 'r' 'c' 00 give major 1, minor 2, build 0x1234 = 4660 and suffix "rc". On
        /// failure the returned version is a default-constructed one.
        /// </summary>
        public Tuple<SensorResultType, VersionSoftware> be_get_firmware()
        {
            SensorResultType res = write(new Packet(0) { Header = CMD_GET_FW_VERSION });
            VersionSoftware version = new VersionSoftware();
            if (res == SensorResultType.OK)
            {
                version.major = packet_reply.PayloadAsByteArray[0];
                version.minor = packet_reply.PayloadAsByteArray[1];
                version.build = (ushort)(((packet_reply.PayloadAsByteArray[2] | (packet_reply.PayloadAsByteArray[3] << 8)) & 0xFFFF));

                // The suffix runs from byte 4 to the first zero byte, or to the end of the payload
                // buffer when there is none.
                int count = packet_reply.PayloadAsByteArray.Skip(4)
                                                      .TakeWhile(b => b != 0)
                                                      .Count();
                version.sufix = Encoding.ASCII.GetString(packet_reply.PayloadAsByteArray, 4, count);
            }

            return Tuple.Create(res, version);
        }

        /// <summary>
        /// The baudrate is sent as a four-byte int in the host's byte order.
        /// </summary>
        SensorResultType be_set_baudrate(int baudrate)
        {
            return write(new Packet(sizeof(int))
                            {
                                Header = CMD_BOUDRATE_SET,
                                PayloadAsByteArray = BitConverter.GetBytes(baudrate)
                            });
        }

        SensorResultType be_baudrate_handshake()
        {
            return write(new Packet() { Header = CMD_BOUDRATE_HANDSHAKE }); // any packet is OK
        }


        /// <summary>
        /// Returns true once the device answers at some supported rate, after also trying to move
        /// it to SUPPORTED_BAUDRATE[0]. Returns false, with the port left at that first rate, when
        /// no rate answers or the move is not confirmed. Other port types return true without
        /// probing.
        /// </summary>
        public override bool init_pre_program(IOPipeline io)
        {
            io.PacketEngine.SuspendErrorLogging = true;
            try
            {
                if (io.Port is PortSerial)
                {
                    PortSerial ps = (PortSerial)io.Port;
                    // Entries are tried in list order, and the first rate that answers the
                    // handshake is used.
                    foreach (int baud in PortSerial.SUPPORTED_BAUDRATE)
                    {
                        // try to match the current baudrate
                        Log.info(String.Format("[PlatformBackend] Trying baudrate={0}", baud));
                        ps.BaudRate = baud;

                        // check connectivity
                        if (be_baudrate_handshake().isOK())                        
                        {
                            Log.info(String.Format("[PlatformBackend] Matched baudrate -> {0}", baud));


                            // Index 0 is the default rate; Cleanup and the failure path below also
                            // return to it.
                            int default_baud = PortSerial.SUPPORTED_BAUDRATE[0];

                            if (baud == default_baud)
                            {
                                // accept burning this baudrate
                                return true;
                            }

                            // try set the highest baudrate
                            // The firmware may or may not be able to support a higher baudrate - so show that action
                            if(be_set_baudrate(default_baud).isOK())
                            {
                                Log.verb(String.Format("[PlatformBackend] Set baudrate -> {0}", default_baud));
                                ps.BaudRate = default_baud;
                                Thread.Sleep(10);
                                // the BaudRateSet function doesn't end with a response pkt - its members change inside the firmware. 
                                // Therefore the baudrate set function would return OK regardless - so we check whether the 
                                // baudrate handshake works in the current port rate...
                                if (be_baudrate_handshake().isError())
                                {
                                    // Leaves the loop for the failure path, which sets the port to
                                    // the default rate and returns false, since the device's rate
                                    // is then not confirmed.
                                    break;

                                }
                            }
                            // else, stay with the found baudrate

                            return true;
                        }

                    } // foreach 
                    ps.BaudRate = PortSerial.SUPPORTED_BAUDRATE[0];
                    Log.info(String.Format("[PlatformBackend] Match baudrate -> FAIL"));
                    return false; // cannot sync until post-programming 

                }
                else
                {
                    return true;
                }
            }
            finally
            {
                // Restored on every exit path, including the early returns inside the loop.
                io.PacketEngine.SuspendErrorLogging = false;
            }
        }

        /// <summary>
        /// Finds the rate the device answers at, then walks the later entries of
        /// SUPPORTED_BAUDRATE, moving device and port to each in turn while the handshake keeps
        /// working. Example: with list [A, B, C] and the device at A, B is set and confirmed, C is
        /// set but its handshake fails, so the port returns to B and B is kept.
        /// </summary>
        public override ResultUser init_post_program(IOPipeline io)
        {
            io.PacketEngine.SuspendErrorLogging = true;
            try
            {
                if (io.Port is PortSerial)
                {
                    PortSerial ps = (PortSerial)io.Port;

                    // Check the baudrate from highest
                    bool first_match = true;
                    foreach (int baud in PortSerial.SUPPORTED_BAUDRATE) 
                    {
                        Log.info(string.Format("[PlatformBackend] Trying baudrate={0}", baud));

                        // Until a match, each entry is only probed; after it, each remaining entry
                        // is a switch target, and probing never resumes.
                        if (first_match)
                        {
                            ps.BaudRate = baud;
                            if (be_baudrate_handshake() == SensorResultType.OK)
                            {
                                Log.verb(String.Format("[PlatformBackend] Matched baudrate -> {0}", baud));
                                first_match = false;
                                continue;
                            }

                        }
                        else
                        {

                            int old_baud = ps.BaudRate; // remember current baud

                            // The device is told first, and the port follows after 10 ms.
                            if (be_set_baudrate(baud).isOK())
                            {
                                // set rate to given baudrate (fingers crossed)
                                Thread.Sleep(10);
                                ps.BaudRate = baud;
                                if (be_baudrate_handshake().isOK())
                                {
                                    continue; // only case when we advance to the next iteration
                                }
                            }

                            // recover from any failure here 
                            ps.BaudRate = old_baud;
                            // The walk stops at the first failed switch, so later entries are not
                            // tried.
                            Thread.Sleep(500);
                            break;
                        }
                    }
                    // Still true only when no entry answered the handshake.
                    if (first_match)
                    {
                        Log.error("[PlatformBackend] Failed to match device baudrate (after programming)");
                        return ResultUser.Error("Failed to match device baudrate (after programming)");
                    }

                    
                    Log.verb(String.Format("[PlatformBackend] Set baudrate -> {0}", ps.BaudRate));

                    return ResultUser.Success;
                }
                else
                    return ResultUser.Success;
            }
            finally
            {
                io.PacketEngine.SuspendErrorLogging = false;
            }

        }


        /// <summary>
        /// Asks the device to switch to the first supported rate and then moves the port to it. If
        /// the request fails, the port rate is left unchanged, and a failed confirming handshake is
        /// only logged.
        /// </summary>
        public override void Cleanup(IOPipeline IOPipeline)
        {
            int default_baud = PortSerial.SUPPORTED_BAUDRATE[0];
            if (be_set_baudrate(default_baud) == SensorResultType.OK)
            {
                PortSerial ps = (PortSerial)IOPipeline.Port;
                ps.BaudRate = default_baud;
                Thread.Sleep(10);
                if (be_baudrate_handshake() == SensorResultType.OK)
                {
                    Log.verb(String.Format("[PlatformBackend] Set baudrate -> {0}", PortSerial.SUPPORTED_BAUDRATE[0]));
                    return;
                }
            }
            Log.verb(String.Format("[PlatformBackend] Set baudrate -> FAIL"));

        }
    }
}
