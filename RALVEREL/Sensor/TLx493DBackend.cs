/*
 * Turns TLx493D front-end commands into request packets, each identified by a command header, and
 * interprets their replies. Commands return write's result; the range commands and wake-up enable
 * also check a status code in the reply. Streamed packets carrying header 202 are treated as
 * readings. Each is decoded into one shared DataframeTLx493D using the coefficients last stored by
 * be_update_conficients, then passed to raise_data_ready.
 */
using RALVEREL.DataStructs;
using System;

namespace RALVEREL.Sensor
{
    public class TLx493DConfig : SensorConfig
    {
        public TLx493DConfig()
        {
        }
    }

    public class TLx493DBackend : SensorBackend
    {
        /// <summary>
        /// These are copies of the front end's coefficients, written by be_update_conficients and
        /// read for every decoded reading. They stay zero until the first update.
        /// </summary>
        public float LSB_to_mT_coef;
        public float LSB_to_C_corf;
        public float LSB_to_C_off;

        public enum ComResult
        {
            SUCCESS = 0,
            IN_PROGRESS = 1,
            ERR_PROTOCOL = 2,
            NACK = 3
        }

        /// <summary>
        /// These are status codes read from the first four bytes of some replies; zero is success,
        /// and each failure is negative.
        /// </summary>
        public enum ReplyResult
        {
            OK = 0,
            NOT_IMPLEMENETED = -1,
            INVALID_ARGUMENT = -2,
            INVALID_SENSOR_STATE = -3,
            COM_ERROR = -4,
            NOT_APPLIED = -5,
        }

        private const int ITP_CMD_CUSTOM_2SWITCH_SENSOR_READINGS = 20;
        private const int ITP_CMD_CUSTOM_2SWITCH_MODE = 21;
        private const int CMD_GET_FW_VERSION = 82;
        private const int CMD_BOUDRATE_SET = 61;
        private const int CMD_BOUDRATE_HANDSHAKE = 62;
        private const int CMD_SET_LOW_POWER_FREQ = 63;
        private const int CMD_TEST_UART = 108;
        private const int CMD_START_PERIODIC_READOUT = 203;
        private const int CMD_STOP_PERIODIC_READOUT = 204;
        private const int CMD_GET_SENSOR_TYPE = 210;
        private const int CMD_SET_MCM_MODE = 220;
        private const int CMD_SET_LOW_POWER_MODE = 221;
        private const int CMD_SET_ULTRA_LOW_POWER_MODE = 222;
        private const int CMD_SET_FAST_MODE = 223;
        private const int CMD_WU_DISABLE = 230;
        private const int CMD_WU_ENABLE = 231;
        private const int CMD_SET_X1 = 232;
        private const int CMD_SET_X2 = 233;
        private const int CMD_SET_X4 = 234;

        /// <summary>
        /// packet_is_reading uses this header to tell a streamed reading from a command reply.
        /// </summary>
        private const int CMD_SENSOR_READINGS = 202;

        public TLx493DBackend(SensorConfig config)
            : base(config)
        {
        }

        /// <summary>
        /// This one frame object is refilled for every reading rather than a new one being
        /// allocated.
        /// </summary>
        private DataframeTLx493D dataframe = new DataframeTLx493D();

        private Tuple<SensorResultType, TLx493D.SensorType> be_update_sensor_type()
        {
            Packet request = new Packet(0);
            request.Header = CMD_GET_SENSOR_TYPE;
            var result = write(request);
            if (result != SensorResultType.OK)
            {
                return Tuple.Create<SensorResultType, TLx493D.SensorType>(result, TLx493D.SensorType.UNKNOWN);
            }
            // The first reply byte is cast without validation; a failed write returns UNKNOWN
            // instead.
            TLx493D.SensorType type = (TLx493D.SensorType)this.packet_reply.PayloadAsByte;
            return Tuple.Create<SensorResultType, TLx493D.SensorType>(result, type);
        }

        private SensorResultType be_readout_start()
        {
            Packet request = new Packet();
            request.Header = CMD_START_PERIODIC_READOUT;
            return write(request);
        }

        private SensorResultType be_readout_stop()
        {
            Packet request = new Packet();
            request.Header = CMD_STOP_PERIODIC_READOUT;
            return write(request);
        }

        private SensorResultType be_mode_set(TLx493D.Mode mode)
        {
            Packet request = new Packet(0);

            // The default case is reached only by a value outside the four defined modes; it
            // returns BAD_COMMAND without sending anything.
            switch (mode)
            {
                case TLx493D.Mode.FAST:
                    request.Header = CMD_SET_FAST_MODE;
                    break;
                case TLx493D.Mode.LOW_POWER:
                    request.Header = CMD_SET_LOW_POWER_MODE;
                    break;
                case TLx493D.Mode.MCM:
                    request.Header = CMD_SET_MCM_MODE;
                    break;
                case TLx493D.Mode.ULTRA_LOW_POWER:
                    request.Header = CMD_SET_ULTRA_LOW_POWER_MODE;
                    break;
                default:
                    return SensorResultType.BAD_COMMAND;
            }
            return write(request);
        }

        private SensorResultType be_low_power_frequency_set(TLx493D.LowPowerFrequency freq)
        {
            Packet request = new Packet(1);
            request.Header = CMD_SET_LOW_POWER_FREQ;
            // The enum's position goes out as one byte, e.g. Freq24 → 2 and FreqA2B6_fast → 8.
            request.PayloadAsByte = (byte)freq;
            return write(request);
        }

        private SensorResultType be_set_WU_ENABLE(TLx493D.WUConfig config)
        {
            Packet request = new Packet(12);
            request.Header = CMD_WU_ENABLE;

            // config is a struct copy, so masking here does not change the caller's value. Each
            // threshold goes out as two little-endian bytes in the order xl, xh, yl, yh, zl, zh.
            // For example, xl = −1 (0xFFFF) becomes 0x0FFF and is sent as 0xFF then 0x0F.
            config.xl &= 0xFFF;
            request.PayloadAsByteArray[0] = (byte)((config.xl >> 0) & 0xFF);
            request.PayloadAsByteArray[1] = (byte)((config.xl >> 8) & 0xFF);
            config.xh &= 0xFFF;
            request.PayloadAsByteArray[2] = (byte)((config.xh >> 0) & 0xFF);
            request.PayloadAsByteArray[3] = (byte)((config.xh >> 8) & 0xFF);

            config.yl &= 0xFFF;
            request.PayloadAsByteArray[4] = (byte)((config.yl >> 0) & 0xFF);
            request.PayloadAsByteArray[5] = (byte)((config.yl >> 8) & 0xFF);
            config.yh &= 0xFFF;
            request.PayloadAsByteArray[6] = (byte)((config.yh >> 0) & 0xFF);
            request.PayloadAsByteArray[7] = (byte)((config.yh >> 8) & 0xFF);

            config.zl &= 0xFFF;
            request.PayloadAsByteArray[8] = (byte)((config.zl >> 0) & 0xFF);
            request.PayloadAsByteArray[9] = (byte)((config.zl >> 8) & 0xFF);
            config.zh &= 0xFFF;
            request.PayloadAsByteArray[10] = (byte)((config.zh >> 0) & 0xFF);
            request.PayloadAsByteArray[11] = (byte)((config.zh >> 8) & 0xFF);

            var result = write(request);
            if (result == SensorResultType.OK)
            {
                // The reply's first four bytes are read as a ReplyResult in host byte order, and
                // any nonzero code becomes BAD_REPLY. BitConverter throws if the payload is
                // shorter than four bytes.
                ReplyResult reply_result = (ReplyResult)BitConverter.ToInt32(packet_reply.PayloadAsByteArray, 0);
                if (reply_result != ReplyResult.OK)
                {
                    result = SensorResultType.BAD_REPLY;
                }
            }

            return result;
        }

        private SensorResultType be_set_WU_DISABLE()
        {
            Packet request = new Packet();
            request.Header = CMD_WU_DISABLE;
            return write(request);
        }

        private string string_from_TLx_result(int result)
        {
            // Codes outside the enum, including positive ones, map to "UNKNOWN".
            ReplyResult r = (ReplyResult)result;
            switch (r)
            {
                case ReplyResult.OK:
                    return "OK";
                case ReplyResult.NOT_IMPLEMENETED:
                    return "NOT_IMPLEMENETED";
                case ReplyResult.NOT_APPLIED:
                    return "NOT_APPLIED";
                case ReplyResult.INVALID_SENSOR_STATE:
                    return "INVALID_SENSOR_STATE";
                case ReplyResult.INVALID_ARGUMENT:
                    return "INVALID_ARGUMENT";
                case ReplyResult.COM_ERROR:
                    return "COM_ERROR";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Transport errors pass through unchanged. Only a delivered reply is checked for a nonzero
        /// status code, which is logged with its name and mapped to BAD_REPLY.
        /// </summary>
        private SensorResultType result_from_reply(string method, SensorResultType result)
        {
            if (result != SensorResultType.OK)
            {
                return result;
            }
            // The method argument only labels the log line. X1, X2 and X4 route their write result
            // through here, so a status refused on the device side becomes BAD_REPLY.
            int reply_result = BitConverter.ToInt32(packet_reply.PayloadAsByteArray, 0);
            if (reply_result != (int)ReplyResult.OK)
            {
                Misc.Log.error($"[{nameof(TLx493DBackend)}][{method}] " + $"Result={string_from_TLx_result(reply_result)}({reply_result})");
                return SensorResultType.BAD_REPLY;
            }
            return SensorResultType.OK;
        }

        private SensorResultType be_set_X1()
        {
            Packet request = new Packet();
            request.Header = CMD_SET_X1;
            return result_from_reply("Set X1", write(request));
        }

        private SensorResultType be_set_X2()
        {
            Packet request = new Packet();
            request.Header = CMD_SET_X2;
            return result_from_reply("Set X2", write(request));
        }

        private SensorResultType be_set_X4()
        {
            Packet request = new Packet();
            request.Header = CMD_SET_X4;
            return result_from_reply("Set X4", write(request));
        }

        /// <summary>
        /// The front end calls this with each recomputed coefficient set. Later readings pick up
        /// the new scaling from the next packet on.
        /// </summary>
        private void be_update_conficients(float LSB2mT, float LSB2C_coef, float LSB2C_off)
        {
            LSB_to_mT_coef = LSB2mT;
            LSB_to_C_corf = LSB2C_coef;
            LSB_to_C_off = LSB2C_off;
        }

        public override bool packet_is_reading(int header)
        {
            // Only header 202 counts as a reading; every other header is handled as a command
            // reply.
            return (CMD_SENSOR_READINGS == header);
        }

        public override int packet_reading_payload_size(int header)
        {
            // The size is always 6 bytes, whatever the header.
            return 6;
        }

        public override void packet_handle_reading(Packet packet)
        {
            // Bytes 0–3 hold the low 8 bits of Bx, By, Bz and Temp. The low nibble of byte 4 is
            // Bx's top 4 bits and its high nibble is By's; byte 5 does the same for Bz and Temp.
            // Each result is a 12-bit value from 0 to 4095.
            short BX = (short)(packet.PayloadAsByteArray[0] | ((packet.PayloadAsByteArray[4] & 0xF) << 8));
            short BY = (short)(packet.PayloadAsByteArray[1] | (((packet.PayloadAsByteArray[4] & 0xF0) >> 4) << 8));
            short BZ = (short)(packet.PayloadAsByteArray[2] | ((packet.PayloadAsByteArray[5] & 0xF) << 8));
            short Temp = (short)(packet.PayloadAsByteArray[3] | (((packet.PayloadAsByteArray[5] & 0xF0) >> 4) << 8));

            // A 12-bit value shifted right by 11 is 0 or 1, so when bit 11 is set the top four
            // bits are filled and the value becomes negative. For example, 0xFFF → −1, 0x800 →
            // −2048, and 0x7FF stays 2047.
            BX |= (short)((BX >> 11) * 0xF000);
            BY |= (short)((BY >> 11) * 0xF000);
            BZ |= (short)((BZ >> 11) * 0xF000);

            dataframe.x_LSB = BX;
            dataframe.y_LSB = BY;
            dataframe.z_LSB = BZ;
            // For example, with TLE at Full, −2048 LSB gives −266.24 mT.
            dataframe.x_mT = BX * LSB_to_mT_coef;
            dataframe.y_mT = BY * LSB_to_mT_coef;
            dataframe.z_mT = BZ * LSB_to_mT_coef;
            // Temp is not sign-extended, so it stays between 0 and 4095. With TLE coefficients,
            // 1310 reads 53 °C.
            dataframe.temp_C = (Temp + LSB_to_C_off) * LSB_to_C_corf + 25.0f;

            raise_data_ready(dataframe);
        }

        /// <summary>
        /// The backend holds nothing that needs releasing when the pipeline is cleaned up.
        /// </summary>
        public override void Cleanup(IOPipeline IOPipeline)
        {
        }
    }
}
