/*
 * Runs DC2100.TestFunction against a Controller opened on port 23, captures what it writes to the
 * console, and checks that the first tab-separated field of each line gives the expected commands
 * in order.
 */
using System;
using System.IO;
using System.Linq;
using DC2100Sim;
using Xunit;

namespace JalviRel.DeviceInterface.ThorLabs.Tests
{
    /// <summary>
    /// DC2100.TestFunction against the controller stand-in on COM23.
    /// </summary>
    public class DC2100TestFunctionTests
    {
        [Fact]
        public void TestFunctionLogsOneLineForEachKnownCommand()
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            using (Controller sim = new Controller(23, null))
            {
                DC2100 dc2100 = new DC2100();
                dc2100.ComPort = "COM23";
                dc2100.Connect();
                // Redirecting only after Connect keeps any output from connecting out of the
                // captured log.
                Console.SetOut(log);
                try
                {
                    dc2100.TestFunction();
                }
                finally
                {
                    // Restoring the console in finally stops later tests writing into this buffer
                    // if TestFunction throws.
                    Console.SetOut(console);
                    dc2100.Disconnect();
                }
            }

            // Empty entries are dropped, so a trailing newline adds no blank item; a line such as
            // "b?\tX" becomes "b?".
            String[] logged = log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(line => line.Split('\t')[0]).ToArray();
            Assert.Equal(new String[] { "b?", "e?", "h?", "l?", "m?", "n?", "o?", "r?", "s?", "v?",
                                        "cc?", "cd?", "cs?", "fb?", "hn?", "hs?", "ml?", "pc?", "pd?",
                                        "pf?", "pn?", "sm?", "wl?" }, logged);
        }
    }
}
