/*
 * Finds the serial ports that belong to a device with a fixed VID/PID pair by walking the Windows
 * device enumeration registry tree, keeping only port names that SerialPort.GetPortNames also
 * reports as present. DiscoverAvailable rebuilds the shared device_names list on every call.
 * GetPort indexes into that list, so an index refers to the most recent discovery.
 * DeviceIsConnected reruns discovery, which replaces the list, and then looks for the port's ID in
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO.Ports;
using RALVEREL.DataStructs;
using RALVEREL.Misc;

namespace RALVEREL.Port
{
    public class PortManagerSerial : IPortManager
    {
        private const string VID = "VID_1366";
        private const string PID = "PID_0105";
        /// <summary>
        /// Filled by DiscoverAvailable and read by GetPort; each discovery replaces it with a new
        /// list.
        /// </summary>
        private List<string> device_names;
        public List<string> DiscoverAvailable()
        {
            string[] com_names = null;
            Microsoft.Win32.RegistryKey hklm = null;
            HashSet<string> com_names_matching_vid_pid = new HashSet<string>();

            // Matches device IDs that start with VID, then any one character, then PID, ignoring
            // case; for example "vid_1366&pid_0105" matches because '.' accepts the '&'.
            Regex reg_ex_vid_pid = new System.Text.RegularExpressions.Regex(@"^" + VID + @"." + PID, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            device_names = new List<string>();
            try
            {
                com_names = System.IO.Ports.SerialPort.GetPortNames();
                hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            }
            catch (Exception ee)
            {
                Log.error("[PortManagerSerial] Failed to access system registry keys");
                return device_names;
            }

            try
            {
                // Walks Enum\<bus>\<device id>\<instance>\Device Parameters and reads PortName
                // from each instance whose device id matches.
                foreach (string sk in hklm.GetSubKeyNames())
                {
                    Microsoft.Win32.RegistryKey k = hklm.OpenSubKey(sk);
                    foreach (string dev_id in k.GetSubKeyNames())
                    {
                        if (reg_ex_vid_pid.Match(dev_id).Success)
                        {
                            Microsoft.Win32.RegistryKey k2 = k.OpenSubKey(dev_id);
                            foreach (string id in k2.GetSubKeyNames())
                            {
                                Microsoft.Win32.RegistryKey k3 = k2.OpenSubKey(id);
                                var loc_info = (string)k3.GetValue("LocationInformation");
                                Microsoft.Win32.RegistryKey k4 = k3.OpenSubKey("Device Parameters");
                                var com_port = (string)k4.GetValue("PortName");
                                // Instances without a PortName value are skipped.
                                if (true == string.IsNullOrEmpty(com_port)) continue;
                                // A port is kept only if it is currently present; the HashSet
                                // collapses several instances that name the same port into one
                                // entry.
                                for (int n = 0; n < com_names.Length; n++)
                                {
                                    if (com_port == com_names[n])
                                    {
                                        com_names_matching_vid_pid.Add(com_port);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                // device_names was reset at the start and is only filled at the end, so any
                // failure here returns an empty list and drops the matches already found.
                Log.error("[PortManagerSerial] Failed to parse system registry keys");
                return device_names;
            }

            device_names.AddRange(com_names_matching_vid_pid);
            return device_names;
        }

        public bool DeviceIsConnected(IPort port)
        {
            // Calls DiscoverAvailable again, which replaces device_names and so changes what
            // GetPort indexes.
            return DiscoverAvailable().Contains(port.IDFromManager);
        }

        public IPort GetPort(int index)
        {
            // index is a position in the list from the last DiscoverAvailable call.
            return new PortSerial(device_names[index]);
        }
    }
}
