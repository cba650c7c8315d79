/*
 * Holds a header and a payload buffer that is allocated once and reused; PayloadSize says how many
 * bytes are valid.
 */
using System;


namespace RALVEREL.DataStructs
{
    public class Packet
    {
        public Packet()
        {
            PayloadSize = 0;
        }

        /// <summary>
        /// PayloadSize starts at the capacity, not zero, and a capacity of 0 leaves the payload
        /// array null.
        /// </summary>
        public Packet(uint payload_capacity)
        {
            if (payload_capacity > int.MaxValue)
                throw new Exception($"Packet: payload_capacity should be <= {int.MaxValue}");

            if(payload_capacity > 0)
                payload     = new byte[payload_capacity];

            PayloadSize         = (int)payload_capacity;
            PayloadCapacity     = payload_capacity;
        }

        public int  Header { get; set; }
        public int  PayloadSize { get; set; }
        public uint PayloadCapacity { get; private set; }
        public byte[] PayloadAsByteArray 
        {
            get {return payload;}
            // Copies the given bytes and grows the buffer only when it is too short, e.g. a
            // 10-byte buffer given 4 bytes stays 10 bytes with PayloadSize 4.
            set
            {
                if(payload == null || payload.Length < value.Length)
                     payload = new byte[value.Length];

                Array.Copy(value, payload, value.Length);
                PayloadSize = value.Length;
            }
           
        }
        public byte PayloadAsByte
        {
           
            get {return payload[0];}
            set
            {
                if(payload == null)
                     payload = new byte[1];
                
                payload[0] = value;
                PayloadSize= 1;
            }
        }
        private byte[] payload;
    }
}
