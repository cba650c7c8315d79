/*
 * Frames packets on a byte port as a header byte, a two-byte little-endian payload size, the
 * payload, and a trailing checksum byte. That last byte is the complement of the byte sum of
 * everything before it. Read accepts two kinds of incoming packet, told apart by the bound
 * PacketEngine: readings, whose payload size comes from the engine and has no size bytes on the
 * wire, and replies, whose header must be the one the engine currently expects. Each failed step
 * of Read increments its own error counter and returns NONE. bind_port and bind_packet_engine must
 * both be called before Read or write.
 */
using System;
using System.Collections.Generic;
using RALVEREL.Sensor;
using RALVEREL.Port;
using RALVEREL.DataStructs;

namespace RALVEREL.Protocol
{

    public class ProtocolSerial : IProtocol
    {
        IPort _port;
        PacketEngine _packet_engine;

        public void bind_port(IPort port) { this._port = port; }
        public void bind_packet_engine(PacketEngine packet_engine) { this._packet_engine = packet_engine; }




        #region ERROR COUNTERS
        public ulong ErrorReadHeader { get; private set; }
        public ulong ErrorBadHeader { get; private set; }
        public ulong ErrorReadPayloadSize { get; private set; }
        public ulong ErrorBadPayloadSize { get; private set; }
        public ulong ErrorReadPayload { get; private set; }
        public ulong ErrorChecksum { get; private set; }
        #endregion

        #region serial IProtocol implementation

        /// <summary>
        /// Fills packet_reading or packet_reply in place and returns READING or REPLY to say which
        /// one holds valid data. NONE means neither should be used, since a failed read may already
        /// have partly overwritten the chosen packet.
        /// </summary>
        public ResultRead Read(Packet packet_reply, Packet packet_reading)
        {
            byte b;
            if (_port.Read(out b) != 1)
            {
                ErrorReadHeader += 1;
                return ResultRead.NONE;
            }
            // The checksum is a byte sum that wraps at 256, seeded with the header byte.
            byte checksum = b;

            Packet packet;

            ResultRead isReading;
            int pr_check; // used as variable in 2 cases - so define once here 
            // A header that is neither a reading header nor the expected reply header is dropped
            // after consuming one byte; a null reply_expect_header never compares equal, so every
            // reply is refused while none is expected.
            if (!_packet_engine.packet_is_reading(b))
            {
                int? e_header = _packet_engine.reply_expect_header;
                if (!(e_header == b))
                {
                    ErrorBadHeader += 1;
                    return ResultRead.NONE;
                }
            }
            if (_packet_engine.packet_is_reading(b))
            {
                isReading = ResultRead.READING;
                packet = packet_reading;
                packet.PayloadSize = _packet_engine.packet_reading_payload_size(b);

            }
            else
            {
                isReading = ResultRead.REPLY;
                packet = packet_reply;

                // read payload size
                pr_check = _port.Read(buff_read, 2);
                if (2 != pr_check)
                {
                    ErrorReadPayloadSize += 1;
                    return ResultRead.NONE;
                }
                // Example: size bytes 0x10 0x01 give 0x0110 = 272.
                packet.PayloadSize = (int)((buff_read[1] << 8) | buff_read[0]);
                checksum += buff_read[0];
                checksum += buff_read[1];
            }

            packet.Header = b;


            // Rejects sizes beyond the packet's buffer before reading into it; the negative test
            // can only trip for sizes given by the packet engine, since two bytes cannot form a
            // negative value.
            if (packet.PayloadSize < 0 || ((ulong)(packet.PayloadSize)) > packet.PayloadCapacity)
            {
                ErrorBadPayloadSize += 1;
                return ResultRead.NONE;
            }

            pr_check = _port.Read(packet.PayloadAsByteArray, packet.PayloadSize);
            if (packet.PayloadSize != pr_check)
            {
                ErrorReadPayload += 1;
                return ResultRead.NONE; // failed to read the full payload
            }
            for (int i = 0; i < packet.PayloadSize; i++)
            {
                checksum += packet.PayloadAsByteArray[i];
            }


            // Example: header 0x52, size bytes 04 00, payload 01 02 03 04 sum to 0x60, so the
            // checksum byte must be 0x9F. A checksum byte that does not arrive counts as wrong.
            if (_port.Read(buff_read, 1) == 1 && buff_read[0] == (byte)(~checksum))
            {
                return isReading;
            }
            else
            {
                ErrorChecksum += 1;
            }

            return ResultRead.NONE;
        }

        /// <summary>
        /// Sends the header, the two size bytes, the payload and the complemented sum, stopping at
        /// the first failed port write; returns true only when every part was written. The size
        /// bytes are always sent, whatever the header.
        /// </summary>
        public bool write(Packet packet)
        {
            if (_port.Write(((byte)(packet.Header))))
            {
                byte checksum = (byte)packet.Header;
                // Only the low 16 bits of PayloadSize are sent, low byte first: a size of 300 goes
                // out as 0x2C 0x01.
                buff_write[0] = ((byte)((packet.PayloadSize & 0x0000FF)));
                buff_write[1] = ((byte)((packet.PayloadSize & 0x00FF00) >> 8));
                if (_port.Write(buff_write, 2) == true)
                {
                    checksum += buff_write[0];
                    checksum += buff_write[1];

                    // An empty payload skips the payload write, so the checksum then covers only
                    // the header and size bytes.
                    if (packet.PayloadSize > 0)
                    {
                        if (_port.Write(packet.PayloadAsByteArray, packet.PayloadSize))
                        {
                            for (int i = 0; i < packet.PayloadSize; i++)
                            {
                                checksum += packet.PayloadAsByteArray[i];
                            }
                        }
                        else
                            return false;
                    }

                    buff_write[0] = (byte)~checksum;
                    if (_port.Write(buff_write, 1))
                    {
                        return true;
                    }


                }

            }

            return false;
        }

        public List<string> GetStatus()
        {
            var l = new List<string>();
            l.Add(String.Format("ErrorBadHeader:       {0}", ErrorBadHeader));
            l.Add(String.Format("ErrorReadPayloadSize: {0}", ErrorReadPayloadSize));
            l.Add(String.Format("ErrorBadPayloadSize:  {0}", ErrorBadPayloadSize));
            l.Add(String.Format("ErrorReadPayload:     {0}", ErrorReadPayload));
            l.Add(String.Format("ErrorChecksum:        {0}", ErrorChecksum));
            return l;
        }
        #endregion


        /// <summary>
        /// Scratch buffers reused by every Read and write call on this instance; two bytes hold the
        /// size field, and single-byte reads and writes use element 0.
        /// </summary>
        byte[] buff_read = new byte[2], buff_write = new byte[2];
    }
}
