// Stand-in for the Thorlabs DC2100 LED controller, a device that is not on this machine. It
// answers the controller's text commands on a Linux pseudo-terminal, so that the driver's own
// SerialComms opens it through System.IO.Ports as it would open the controller's serial port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DC2100Sim
{
    /// <summary>
    /// Serves COMn: a link in the working directory to a pseudo-terminal, beside the entry
    /// "DC2100 LED Driver (COMn)" that the SetupDiWrap stand-in lists. Commands end in "\n",
    /// replies in "\r\n"; a query "X?" answers one line, a set "X n" answers nothing and leaves
    /// its error for "E?".
    /// </summary>
    public class Controller : IDisposable
    {
        #region libc

        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int close(int fd);

        #endregion
        #region Constants

        private const String NO_ERROR = "ERROR 0:No error";
        private const String UNKNOWN_COMMAND = "ERROR 11:Unknown command.";
        private const String OUT_OF_RANGE = "ERROR 3:Parameter out of range.";
        private const String INVALID_PARAMETER = "ERROR 13:Invalid parameter.";
        private const String OUTPUT_CLIPPED = "ERROR 33:Output clipped.";

        #endregion
        #region Member Variables

        private int m_nMaster;
        private String m_sLink;
        private String m_sEntry;
        private TextWriter m_Log;
        private Thread m_Thread;
        private volatile bool m_bStop = false;
        private List<String> m_Received = new List<String>();
        private String m_sLastError = NO_ERROR;

        /// <summary>
        /// Identity and LED details, answered to "X?".
        /// </summary>
        private Dictionary<String, String> m_Info = new Dictionary<String, String>()
        {
            { "H", "Thorlabs GmbH" }, { "N", "DC2100" }, { "S", "M00000001" }, { "V", "1.0.0" },
            { "CD", "2026-01-15" }, { "CS", "1" }, { "HN", "LED-530" }, { "WL", "530" },
            { "HS", "L00000042" }, { "FB", "3300" }, { "R", "0" }
        };

        /// <summary>
        /// The values that "X n" sets, in counts (mA for the currents).
        /// </summary>
        private Dictionary<String, int> m_Values = new Dictionary<String, int>()
        {
            { "B", 80 }, { "SM", 1 }, { "ML", 1000 }, { "L", 800 }, { "O", 0 }, { "M", 0 },
            { "CC", 100 }, { "PC", 100 }, { "PN", 1 }, { "PD", 50 }, { "PF", 100 }
        };

        /// <summary>
        /// The largest value each set accepts; L goes up to ML, and CC above L is clipped.
        /// </summary>
        private Dictionary<String, int> m_Maximum = new Dictionary<String, int>()
        {
            { "B", 100 }, { "SM", 1 }, { "ML", 2000 }, { "O", 1 }, { "M", 2 }, { "CC", 2000 },
            { "PC", 2000 }, { "PN", 100000 }, { "PD", 100 }, { "PF", 5000 }
        };

        #endregion
        #region Constructor

        /// <summary>
        /// Opens a pseudo-terminal, links COMn to it and starts serving it. Each line received,
        /// and each reply, is written to the log when one is given.
        /// </summary>
        public Controller(int port, TextWriter log)
        {
            m_Log = log;
            m_nMaster = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (m_nMaster < 0 || grantpt(m_nMaster) != 0 || unlockpt(m_nMaster) != 0)
            {
                throw new IOException("Cannot open a pseudo-terminal: error " + Marshal.GetLastWin32Error());
            }
            String slave = Marshal.PtrToStringAnsi(ptsname(m_nMaster));

            String portName = "COM" + port.ToString(CultureInfo.InvariantCulture);
            m_sLink = Path.Combine(Directory.GetCurrentDirectory(), portName);
            m_sEntry = Path.Combine(Directory.GetCurrentDirectory(), "DC2100 LED Driver (" + portName + ")");
            foreach (String link in new String[] { m_sLink, m_sEntry })
            {
                File.Delete(link);
                File.CreateSymbolicLink(link, slave);
            }

            m_Thread = new Thread(Serve);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        #endregion
        #region Public Members

        /// <summary>
        /// The lines received so far
        /// </summary>
        public String[] Received
        {
            get
            {
                lock (m_Received)
                {
                    return m_Received.ToArray();
                }
            }
        }

        /// <summary>
        /// The value that "X n" last set, or the start value
        /// </summary>
        public int Value(String name)
        {
            lock (m_Values)
            {
                return m_Values[name];
            }
        }

        /// <summary>
        /// Stops serving, closes the pseudo-terminal and removes both links.
        /// </summary>
        public void Dispose()
        {
            m_bStop = true;
            m_Thread.Join();
            close(m_nMaster);
            File.Delete(m_sLink);
            File.Delete(m_sEntry);
        }

        #endregion
        #region Serving

        /// <summary>
        /// Reads lines and answers them until stopped. A read fails while nobody holds the port
        /// (and finds nothing while the port is quiet): then it waits and reads again.
        /// </summary>
        private void Serve()
        {
            byte[] buffer = new byte[4096];
            StringBuilder line = new StringBuilder();
            while (!m_bStop)
            {
                int count = (int)read(m_nMaster, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(5);
                    continue;
                }
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    String command = line.ToString().Trim();
                    line.Clear();
                    if (command.Length == 0)
                    {
                        continue;
                    }
                    lock (m_Received)
                    {
                        m_Received.Add(command);
                    }
                    String reply = Answer(command.ToUpperInvariant());
                    if (m_Log != null)
                    {
                        m_Log.WriteLine(reply == null ? "> {0}" : "> {0}\t< {1}", command, reply);
                    }
                    if (reply != null)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                        write(m_nMaster, bytes, (IntPtr)bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Carries out one command, in upper case, and returns its reply, or null for none.
        /// </summary>
        private String Answer(String command)
        {
            String text;
            int value;
            lock (m_Values)
            {
                if (command.EndsWith("?"))
                {
                    String name = command.Substring(0, command.Length - 1);
                    if (name == "E")
                    {
                        text = m_sLastError;
                        m_sLastError = NO_ERROR;
                        return text;
                    }
                    if (m_Info.TryGetValue(name, out text))
                    {
                        return text;
                    }
                    if (m_Values.TryGetValue(name, out value))
                    {
                        return value.ToString(CultureInfo.InvariantCulture);
                    }
                    return UNKNOWN_COMMAND;
                }

                String[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!m_Values.ContainsKey(words[0]))
                {
                    return UNKNOWN_COMMAND;
                }
                if (words.Length != 2 || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    m_sLastError = INVALID_PARAMETER;
                    return null;
                }
                int maximum = (words[0] == "L") ? m_Values["ML"] : m_Maximum[words[0]];
                if (value < 0 || value > maximum)
                {
                    m_sLastError = OUT_OF_RANGE;
                    return null;
                }
                if (words[0] == "CC" && value > m_Values["L"])
                {
                    value = m_Values["L"];
                    m_sLastError = OUTPUT_CLIPPED;
                }
                m_Values[words[0]] = value;
                return null;
            }
        }

        #endregion
    }
}
