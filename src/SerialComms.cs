using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
namespace JalviRel.DeviceInterface.ThorLabs
{
    /// <summary>
    /// A serial port class that fixes some issues with Finalization.
    /// </summary>
    public class SerialPortFixed : SerialPort
    {
        #region Constructor...
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed()
            : base()
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed(string portName)
            : base(portName)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed(string portName, int baudRate)
            : base(portName, baudRate)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed(string portName, int baudRate, Parity parity)
            : base(portName, baudRate, parity)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed(string portName, int baudRate, Parity parity, int dataBits)
            : base(portName, baudRate, parity, dataBits)
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SerialPortFixed(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {

        }
        #endregion
        #region Open
        /// <summary>
        /// Open the COM port (passing any failure on to the caller)
        /// and set up the finalisation
        /// </summary>
        public new void Open()
        {
            base.Open();
            // Stops the stream's finalizer while the port is open; Dispose re-registers it.
            System.GC.SuppressFinalize(this.BaseStream);
        }
        #endregion
        #region Dispose

        /// <summary>
        /// Dispose
        /// </summary>
        public new void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // BaseStream throws when the port is already closed, for example on the second
                // dispose from DisposeComPort, and the catch ignores that.
                System.GC.ReRegisterForFinalize(this.BaseStream);
            }
            catch
            {
                
            }

            base.Dispose(disposing);

        }
        #endregion

    }
    /// <summary>
    /// A class that implements the serial communications
    /// </summary>
    public class SerialComms
    {
        #region Connection

        /// <summary>
        /// Connects to a device
        /// </summary>
        /// <param name="comPortName">Name of available com port</param>
        public void Connect(string comPortName)
        {
            // Releases any earlier port first so only one port is ever held.
            Disconnect();
            SerialPortFixed comPort = null;
            try
            {
                comPort = new SerialPortFixed(comPortName, 115200, Parity.None, 8, StopBits.One);
                // A failed open throws, and the catch below reports it.
                comPort.Open();
                comPort.Handshake = Handshake.RequestToSend;
                comPort.ReadTimeout = 1000;
                comPort.WriteTimeout = 1000;
                // WriteLine ends lines and ReadLine splits replies on a bare line feed.
                comPort.NewLine = "\n";

                // Assigned before ClearBuffers, which works through m_ComPort and IsConnected.
                m_ComPort = comPort;

                ClearBuffers();
                
            }
            catch (Exception exc)
            {
                // Also covers a reply timeout from ClearBuffers, which reaches here as an
                // ApplicationException.
                DisposeComPort(ref comPort);
                throw new DeviceUserMsgException("Error opening COM port: " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Closes the connection to the device
        /// </summary>
        public void Disconnect()
        {
            DisposeComPort(ref m_ComPort);
        }

        /// <summary>
        /// Discard the COM port buffers
        /// </summary>
        public void ClearBuffers()
        {
            if (IsConnected)
            {
                // The empty command goes out as an empty line plus E?, so it needs one reply line
                // within the 1000 ms read timeout.
                m_ComPort.DiscardOutBuffer();
                // clear the reply buffer (with a fake command)
                this.SendCommand("");
                // The pause gives late reply bytes time to arrive before the input buffer is
                // dropped.
                System.Threading.Thread.Sleep(100);
                m_ComPort.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Release communications resources
        /// </summary>
        private static void DisposeComPort(ref SerialPortFixed comPort)
        {
            if (comPort != null)
            {
                if (comPort.IsOpen)
                {
                    comPort.Close();
                }
                comPort.Dispose();
              
                comPort = null;
            }
        }

        /// <summary>
        /// Checks whether connected to a device
        /// </summary>
        public Boolean IsConnected
        {
            get { return m_ComPort != null && m_ComPort.IsOpen; }
        }

        private SerialPortFixed m_ComPort;


        #endregion
        #region Send Command

        /// <summary>
        /// Send a command to the device
        /// </summary>
        public string SendCommand(string sCommand)
        {
            // A null command fails at EndsWith and comes back wrapped in ApplicationException.
            if (!IsConnected)
            {
                throw new ApplicationException(
                    "Cannot send command, as device is not connected");
            }
            string result = "";
            try
            {
                // append an error check since query strings do not echo errors
                string command = sCommand;
                // For a non-query, the one line read is the E? status reply rather than output of
                // the command.
                if (!sCommand.EndsWith("?"))
                {
                    command = command + "\nE?";
                }
                m_ComPort.WriteLine(command);

                // read back a response
                result = m_ComPort.ReadLine();

                // if result is "ERROR 11:Unknown command."
                // then read an extra line (for the result of the actual command)
                if (result.StartsWith("ERROR 11:Unknown command.") &&
                    !sCommand.EndsWith("?"))
                {
                    // The extra line is dropped; the caller still receives the error line. If no
                    // second line arrives within 1000 ms, the timeout surfaces as
                    // ApplicationException.
                    m_ComPort.ReadLine();
                }
            }
            catch (Exception exc)
            {
                throw new ApplicationException("Error sending command: " + exc.Message, exc);
            }
            return result;
        }

        /// <summary>
        /// Send multiple commands at a time to the device
        /// </summary>
        public string[] SendCommands(string[] commandArray)
        {
            if (!IsConnected)
            {
                throw new ApplicationException(
                    "Cannot send command, as device is not connected");
            }
            if (commandArray == null)
            {
                throw new ArgumentNullException("commandArray");
            }

            string[] results = new string[commandArray.Length];
            try
            {
                // For {"X", "Y?"} this builds "X\nE?\nY?\n" and reads two lines. Write adds no
                // terminator, so every line feed is appended here.
                StringBuilder cmd = new StringBuilder();
                // make one long prompt
                foreach (string command in commandArray)
                {
                    cmd.Append(command);
                    // append an error check since query strings do not echo errors
                    if (command.EndsWith("?"))
                    {
                        cmd.Append("\n");
                    }
                    else
                    {
                        cmd.Append("\nE?\n");
                    }
                }
                // write command(s)
                m_ComPort.Write(cmd.ToString());

                // read back a response
                for (int i = 0; i < commandArray.Length; i++)
                {
                    string result = m_ComPort.ReadLine();
                    // if result is "ERROR 11:Unknown command."
                    // then read an extra line (for the result of the actual command)
                    if (result.StartsWith("ERROR 11:Unknown command.") &&
                        !commandArray[i].EndsWith("?"))
                    {
                        m_ComPort.ReadLine();
                    }
                    results[i] = result;
                }
            }
            catch (Exception exc)
            {
                throw new ApplicationException("Error sending command: " + exc.Message, exc);
            }
            return results;
        }
        #endregion
    }
}
