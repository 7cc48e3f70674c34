// Example: does the measurement program's part for the DC2100 driver. It creates a DC2100Device,
// uses it as IDeviceSearch, IDeviceController and ILedDriver, and reads one command a line from
// standard input. Start the controller stand-in in the same folder first (see README.md).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.ThorLabs;
using JalviRel.DsscDevices;

namespace DC2100Example
{
    /// <summary>
    /// The example console program.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The default case prints this for any word that Run does not know, so it serves as the
        /// help text and should list the same words as the switch cases.
        /// </summary>
        private const String COMMANDS = "Commands: search, address TEXT, connect, disconnect, show, current AMPS, " +
                                        "mode Off|Constant|External, limit AMPS, save FILE, load FILE, scan";

        /// <summary>
        /// One device object lives for the whole session, so the address, connection and settings
        /// carry from one command to the next. The loop ends when ReadLine returns null at the end
        /// of input.
        /// </summary>
        public static void Main()
        {
            DC2100Device device = new DC2100Device();
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                // A count of 2 keeps everything after the first space as one argument, so "save my
                // file.xml" gives "save" and "my file.xml". A blank line gives no words and is
                // skipped.
                String[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // Any failure, such as a bad number, an unknown mode, a file error or a device
                // error, prints its message and the loop goes on with the next line.
                try
                {
                    Run(device, words[0].ToLowerInvariant(), (words.Length > 1) ? words[1].Trim() : "");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Carries out one command and prints what came of it.
        /// </summary>
        private static void Run(DC2100Device device, String command, String argument)
        {
            // The same object is used through all three interfaces, so a change made through one
            // is seen through the others.
            IDeviceSearch search = device;
            IDeviceController controller = device;
            ILedDriver driver = device;
            switch (command)
            {
                case "search":
                    // The result maps each address to its friendly name. With the SetupDiWrap
                    // shown, an entry is "COM7" with "DC2100 LED Driver (COM7)".
                    IDictionary<String, String> ports = search.Search();
                    if (ports.Count == 0)
                    {
                        Console.WriteLine("No DC2100 found.");
                    }
                    foreach (KeyValuePair<String, String> port in ports)
                    {
                        Console.WriteLine("{0}: {1}", port.Key, port.Value);
                    }
                    break;
                case "address":
                    // CommPort is read back to show which port was taken. The tests show that the
                    // whole friendly name works as well as "COM7", and that text without a port
                    // leaves CommPort unchanged.
                    search.SetAddress(argument);
                    Console.WriteLine("CommPort: {0}", ((DC2100Settings)controller.Settings).CommPort);
                    break;
                case "connect":
                    controller.Connect();
                    Console.WriteLine("Connected.");
                    break;
                case "disconnect":
                    controller.Disconnect();
                    Console.WriteLine("Disconnected.");
                    break;
                case "show":
                    Console.WriteLine(controller.Name);
                    // Settings is typed only as Object, so its properties are found by reflection.
                    // Properties marked as not browsable are skipped.
                    foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(controller.Settings))
                    {
                        if (property.IsBrowsable)
                        {
                            Console.WriteLine("  {0}: {1}", property.DisplayName, property.GetValue(controller.Settings));
                        }
                    }
                    foreach (Parameter parameter in controller.Parameters)
                    {
                        Console.WriteLine("  {0}: {1} {2}, {3}", parameter.Name, parameter.SetPoint, parameter.Units,
                                          parameter.IsAtSetPoint ? "at set point" : "not at set point");
                    }
                    break;
                case "current":
                    // If no parameter is named "LedCurrent", nothing is set or printed. A value
                    // outside the limits throws ArgumentException, which Main's catch prints.
                    foreach (Parameter parameter in controller.Parameters)
                    {
                        if (parameter.Name == "LedCurrent")
                        {
                            parameter.SetPoint = double.Parse(argument, CultureInfo.InvariantCulture);
                            Console.WriteLine("LedCurrent set point: {0} {1}", parameter.SetPoint, parameter.Units);
                        }
                    }
                    break;
                case "mode":
                    // Ignoring case lets "constant" work as well as "Constant".
                    driver.Settings.LedMode = (ELedMode)Enum.Parse(typeof(ELedMode), argument, true);
                    Console.WriteLine("LED mode: {0}", driver.Settings.LedMode);
                    break;
                case "limit":
                    // The value is in amps, parsed with the invariant culture so "0.5" reads the
                    // same under any locale.
                    driver.Settings.UserCurrentLimit = double.Parse(argument, CultureInfo.InvariantCulture);
                    Console.WriteLine("User current limit: {0} A", driver.Settings.UserCurrentLimit);
                    break;
                case "save":
                    // The text saved here is what load expects back. The tests show it carrying
                    // the port, mode and limit into another device.
                    File.WriteAllText(argument, controller.SerialisedSettings);
                    Console.WriteLine("Settings saved to {0}.", argument);
                    break;
                case "load":
                    controller.SerialisedSettings = File.ReadAllText(argument);
                    Console.WriteLine("Settings loaded from {0}.", argument);
                    break;
                case "scan":
                    // The scan opens the same port through a second DC2100 object, so it runs only
                    // while this device is not connected.
                    if (controller.IsConnected)
                    {
                        Console.WriteLine("Disconnect before a scan.");
                        break;
                    }
                    DC2100 dc2100 = new DC2100();
                    // A CommPort of 7 gives "COM7".
                    dc2100.ComPort = "COM" + ((DC2100Settings)controller.Settings).CommPort.ToString(CultureInfo.InvariantCulture);
                    dc2100.Connect();
                    // The finally block closes the port even when TestFunction throws, and the
                    // exception still reaches Main's catch.
                    try
                    {
                        dc2100.TestFunction();
                    }
                    finally
                    {
                        dc2100.Disconnect();
                    }
                    break;
                default:
                    Console.WriteLine(COMMANDS);
                    break;
            }
        }
    }
}
