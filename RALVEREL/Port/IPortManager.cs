/*
 * Declares port discovery, lookup by index, and connection checks.
 */
using System.Collections.Generic;


namespace RALVEREL.Port
{
    public interface IPortManager
    {
        List<string> DiscoverAvailable();

        bool        DeviceIsConnected(IPort port);

        IPort       GetPort(int index);
    }
}
