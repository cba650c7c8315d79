/*
 * Declares a protocol bound to a port and a packet engine. Read takes a reply packet and a reading
 * packet, and ResultRead reports whether it got a reply, a reading or nothing.
 */
using RALVEREL.DataStructs;
using System.Collections.Generic;

namespace RALVEREL.Protocol
{
    public interface IProtocol
    {
        void bind_port(Port.IPort port);
        void bind_packet_engine(Sensor.PacketEngine packet_engine);

        ResultRead        Read(Packet packet_reply, Packet packet_reading);
        bool        write(Packet packet);
        //format: listItem.SubItem[0].Text = "Status";      listItem.SubItem[1].Text = status status;
        List<string>    GetStatus();
    }
    public enum ResultRead
    {
        REPLY,
        READING,
        NONE
    }
}
