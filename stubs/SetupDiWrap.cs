// Stand-in for the measurement program's SetupDiWrap, which on Windows lists the serial ports of
// the SetupAPI device list by their friendly names, such as "DC2100 LED Driver (COM7)". That API
// is not on this machine: here the "device list" is the working directory, in which the
// controller stand-in (stubs/DC2100Sim) makes an entry of that name for the port it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// Lists serial ports by their friendly names.
    /// </summary>
    public static class SetupDiWrap
    {
        /// <summary>
        /// Returns the ports whose friendly name starts with the prefix: the key "COMn", the value
        /// the whole name.
        /// </summary>
        public static Dictionary<String, String> GetComPorts(String friendlyNamePrefix)
        {
            Dictionary<String, String> ports = new Dictionary<String, String>();
            foreach (String entry in Directory.GetFileSystemEntries(Directory.GetCurrentDirectory()))
            {
                String name = Path.GetFileName(entry);
                Match m = Regex.Match(name, @"\((COM\d+)\)$");
                if (name.StartsWith(friendlyNamePrefix, StringComparison.Ordinal) && m.Success)
                {
                    ports[m.Groups[1].Value] = name;
                }
            }
            return ports;
        }
    }
}
