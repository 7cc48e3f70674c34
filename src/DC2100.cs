/*
 * Wraps a serial-line instrument that drives one LED. It turns high-level requests into short text
 * commands and checks each reply for an "ERROR n:" prefix. Commands go through a SerialComms
 * instance, either singly or in batches, and each batch's replies are checked by index against the
 * commands that produced them. A cached drive mode decides whether a change needs the full off,
 * mode, value, on sequence or only a single value command. Any failed setting method and any LED
 * switch-off reset that cache to Unknown. ComPort must be assigned before Connect, and Disconnect
 * tries to switch the LED off before closing the link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace JalviRel.DeviceInterface.ThorLabs
{
    public class DC2100
    {
        /// <summary>
        /// The only channel to the instrument; every send in this class goes through it.
        /// </summary>
        private SerialComms m_Comms = new SerialComms();

        #region Constants

        /// <summary>
        /// DC2100Device compares the trimmed manufacturer reply with this text and, on a mismatch,
        /// clears the buffers and queries again.
        /// </summary>
        public const String MANUFACTURER = "Thorlabs GmbH";

        private const String CMD_TERMINATOR = "\n";

        /// <summary>
        /// Query commands end in "?"; those marked internal are also used by DC2100Device as keys
        /// into the dictionary returned by GetInstrumentInformation.
        /// </summary>
        internal const String CMD_INFO_MANUF = "H?";
        internal const String CMD_INFO_MODEL = "N?";
        internal const String CMD_INFO_SERIAL = "S?";
        internal const String CMD_INFO_VERSION = "V?";
        internal const String CMD_INFO_CAL_DATE = "CD?";
        internal const String CMD_INFO_CAL_STATUS = "CS?";
        internal const String CMD_INFO_LED_MODEL = "HN?";
        internal const String CMD_INFO_LED_WAVELENGTH = "WL?";
        internal const String CMD_INFO_LED_SERIAL = "HS?";
        internal const String CMD_INFO_LED_MAX_VOLTS = "FB?";
        internal const String CMD_INFO_STATUS = "R?";
        internal const String CMD_INFO_ERROR = "E?";

        /// <summary>
        /// Setting templates take one integer through String.Format, e.g. CMD_SET_LED_ENABLE with
        /// (int)ELedEnabled.Off gives "O 0", and CMD_SET_LED_CONST_CURRENT with 1200 gives "CC
        /// 1200".
        /// </summary>
        private const String CMD_SET_LCD_BRIGHTNESS = "B {0}";
        internal const String CMD_GET_LCD_BRIGHTNESS = "B?";

        private const String CMD_SET_SAFETY_MODE = "SM {0}";
        internal const String CMD_GET_SAFETY_MODE = "SM?";

        private const String CMD_SET_LED_MAX_CURRENT = "ML {0}";
        internal const String CMD_GET_LED_MAX_CURRENT = "ML?";

        private const String CMD_SET_USER_MAX_CURRENT = "L {0}";
        internal const String CMD_GET_USER_MAX_CURRENT = "L?";

        private const String CMD_SET_LED_ENABLE = "O {0}";
        internal const String CMD_GET_LED_ENABLE = "O?";

        private const String CMD_SET_DRIVE_MODE = "M {0}";
        internal const String CMD_GET_DRIVE_MODE = "M?";

        private const String CMD_SET_LED_CONST_CURRENT = "CC {0}";
        internal const String CMD_GET_LED_CONST_CURRENT = "CC?";

        private const String CMD_SET_LED_PWM_CURRENT = "PC {0}";
        private const String CMD_GET_LED_PWM_CURRENT = "PC?";

        private const String CMD_SET_LED_PWM_COUNT = "PN {0}";
        private const String CMD_GET_LED_PWM_COUNT = "PN?";

        private const String CMD_SET_LED_PWM_DUTY_CYCLE = "PD {0}";
        private const String CMD_GET_LED_PWM_DUTY_CYCLE = "PD?";

        private const String CMD_SET_LED_PWM_FREQUENCY = "PF {0}";
        private const String CMD_GET_LED_PWM_FREQUENCY = "PF?";
        #endregion
        #region Enumerations

        /// <summary>
        /// Values are the numbers the instrument reports in "ERROR n:" replies. CheckResponse
        /// parses n as decimal, so "ERROR 11:..." maps to 0x0B, UnknownCommand, and "ERROR 33:..."
        /// maps to 0x21, LedOutputClipped.
        /// </summary>
        public enum EErrorCode
        {
            NoError = 0x00,
            ParamOutOfRange = 0x03,
            ChangeModeWithLedOn = 0x08,
            WrongLedMode = 0x09,
            UnknownCommand = 0x0B,
            WrongParamCount = 0x0C,
            InvalidParameter = 0x0D,
            NoLed = 0x0F,
            LedOutputClipped = 0x21
        }

        /// <summary>
        /// The integer values are formatted into "M n" commands and are also cast from the
        /// drive-mode reply by DC2100Device. Unknown is only a local marker for m_eDriveMode and is
        /// never formatted into a command.
        /// </summary>
        internal enum EDriveMode
        {
            Unknown = -1,
            Constant = 0x00,
            Pulsed = 0x01,
            External = 0x02,
        }

        private enum ESafetyMode
        {
            Off = 0x00,
            On = 0x01
        }

        private enum ELedEnabled
        {
            Off = 0x00,
            On = 0x01
        }
        #endregion

        /// <summary>
        /// Last drive mode this class itself set, not a value read back from the instrument.
        /// Starting at Unknown makes the first ConstantCurrent or ExternalControl after
        /// construction send the full switching sequence.
        /// </summary>
        private EDriveMode m_eDriveMode = EDriveMode.Unknown;
        private String m_sComPort = "";

        #region Public Methods

        /// <summary>
        /// Holds a port name such as "COM3", as built by DC2100Device.OpenDevice. It is only read
        /// when Connect runs, so assigning it later does not move an open link.
        /// </summary>
        public String ComPort
        {
            get { return m_sComPort; }
            set { m_sComPort = value; }
        }

        /// <summary>
        /// Opens the link on whatever ComPort holds, so the port name has to be assigned first.
        /// </summary>
        public void Connect()
        {
            m_Comms.Connect(m_sComPort);
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    // Always switch LED off before Disconnecting.
                    LedOff();
                }
            }
            catch (Exception)
            {
                // Errors while switching off are ignored.
            }
            // Reached even when LedOff threw, because that exception is swallowed above.
            m_Comms.Disconnect();
        }

        /// <summary>
        /// Reports the SerialComms link state, not whether the instrument has answered anything.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return m_Comms.IsConnected;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception has been converted to a more descriptive format.")]
        public void ClearBuffers()
        {
            // DC2100Device calls this before re-reading information when the manufacturer reply
            // doesn't match.
            m_Comms.ClearBuffers();
        }

        /// <summary>
        /// Gets the instrument information.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception has been converted to a more descriptive format, and handled by the calling function.")]
        public Dictionary<String,String> GetInstrumentInformation()
        {
            Dictionary<String, String> responses = new Dictionary<string, string>();

            try
            {
                // Sixteen queries are sent as one batch. Each reply is stored under the command
                // string that produced it, which is how Initialise in DC2100Device looks values
                // up.
                String[] commands = { CMD_INFO_MANUF, 
                                        CMD_INFO_MODEL, 
                                        CMD_INFO_SERIAL, 
                                        CMD_INFO_VERSION, 
                                        CMD_INFO_CAL_DATE, 
                                        CMD_INFO_CAL_STATUS,
                                        CMD_INFO_LED_MODEL,
                                        CMD_INFO_LED_WAVELENGTH,
                                        CMD_INFO_LED_SERIAL,
                                        CMD_INFO_LED_MAX_VOLTS,
                                        CMD_GET_LED_MAX_CURRENT,
                                        CMD_GET_USER_MAX_CURRENT,
                                        CMD_GET_LED_CONST_CURRENT,
                                        CMD_GET_LED_ENABLE,
                                        CMD_GET_DRIVE_MODE,
                                        CMD_INFO_STATUS};

                String[] values = m_Comms.SendCommands(commands);
                // Any error reply throws here and is rewrapped below with the read context
                // prepended to its message.
                CheckResponses(commands, values);
                
                // The dictionary is filled only when the reply count matches the command count.
                // Otherwise it comes back empty, unless the check above already threw.
                if (values.Length == commands.Length)
                {
                    for (int index = 0; index < commands.Length; index++)
                    {
                        // TrimEnd strips trailing whitespace such as line endings, so callers can
                        // compare values like "0" or the manufacturer text directly.
                        responses.Add(commands[index], values[index].TrimEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DeviceUserMsgException("Failed to read instrument information: " + ex.Message, ex);
            }

            return responses;
        }

        /// <summary>
        /// Turns the LED OFF.
        /// </summary>
        public void LedOff()
        {
            try
            {
                String command = String.Format(CMD_SET_LED_ENABLE, (int)ELedEnabled.Off);
                String response = m_Comms.SendCommand(command);
                CheckResponse(command, response);

                // Clearing the cached mode after switch-off means the next ConstantCurrent or
                // ExternalControl resends the full sequence, which ends by turning the LED back
                // on.
                m_eDriveMode = EDriveMode.Unknown;
            }
            catch (Exception ex)
            {
                // Also reset on failure, because the LED state can no longer be assumed.
                m_eDriveMode = EDriveMode.Unknown;
                throw new DeviceUserMsgException("Failed to switch off LED: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the constant current in counts
        /// </summary>
        public void ConstantCurrent(int current)
        {
           try
            {
                // Only switch off and back on if we need to;
                String[] commands = { };
                // When the cached mode is already Constant, only the new value is sent and the LED
                // stays on; e.g. current 500 gives the single command "CC 500".
                if (m_eDriveMode == EDriveMode.Constant)
                {
                    commands = new String[] { String.Format(CMD_SET_LED_CONST_CURRENT, current) };
                }
                else
                {
                    // To avoid glitches only switch LED back on when we have finished changing settings.
                    commands = new String[] { String.Format(CMD_SET_LED_ENABLE, (int)ELedEnabled.Off),
                                              String.Format(CMD_SET_DRIVE_MODE, (int)EDriveMode.Constant),
                                              String.Format(CMD_SET_DRIVE_MODE, (int)EDriveMode.Constant),
                                              String.Format(CMD_SET_LED_CONST_CURRENT, current),
                                              String.Format(CMD_SET_LED_ENABLE, (int)ELedEnabled.On)};
                }

                String[] values = m_Comms.SendCommands(commands);
                // An error reply to any command in the batch throws, so the cache is set to
                // Constant only when every reply passed the check.
                CheckResponses(commands, values); 

                m_eDriveMode = EDriveMode.Constant;
            }
            catch (Exception ex)
            {
                // A failure part way through can leave the LED off or in another mode, so the
                // cache is cleared and the next call starts from the full sequence.
                m_eDriveMode = EDriveMode.Unknown;
                throw new DeviceUserMsgException("Failed to set constant current: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Switches the LED to external control
        /// </summary>
        public void ExternalControl()
        {
            try
            {
                // Only switch off and back on if we need to;
                String[] commands = { };
                // Nothing is sent when the cached mode is already External, so repeating the call
                // costs no traffic. Unlike ConstantCurrent, there is no value to update in that
                // case.
                if (m_eDriveMode != EDriveMode.External)
                {
                    // To avoid glitches only switch LED back on when we have finished changing settings.
                    commands = new String[] { String.Format(CMD_SET_LED_ENABLE, (int)ELedEnabled.Off),
                                              String.Format(CMD_SET_DRIVE_MODE, (int)EDriveMode.External),
                                              String.Format(CMD_SET_DRIVE_MODE, (int)EDriveMode.External),
                                              String.Format(CMD_SET_LED_ENABLE, (int)ELedEnabled.On)};

                    String[] values = m_Comms.SendCommands(commands);
                    CheckResponses(commands, values); 

                    m_eDriveMode = EDriveMode.External;
                }
            }
            catch (Exception ex)
            {
                m_eDriveMode = EDriveMode.Unknown;
                throw new DeviceUserMsgException("Failed to switch to External Input: " + ex.Message, ex);
            }
        }

        public void SetUserCurrentLimit(int current)
        {
            try
            {


                // Only the limit command is sent; drive mode and LED state are untouched, though a
                // failure still clears the cached mode below.
                String[] commands = { String.Format(CMD_SET_USER_MAX_CURRENT, current) };

                String[] values = m_Comms.SendCommands(commands);
                CheckResponses(commands, values);

            }
            catch (Exception ex)
            {
                m_eDriveMode = EDriveMode.Unknown;
                throw new DeviceUserMsgException("Failed to set User Current Limit: " + ex.Message, ex);
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Pairs commands and replies by index and stops at the first error reply with that
        /// command's exception. The responses array must be at least as long as commands.
        /// </summary>
        private void CheckResponses(String[] commands, String[] responses)
        {
            for (int index = 0; index < commands.Length; index++)
            {
                CheckResponse(commands[index], responses[index]);
            }
        }
        /// <summary>
        /// Turns one reply into either nothing or an exception. Null or empty replies throw, and
        /// replies matching "ERROR &lt;digits&gt;:&lt;text&gt;" throw according to the code. Any
        /// other text, including a normal value, passes.
        /// </summary>
        private static void CheckResponse(String command, String response)
        {
            // Anchored at both ends, so the error prefix must start the reply. Group 1 holds the
            // decimal code; group 2, the device's message text, is not used.
            String sPattern = "^ERROR ([0-9]+):(.*)$";
            Regex r = new Regex(sPattern);

            if (string.IsNullOrEmpty(response))
            {
                throw new DeviceErrorException(String.Format("No response to command '{0}'", command));
            }
            else
            {
                Match m = r.Match(response);
                if (m.Success)
                {
                    int code = 0;
                    // The group holds only digits, so TryParse fails only when the number is too
                    // large for int, and that case is reported as a generic command error.
                    if (int.TryParse(m.Groups[1].Value, out code))
                    {
                        // Casting an int to an enum always succeeds. Codes without a case here,
                        // such as 1 or 20, fall to default and pass like NoError.
                        EErrorCode eCode = (EErrorCode)code;
                        switch (eCode)
                        {
                            case EErrorCode.NoError:
                                break;
                            case EErrorCode.ParamOutOfRange:
                                {
                                    throw new DeviceErrorException(String.Format("Parameter out of range. Command: '{0}'", command));
                                }
                            case EErrorCode.ChangeModeWithLedOn:
                                {
                                    throw new DeviceErrorException(String.Format("Cannot change LED mode while switched on. Command: '{0}'", command));
                                }
                            case EErrorCode.WrongLedMode:
                                {
                                    throw new DeviceErrorException(String.Format("The command is not valid in this LED mode. Command: '{0}'", command));
                                }
                            case EErrorCode.UnknownCommand:
                                {
                                    throw new DeviceErrorException(String.Format("Unknown Command. Command: '{0}'", command));
                                }
                            case EErrorCode.WrongParamCount:
                                {
                                    throw new DeviceErrorException(String.Format("Wrong Number of Parameters. Command: '{0}'", command));
                                }
                            case EErrorCode.InvalidParameter:
                                {
                                    throw new DeviceErrorException(String.Format("Invalid Parameter '{0}'", command));
                                }
                            // These two codes throw DeviceUserMsgException rather than
                            // DeviceErrorException, though the public callers wrap both alike.
                            case EErrorCode.NoLed:
                                {
                                    throw new DeviceUserMsgException("There is no LED attachecd to the Driver.");
                                }
                            case EErrorCode.LedOutputClipped:
                                {
                                    throw new DeviceUserMsgException(String.Format("The current has been clipped to present limits '{0}'", command));
                                }
                            default:
                                break;
                        }
                    }
                    else
                    {
                        throw new DeviceErrorException(String.Format("Command Error '{0}'", command));
                    }
                }
            }
        }

        /// <summary>
        /// Sends every one- and two-letter lowercase query, "a?" to "z?" and then "aa?" to "zz?",
        /// in 27 batches of 26 (702 queries). It prints the replies that aren't the unknown-command
        /// error. Replies go through LogResponses rather than CheckResponse, so error replies don't
        /// throw.
        /// </summary>
        public void TestFunction()
        {
            List<String> commands = new List<String>();

            for (char i = 'a'; i <= 'z'; i++)
            {
                commands.Add(String.Format("{0}?", i));
            }

            String[] responses = m_Comms.SendCommands(commands.ToArray());
            LogResponses(commands.ToArray(), responses);

            for (char first = 'a'; first <= 'z'; first++)
            {
                commands = new List<String>();

                for (char i = 'a'; i <= 'z'; i++)
                {
                    commands.Add(String.Format("{0}{1}?", first, i));
                }
                responses = m_Comms.SendCommands(commands.ToArray());
                LogResponses(commands.ToArray(), responses);

            }
        }

        /// <summary>
        /// Prints each command and its reply separated by a tab, skipping replies that begin with
        /// the instrument's code-11 unknown-command text. The responses array needs at least as
        /// many entries as commands.
        /// </summary>
        private static void LogResponses(String[] aCommands, String[] aResponses)
        {
            for (int index = 0; index < aCommands.Length; ++index)
            {
                if (!aResponses[index].StartsWith("ERROR 11:Unknown command."))
                    Console.WriteLine("{0}\t{1}", aCommands[index], aResponses[index]);
            }
        }
        #endregion
    }

}
