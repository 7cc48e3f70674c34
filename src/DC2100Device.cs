/*
 * Adapts the single-LED instrument wrapper to the host's device interfaces, using a settings
 * object and one "LedCurrent" parameter in amps as the user-facing state. Connect opens a COM port
 * named from the settings and runs Initialise, which copies model, calibration, limits, current
 * and LED mode from the instrument into those objects. After that, event handlers push changes to
 * the instrument under m_CommsLock: the parameter's set point and the LedMode and UserCurrentLimit
 * settings. They convert amps to counts at 1000 per amp. When a push fails, the handler re-reads
 * the instrument with errors suppressed and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

using DeviceInterface = JalviRel.DeviceInterface;
using DsscDevices = JalviRel.DsscDevices;


namespace JalviRel.DeviceInterface.ThorLabs
{
    public class DC2100Device : DsscDevices.ILedDriver, IDeviceController, IDeviceSearch
    {
        #region Member Variables

        private DC2100 m_DC2100;
        /// <summary>
        /// One count is one milliamp at this scale: 1.5 A is sent as 1500, and a reply of "250" is
        /// read as 0.25 A.
        /// </summary>
        private const int COUNTS_PER_AMP = 1000;
        private DC2100Settings m_Settings = null;
        private ParameterCollection.EditableParameterCollection m_Parameters;
        /// <summary>
        /// True only after OpenDevice and Initialise both succeed; the change handlers send nothing
        /// while it is false.
        /// </summary>
        private bool m_bIsConnected = false;
        /// <summary>
        /// Set only while Initialise writes the instrument's current into the parameter, so that
        /// write skips the limit check and isn't sent back to the instrument.
        /// </summary>
        private bool m_bIgnoreSetPointChange = false;
        /// <summary>
        /// Serialises use of m_DC2100 across Connect, Disconnect, Initialise and the change
        /// handlers.
        /// </summary>
        private object m_CommsLock = new object();

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DC2100Device()
        {
            m_DC2100 = new DC2100();

            // Assigned through the property so the SettingChanged subscription is made.
            Settings = new DC2100Settings();

            m_Parameters = new ParameterCollection.EditableParameterCollection();
            // The only parameter, always at index 0, which Initialise and the handlers reach as
            // m_Parameters[0].
            Parameter param = new Parameter("LedCurrent", "A", 0.0, 2.0);
            param.SetPoint = 0.0;
            // The set point is settled before the handlers are attached below, so this initial
            // zero neither validates against the settings nor tries to reach the instrument.
            param.SetPointHasNowBeenReached();
            m_Parameters.Add(param);
            param.ValidatingSetPoint += new EventHandler<Parameter.ValidatingSetPointEventArgs>(Param_ValidatingSetPoint);
            param.SetPointChanged += new EventHandler(Param_SetPointChanged);
        }

        #endregion
        #region Device Interface

        #region Information Members

        public string Name
        {
            get
            {
                return "ThorLabs DC2100";
            }
        }

        public string Description
        {
            get
            {
                return @"Control the Intensity of a single LED using a ThorLabs DC2100 controller";
            }
        }
        #endregion
        #region Settings

        public Object Settings
        {
            get
            {
                return m_Settings;
            }
            private set
            {
                // The old object is unsubscribed before the new one is hooked up, so a replaced
                // settings object no longer drives the instrument.
                if (m_Settings != null)
                {
                    m_Settings.SettingChanged -= new PropertyChangedEventHandler(Settings_SettingChanged);
                }
                if (value != null)
                {
                    ((JalviRel.DeviceInterface.Settings)value).SettingChanged += new PropertyChangedEventHandler(Settings_SettingChanged);
                }
                m_Settings = (DC2100Settings)value;
            }
        }

        /// <summary>
        /// Property for reading and writing serialised settings
        /// </summary>
        public string SerialisedSettings
        {
            get
            {
                if (m_Settings == null)
                {
                    return "";
                }
                return DeviceInterface.Settings.Serialize(m_Settings);
            }
            set
            {
                // A null or empty string clears the settings, matching the getter's empty string
                // for that state.
                if (string.IsNullOrEmpty(value))
                {
                    Settings = null;
                    return;
                }
                // Assigned through the Settings property, so the deserialised object receives the
                // change subscription.
                Settings = (DC2100Settings)DeviceInterface.Settings.Deserialize(typeof(DC2100Settings), value);
            }
        }

        #endregion
        #region Parameters

        public ParameterCollection Parameters
        {
            get 
            {
                if (m_Parameters == null)
                {
                    return null;
                }
                return m_Parameters.ReadOnlyCollection;
            }
        }

        #endregion
        #region Device Control

        public void Connect()
        {
            try
            {
                // m_bIsConnected is set only after Initialise returns, so settings and set-point
                // writes made during Initialise don't send commands back to the instrument.
                if (OpenDevice(m_Settings.CommPort))
                {
                    Initialise(false);
                    m_bIsConnected = true;
                }
                else
                {
                    throw new DeviceUserMsgException("Failed to connect to LED Driver.");
                }
            }
            finally
            {
                // Whether OpenDevice returns false or Initialise throws, the flag stays false. The
                // link is then torn down here, including the attempt to switch the LED off, before
                // the exception propagates.
                if (!m_bIsConnected)
                {
                    Disconnect();
                }
            }
        }

        public void Disconnect()
        {
            lock (m_CommsLock)
            {
                m_DC2100.Disconnect();
            }
            // Cleared after the link is closed, so IsConnected turns false and the handlers stop
            // sending.
            m_bIsConnected = false;
        }
        
        /// <summary>
        /// Reports this class's flag rather than the link state, so it stays false during
        /// Initialise even though the port is open.
        /// </summary>
        public bool IsConnected
        {
            get 
            {
                return m_bIsConnected;
            }
        }

        #endregion
        #region Events

        event EventHandler m_NewValues;

        /// <summary>
        /// Occurs when the Device has a new set of values.
        /// </summary>
        public event EventHandler NewValues
        {
            add
            {
                m_NewValues += value;
            }
            remove
            {
                m_NewValues -= value;
            }
        }

        /// <summary>
        /// Raises the NewValues event.
        /// </summary>
        /// <param name="e"> The data of the event.</param>
        protected void OnNewValues(EventArgs e)
        {
            // Handlers are invoked only when at least one is subscribed.
            if (m_NewValues != null)
            {
                m_NewValues(this, e);
            }
        }        
        #endregion

        #region SetPointReached

        event EventHandler m_SetPointReached;

        /// <summary>
        /// Occurs when the Devices has reached the new set point.
        /// </summary>
        public event EventHandler SetPointReached
        {
            add
            {
                m_SetPointReached += value;
            }
            remove
            {
                m_SetPointReached -= value;
            }
        }

        /// <summary>
        /// Raises the SetPointReached event.
        /// </summary>
        /// <param name="e"> The data of the event.</param>
        protected void OnSetPointReached(EventArgs e)
        {
            if (m_SetPointReached != null)
            {
                m_SetPointReached(this, e);
            }
        }
        #endregion
        #endregion
        #region ILedDriver Implementation
        /// <summary>
        /// Explicit implementation returning the same object as Settings, typed for the LED-driver
        /// interface.
        /// </summary>
        DsscDevices.ILedDriverSettings DsscDevices.ILedDriver.Settings
        {
            get { return m_Settings; }
        }
        #endregion
        #region IDeviceSearch Implementation

        /// <summary>
        /// This method searches for devices of the given type.
        /// </summary>
        public IDictionary<string, string> Search()
        {
            // Keys and values come as SetupDiWrap returns them for ports matching the given name.
            return SetupDiWrap.GetComPorts(@"DC2100");
        }

        #endregion



        /// <summary>
        /// Takes the first "COM" followed by digits, in any letter case; e.g. "com12" gives 12 and
        /// "USB Serial (COM7)" gives 7. An address without a match leaves CommPort unchanged.
        /// </summary>
        public void SetAddress(string Address)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Address, @"COM(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (m.Success)
            {
                m_Settings.CommPort = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
        }



        private bool OpenDevice(int comPort)
        {
            // The "##0" pattern prints the number without padding but with at least one digit: 5
            // gives "COM5" and 12 gives "COM12".
            String szPort = String.Format("COM{0:##0}", comPort);
            
            lock (m_CommsLock)
            {
                m_DC2100.ComPort = szPort;
                m_DC2100.Connect();
            }

            // Success is judged by the link state; a port that cannot be opened throws from Connect.
            return m_DC2100.IsConnected;
        }

        /// <summary>
        /// Get the Instrument Information and initialise the settings and params.
        /// </summary>
        /// <param name="ignoreErrors">if set to <c>true</c> allow error to be silently discarded.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception has been logged and is useful to be able to ignore families of errors. This is used when we have to reinitialise after an error.")]
        private void Initialise(bool ignoreErrors)
        {
            try
            {
                Dictionary<string, string> responses;
                Parameter param;

                // The queries and the settings update run under one lock, so no other caller can
                // interleave commands between them.
                lock (m_CommsLock)
                {
                    responses = m_DC2100.GetInstrumentInformation();

                    // A manufacturer reply that doesn't match is taken as out-of-step data. The
                    // buffers are cleared and all sixteen queries are sent once more, and the
                    // second set is used without a further check.
                    if (!responses[DC2100.CMD_INFO_MANUF].Equals(DC2100.MANUFACTURER))
                    {
                        m_DC2100.ClearBuffers();
                        responses = m_DC2100.GetInstrumentInformation();
                    }

                    // Lookups use the query strings as keys. If the reply count didn't match, the
                    // dictionary is empty and the first lookup throws KeyNotFoundException into
                    // the catch below.
                    m_Settings.Model = responses[DC2100.CMD_INFO_MODEL];
                    try
                    {
                        // Parsed with the invariant culture; text that can't be read falls back to
                        // a fixed placeholder date instead of failing the whole initialisation.
                        m_Settings.CalibrationDate = DateTime.Parse(responses[DC2100.CMD_INFO_CAL_DATE], CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        m_Settings.CalibrationDate = new DateTime(2000, 1, 1);
                    }
                    m_Settings.SerialNumber = responses[DC2100.CMD_INFO_SERIAL];

                    m_Settings.LedWavelength = responses[DC2100.CMD_INFO_LED_WAVELENGTH];
                    m_Settings.LedModel = responses[DC2100.CMD_INFO_LED_MODEL];
                    m_Settings.LedSerialNumber = responses[DC2100.CMD_INFO_LED_SERIAL];
                    // Currents arrive as integer counts, e.g. "2000" becomes 2.0 A. A non-integer
                    // reply throws FormatException and abandons the rest of the update.
                    m_Settings.MaxCurrent = GetCurrentFromString(responses[DC2100.CMD_GET_LED_MAX_CURRENT]);
                    m_Settings.UserCurrentLimit = GetCurrentFromString(responses[DC2100.CMD_GET_USER_MAX_CURRENT]);
                    param = m_Parameters[0];
                    try
                    {
                        // The finally block clears the flag even when the setter throws, so later
                        // set-point changes are validated and sent again.
                        m_bIgnoreSetPointChange = true;
                        param.SetPoint = GetCurrentFromString(responses[DC2100.CMD_GET_LED_CONST_CURRENT]);
                    }
                    finally
                    {
                        m_bIgnoreSetPointChange = false;
                    }

                    // The enable reply is compared as trimmed text. "0" means off; anything else
                    // is treated as on, with the mode taken from the drive-mode reply.
                    if (responses[DC2100.CMD_GET_LED_ENABLE]=="0")
                    {
                        m_Settings.LedMode = DsscDevices.ELedMode.Off;
                    }
                    else
                    {
                        int driveMode = int.Parse(responses[DC2100.CMD_GET_DRIVE_MODE], CultureInfo.InvariantCulture);
                        // Pulsed and unlisted codes have no case, so LedMode keeps its previous
                        // value for them. int.Parse throws on a non-numeric reply.
                        switch((DC2100.EDriveMode)driveMode)
                        {
                            case DC2100.EDriveMode.Constant:
                                m_Settings.LedMode = DsscDevices.ELedMode.Constant;
                                break;
                            case DC2100.EDriveMode.External:
                                m_Settings.LedMode = DsscDevices.ELedMode.External;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DC2100Device Initialise: {0}", ex.Message);
                // With ignoreErrors the failure is only logged, which the change handlers use when
                // re-reading after a failed push. Connect passes false, so the original exception
                // reaches Connect's finally block with its stack intact.
                if (!ignoreErrors)
                {
                    throw;
                }
            }
        }


        private static double GetCurrentFromString(String sValue)
        {
            int counts = int.Parse(sValue, CultureInfo.InvariantCulture);
            return FromCounts(counts);
        }

 
        /// <summary>
        /// Rejects set points below zero or above the user limit in amps; e.g. with
        /// UserCurrentLimit 1.5, a request of 1.6 is cancelled. During Initialise the check is
        /// skipped, so the instrument's own value is accepted.
        /// </summary>
        private void Param_ValidatingSetPoint(object sender, Parameter.ValidatingSetPointEventArgs e)
        {
            if (!m_bIgnoreSetPointChange)
            {
                e.Cancel = (e.Value < 0.0 || e.Value > m_Settings.UserCurrentLimit);
            }
        }

        
        /// <summary>
        /// Invoked when a parameter changes its set point
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception has been logged so that appropriate information is available to the user.")]
        private void Param_SetPointChanged(object sender, EventArgs e)
        {
            Parameter param = (Parameter)sender;

            // While disconnected or during Initialise, the value is only recorded and marked
            // reached at once.
            if (!m_bIsConnected || m_bIgnoreSetPointChange)
            {
                param.SetPointHasNowBeenReached();
                return;
            }

            try
            {
                lock (m_CommsLock)
                {
                    // Only Constant mode sends the value. In Off or External mode it is stored,
                    // and the LedMode handler applies it when the mode later switches to Constant.
                    if(m_Settings.LedMode == DsscDevices.ELedMode.Constant)
                    {
                        m_DC2100.ConstantCurrent(ToCounts(param.SetPoint));
                    }
                }

                // Not reached on failure, so the set point stays pending while the exception
                // propagates.
                param.SetPointHasNowBeenReached();
            }
            catch (Exception ex)
            {
                Console.WriteLine("DC2100Device SetPointChanged: {0}", ex.Message);
                // Re-reads the instrument so settings and the parameter reflect its real state
                // after a partial failure, suppressing any further error, and then rethrows the
                // original.
                Initialise(true);
                throw;
            }
        }

        /// <summary>
        /// Invoked when a setting changes
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception has been logged so that appropriate information is available to the user.")]
        private void Settings_SettingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!m_bIsConnected)
            {
                return;
            }


            try
            {
                lock (m_CommsLock)
                {
                    // Only LedMode and UserCurrentLimit reach the instrument; changes to other
                    // properties send nothing.
                    if (e.PropertyName == "LedMode")
                    {
                        switch (m_Settings.LedMode)
                        {
                            case DsscDevices.ELedMode.Off:
                                m_DC2100.LedOff();
                                break;
                            case DsscDevices.ELedMode.Constant:
                                {
                                    Parameter param = m_Parameters[0];
                                    // Uses the stored set point, so a current chosen while the LED
                                    // was off or external takes effect now.
                                    m_DC2100.ConstantCurrent(ToCounts(param.SetPoint));
                                }
                                break;
                            case DsscDevices.ELedMode.External:
                                m_DC2100.ExternalControl();
                                break;
                        }
                    }

                    if (e.PropertyName == "UserCurrentLimit")
                    {
                        // E.g. a limit of 1.5 A is sent as "L 1500".
                        m_DC2100.SetUserCurrentLimit(ToCounts(m_Settings.UserCurrentLimit));
                    }

                  
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DC2100Device SettingChanged: {0}", ex.Message);
                Initialise(true);
                throw;
            }
        }

        #region Unit Conversion Methods

        /// <summary>
        /// Converts from EIS Software units (Amps) to Hardware units (CurrentCounts)
        /// </summary>
        public static int ToCounts(double value)
        {
            // Math.Round rounds half to even by default; e.g. 1.2 A gives 1200 and 0.0004 A gives
            // 0.
            return (int)Math.Round(value * COUNTS_PER_AMP);
        }

        /// <summary>
        /// Converts from Hardware units (Counts) to Software units (Amps)
        /// </summary>
        public static double FromCounts(int value)
        {
            // Dividing as double keeps fractions: 1500 gives 1.5 and 1 gives 0.001.
            return value / (double)COUNTS_PER_AMP;
        }

        #endregion
    }
}
