// Starts the DC2100 controller stand-in (Controller.cs) on the port given, for the example or a
// user to connect to: dotnet run --project stubs/DC2100Sim -- 7 serves COM7 until Ctrl+C or a kill.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace DC2100Sim
{
    /// <summary>
    /// The stand-in's console program.
    /// </summary>
    public static class Program
    {
        public static int Main(String[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("Usage: DC2100Sim PORT (serves COMPORT in the working directory)");
                return 2;
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            Action<PosixSignalContext> onSignal = (context) => { context.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            using (Controller controller = new Controller(port, Console.Out))
            {
                Console.WriteLine("DC2100 stand-in serving COM{0}; Ctrl+C stops it.", port);
                stop.WaitOne();
            }
            return 0;
        }
    }
}
