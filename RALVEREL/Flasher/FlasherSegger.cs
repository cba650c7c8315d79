/*
 * Decides whether a device's firmware must be reprogrammed and, if so, programs it by running
 * JLink.exe over SWD once for each serial number tied to the device's port. Both public methods
 * find the PlatformSerialBackend among the pipeline's sensor backends. They use its
 * be_get_firmware query to compare the running version with the expected one, and Flash repeats
 * that query after each run. Before that, Flash rebuilds map_port_sn from the Windows USB
 * enumeration in the registry, so that the port's ID can be turned into the serial numbers to try.
 * The map is per-instance state and is rebuilt on every Flash call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RALVEREL.Sensor;
using RALVEREL.DataStructs;
using RALVEREL.Protocol;
using RALVEREL.Port;
using RALVEREL.Misc;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;



namespace RALVEREL.Flasher
{
    public class FlasherSegger : IFlasher
    {

        // variables holding the progess of the flasher
        public event EventHandler<ProgressEvent> ProgressUpdate;

        /// <summary>
        /// Number of full rounds over all serial numbers of the port; each round runs JLink once
        /// per serial number, so two serial numbers give up to six runs.
        /// </summary>
        private const int PROG_ATTEMPTS = 3;
        /// <summary>
        /// Per-run wait for JLink to exit; a run that takes longer ends the whole Flash call with a
        /// timeout error, with no further serial numbers or rounds.
        /// </summary>
        private const int PROG_TIMEOUT_MS = 10000;

        // hashdict from port name to list of serial numbers
        Dictionary<string, List<string>> map_port_sn = new Dictionary<string, List<string>>();
        

        public FlasherSegger() { }


        /// <summary>
        /// Returns true when the version read from the device differs from the expected one, and
        /// also when the read fails, so a device whose version cannot be read is always treated as
        /// needing programming.
        /// </summary>
        public bool isFlashingRequired(IOPipeline IOPipeline, VersionSoftware version_fw_expect)
        {
            // get backend
            
            var b = from t in IOPipeline.SensorBackends
                    where t is PlatformSerialBackend
                    select t;

            PlatformSerialBackend PSB;
            // The query keeps only PlatformSerialBackend instances, so FirstOrDefault yields null
            // only when none is registered; that case throws instead of returning a result.
            if ((PSB = b.FirstOrDefault() as PlatformSerialBackend) == null)
            {
                Log.error("[FlasherSegger] PlatformSerialBackend missing");
                throw new SensorBackendMissingException(typeof(PlatformSerialBackend));
            }


            Log.info(String.Format("[FlasherSegger] Expect FW: {0}", version_fw_expect));

            ProtocolSerial ProtocolSerial = (ProtocolSerial)IOPipeline.Protocol;

            // Item1 is the result of the version request and Item2 the decoded version; Item2
            // holds real data only when Item1 is OK.
            var r = PSB.be_get_firmware();
            var res = r.Item1;
            var actual_fw = r.Item2;

            var is_required = true;
            if (res == SensorResultType.OK)
            {
                Log.info(String.Format("[FlasherSegger] Actual FW: {0}", actual_fw));

                is_required = !actual_fw.Equals(version_fw_expect);
            }
            else
            {
                Log.info(String.Format("[FlasherSegger] Actual FW: error={0}", res));
            }

            return is_required;
        }

        /// <summary>
        /// Returns Success as soon as the device reports the expected version after a JLink run;
        /// otherwise returns an error carrying the first relevant FAILED line from JLink output, if
        /// one was seen.
        /// </summary>
        public ResultUser Flash(IOPipeline IOPipeline, VersionSoftware version_fw_expect)
        {
            PortSerial p = (PortSerial)IOPipeline.Port;

            // get backend
            
            var b = from t in IOPipeline.SensorBackends
                    where t is PlatformSerialBackend
                    select t;

            PlatformSerialBackend PSB;
            if ( (PSB = b.FirstOrDefault() as PlatformSerialBackend) == null)
            {
                Log.error("[FlasherSegger] PlatformSerialBackend missing");
                throw new SensorBackendMissingException(typeof(PlatformSerialBackend));
            }
                
            // Clearing here matters when the registry lookup gives up early:
            // generate_map_port2serial then returns false before touching the map, and its return
            // value is ignored, so an empty map leads to the no-programmer error below instead of
            // stale entries.
            map_port_sn.Clear();
            generate_map_port2serial(); // generate serial numbers of the current device connected! 
            List<String> port_sns;
            // p.IDFromManager must equal one of the PortName values read from the registry; a port
            // that exists there but matched no serial number gets an empty list, which passes this
            // check and ends in the unknown-error result.
            if (!map_port_sn.TryGetValue(p.IDFromManager, out port_sns))
                return ResultUser.Error("Device programming failed: no programmer found for this port. Please disconnect and reconnect the device.");

            // Set at most once, from the first run whose output has a FAILED line other than the
            // USB connection failure; later runs never replace it.
            String segger_error = null; // keep track of segger specific error message!! 
            for (int i = 0; i < PROG_ATTEMPTS; i++)
            {
                // do multiple attempts at flashing as USB can fail
                
                foreach (String SN in port_sns)
                {
                    // programming attempts with each serial number

                    // only plain serial numbers are passed on to the command line
                    if (!Regex.IsMatch(SN, @"^[A-Za-z0-9_.\-]+$"))
                    {
                        // A serial number with any other character is skipped in every round; if
                        // none pass, JLink is never started and the unknown-error result is
                        // returned.
                        continue;
                    }

                    Process myProcess = new Process();
                    ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
                    myProcessStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // cmd.exe /C resolves JLink.exe from the working directory "firmware" or the
                    // PATH, and the commander script name is resolved relative to that same
                    // directory.
                    myProcessStartInfo.FileName = "cmd.exe";
                    // UseShellExecute must be false for RedirectStandardOutput to be allowed.
                    myProcessStartInfo.UseShellExecute = false;
                    myProcessStartInfo.RedirectStandardOutput = true;
                    myProcessStartInfo.CreateNoWindow = true;
                    myProcessStartInfo.WorkingDirectory = "firmware";
                    myProcessStartInfo.Arguments = "/C JLink.exe -if SWD";
                    // The serial number becomes the -usb argument; the pattern check above keeps
                    // it a single plain token on the cmd.exe command line.
                    myProcessStartInfo.Arguments += " -usb " + SN;
                    myProcessStartInfo.Arguments += " -speed 1000";
                    myProcessStartInfo.Arguments += " -CommanderScript flash2GoKit.jlink";


                    Log.info("[FlasherSegger] Run: " + myProcessStartInfo.Arguments);

                    myProcess.StartInfo = myProcessStartInfo;
                    try
                    {
                        myProcess.Start();
                    }
                    catch (Exception)
                    {
                        // A start failure ends Flash at once, skipping the remaining serial
                        // numbers and rounds.
                        return ResultUser.Error("Failed to start programming process.");
                    }
                    // Read while the process runs, so a full output pipe cannot block it.
                    var output_read = myProcess.StandardOutput.ReadToEndAsync();

                    // wait to finish
                    if (!myProcess.WaitForExit(PROG_TIMEOUT_MS))
                    {
                        return ResultUser.Error("Device programming timeout");
                    }


                    // look for "failed" in the output...
                    string output = output_read.Result;
                    if (segger_error == null)
                    {
                        // segger_error contains the first error message "FAILED" that is NOT the connecting to card segger error
                        Regex rgx = new Regex(".*FAILED.*", RegexOptions.CultureInvariant);

                        // Without Singleline, '.' does not cross a newline, so m.Value is the
                        // whole line holding the first FAILED; only that first occurrence in each
                        // output is examined.
                        Match m = rgx.Match(output);
                        if (m.Success)
                        {
                            // test for "FAILED" that is NOT the case of "Connecting to J-Link via USB...FAILED"
                            string m_str = Regex.Replace(m.Value, @"\s", "");
                            string f_str = Regex.Replace(@"Connecting to J-Link via USB...FAILED", @"\s", "");
                            // Example: if that line is "Connecting to J-Link via USB...FAILED",
                            // with any spacing, trailing carriage return or letter case, the
                            // whitespace-free compare matches, nothing is recorded, and a later
                            // run can still set segger_error.
                            if (!m_str.Equals(f_str, StringComparison.OrdinalIgnoreCase))
                            {
                                // found a "FAILED" that is not the case of  "Connecting to J-Link via USB...FAILED"
                                segger_error = m.Value;
                                Log.error("[FlasherSegger]" + m.Value);
                            }
                        }
                    }

                    Thread.Sleep(50);

                    // check whether the chip has returned to the expected firmware...
                    
                    var r = PSB.be_get_firmware();
                    SensorResultType res = r.Item1;
                    VersionSoftware ver = r.Item2;
                    if (res == SensorResultType.OK)
                    {
                        // only case when result is OK,,,

                        Log.info("[FlasherSegger] After Flash FW: " + ver.ToString());

                        // A wrong version moves on to the next serial number without logging an
                        // error; after the last one, the next round starts again from the first.
                        if (!ver.Equals(version_fw_expect))
                        {
                            // version is NOT OK, so try the next serial number
                            continue;
                        }
                        else
                        {
                            // program OK
                            return ResultUser.Success;
                        }
                    }

                    // Reached only when the version query fails; the loop then goes on to the next
                    // serial number.
                    Log.info("[FlasherSegger] After Flash FW: error=" + res);
                }

            }

            // ok, so programming failed after all the attempts...
            if (segger_error != null)
                return ResultUser.Error("Device programming failed with error:\n" + segger_error);
            else
                return ResultUser.Error("Device programming failed with unknown error. Please disconnect and reconnect the device.");

        }

        /// <summary>
        /// Fills map_port_sn from HKLM\SYSTEM\CurrentControlSet\Enum\USB. It returns false without
        /// changing the map when the USB key or either of the two device keys is missing.
        /// </summary>
        bool generate_map_port2serial()
        {
            string root_key_str = "SYSTEM\\CurrentControlSet\\Enum\\USB";
            // query maps
            List<Tuple<string, string>> sn_to_dev = new List<Tuple<string, string>>();
            List<Tuple<string, string>> dev_to_port = new List<Tuple<string, string>>();
            {
                

                // vid_pid_sn names the key whose instance subkey names are used as serial numbers;
                // vid_pid, with the MI_00 suffix, names the key whose instance subkeys carry the
                // COM port names.
                string vid_pid_sn = String.Format("{0}&{1}", "VID_1366", "PID_0105");
                string vid_pid = String.Format("{0}&{1}&MI_00", "VID_1366", "PID_0105");

                var root_key = Registry.LocalMachine.OpenSubKey(root_key_str);
                if (root_key != null && root_key.GetSubKeyNames().Contains(vid_pid_sn))
                {
                    var sn_key = root_key.OpenSubKey(vid_pid_sn);
                    foreach (var k in sn_key.GetSubKeyNames())
                    {
                        var k_k = sn_key.OpenSubKey(k);
                        // ParentIdPrefix is what links this instance to the interface instances
                        // below; an instance without it cannot be matched to any port.
                        var prefix = k_k.GetValue("ParentIdPrefix");
                        if (prefix != null)
                            sn_to_dev.Add(new Tuple<string, string>(prefix.ToString(), k));
                    }
                }
                else
                    return false;

                if (root_key.GetSubKeyNames().Contains(vid_pid))
                {
                    var sn_key = root_key.OpenSubKey(vid_pid);
                    foreach (var k in sn_key.GetSubKeyNames())
                    {
                        var k_k = sn_key.OpenSubKey(k).OpenSubKey("Device Parameters");
                        // Each interface instance name is paired with the PortName value under its
                        // Device Parameters subkey.
                        dev_to_port.Add(new Tuple<string, string>(k, k_k.GetValue("PortName").ToString()));
                    }
                }
                else
                    return false;
            }
            

            // generate map_port2serial
            map_port_sn.Clear();
            // Example: a serial-number instance with ParentIdPrefix P, and an interface instance
            // named P&0000 whose PortName is COM5, give map_port_sn["COM5"] = [that serial
            // number].
            foreach (var port_to_dev in dev_to_port)
            {

                // does port exist? if not, add it...
                if (!map_port_sn.ContainsKey(port_to_dev.Item2))
                {
                    map_port_sn.Add(port_to_dev.Item2, new List<string>());
                }

                // for each dev, try to find a SN
                foreach (var sn_to_dev_dat in sn_to_dev)
                { 
                    // Matching is a substring test, so one port can collect several serial numbers
                    // and one serial number can appear under several ports.
                    if(port_to_dev.Item1.Contains(sn_to_dev_dat.Item1))
                    {
                        map_port_sn[port_to_dev.Item2].Add(sn_to_dev_dat.Item2);
                    }
                }

            }

            return true; // OK
        }

    }
}
