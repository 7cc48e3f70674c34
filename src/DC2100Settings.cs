/*
 * Holds the DC2100 LED driver configuration as properties laid out for a property grid and for XML
 * storage, each backed by a private field with an initial value. Every setter follows one
 * sequence: BeforePropertySet offers the new value through OnValidatingSetting and throws if a
 * handler cancels, the field is then stored, and AfterPropertySet raises OnSettingChanged with the
 * property name. The communications and LED-control values have public setters and no XmlIgnore,
 * so XmlSerializer writes them. The driver and LED information carry XmlIgnore and internal
 * setters, so only code in this assembly fills them.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using JalviRel.DsscDevices;
using JalviRel.DeviceInterface;
namespace JalviRel.DeviceInterface.ThorLabs
{
    /// <summary>
    /// Settings for the ThorLabs LED Driver
    /// </summary>
    public class DC2100Settings : Settings, ILedDriverSettings
    {
        #region Comms

        /// <summary>
        /// Starts at 1, equal to its DefaultValue attribute, so XmlSerializer leaves it out of the
        /// saved XML until another port is chosen.
        /// </summary>
        private int m_nCommPort = 1;

        /// <summary>
        /// The serial (COM) port number
        /// </summary>
        [System.ComponentModel.Category("Communications")]
        [DisplayName("1. Comm Port"), Description("The COM port number the device is connected to." + "\r\n" +
         "1 to 256."), Browsable(true)]
        [DefaultValue(1)]
        public int CommPort
        {
            get { return m_nCommPort; }
            set
            {
                // This string must match the property name, because it is what validation handlers
                // and change listeners receive. Renaming the property without updating it leaves
                // them keyed to the old name.
                string name = "CommPort";
                // Runs before the assignment, so a cancelled validation throws and m_nCommPort
                // keeps its previous value. The 1 to 256 range in the description is not checked
                // here, so any limit has to come from a validation handler.
                this.BeforePropertySet(value, name);
                m_nCommPort = value;
                // Raised only after the field holds the new value, so listeners that read CommPort
                // see the new port.
                this.AfterPropertySet(name);
            }
        }
        #endregion
        #region LED Settings
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value. The DefaultValue attribute on
        /// the property does not assign anything.
        /// </summary>
        private ELedMode m_ELedMode;
        /// <summary>
        /// The mode of operation for the LED (i.e. External, Internal etc)
        /// </summary>
        [System.ComponentModel.Category("LED Control")]
        [System.ComponentModel.Description("The Mode of opperation for the LED"), System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DisplayName("1. LED Mode"), System.ComponentModel.DefaultValue(ELedMode.ModulationExternal)]
        public ELedMode LedMode
        {
            get { return m_ELedMode; }
            set
            {
                string name = "LedMode";
                // The enum value is boxed to Object here, as for every value-typed setting, so
                // handlers receive it uncast.
                this.BeforePropertySet(value, name);
                m_ELedMode = value;
                this.AfterPropertySet(name);
            }
        }

        /// <summary>
        /// Has a public setter and no XmlIgnore, so this limit is saved with the settings. A value
        /// of 1.0 equals its DefaultValue and is then omitted from the XML.
        /// </summary>
        private double m_nUserCurrentLimit = 1.0;
        /// <summary>
        /// The maximum current to be applied to the LED (A)
        /// </summary>
        [System.ComponentModel.Category("LED Control")]
        [System.ComponentModel.Description("The Maximum Current to be applied to the LED (A)")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DisplayName("2. User LED Current Limit")]
        [System.ComponentModel.DefaultValue(1.0)]
        public double UserCurrentLimit
        {
            get { return m_nUserCurrentLimit; }
            set
            {
                string name = "UserCurrentLimit";
                this.BeforePropertySet(value, name);
                m_nUserCurrentLimit = value;
                this.AfterPropertySet(name);
            }
        }

        /// <summary>
        /// A ratio in amps per volt: with 0.2, a 1 V external signal stands for 0.2 A and a 2.5 V
        /// signal for 0.5 A.
        /// </summary>
        private double m_nExternalAmpsPerVolt = 0.2;
        /// <summary>
        /// Gets or sets the LED current (A) generated when the External signal is 1 V.
        /// </summary>
        [System.ComponentModel.Category("LED Control")]
        [System.ComponentModel.Description("The LED current (A) generated when the External signal is 1 V.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DisplayName("3. External Amps per Volt")]
        [System.ComponentModel.DefaultValue(0.2)]
        [XmlIgnore]
        public Double ExternalAmpsPerVolt
        {
            get { return m_nExternalAmpsPerVolt; }
            // With an internal setter and XmlIgnore, this value is not persisted and can only be
            // written inside this assembly. It still goes through the same validate, store and
            // notify sequence as the public settings.
            internal set
            {
                string name = "ExternalAmpsPerVolt";
                this.BeforePropertySet(value, name);
                m_nExternalAmpsPerVolt = value;
                this.AfterPropertySet(name);
            }
        }

        #endregion

        #region Driver Info
        /// <summary>
        /// Empty until assembly code sets it. XmlIgnore keeps it out of saved settings, so it must
        /// be filled again after settings are loaded.
        /// </summary>
        private string m_sModel = "";
        /// <summary>
        /// The Model of the LED driver
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Category("LED Driver")]
        [Browsable(true)]
        [DisplayName("1. Model"), Description("The Model of the LED driver")]
        public String Model
        {
            get { return m_sModel; }
            internal set
            {
                string name = "Model";
                this.BeforePropertySet(value, name);
                m_sModel = value;
                this.AfterPropertySet(name);
            }
        }

        private string m_sSerialNumber = "";
        /// <summary>
        /// The Serial Number of the LED driver
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Category("LED Driver")]
        [Browsable(true)]
        [DisplayName("2. Serial Number"), Description("The Serial Number of the LED driver")]
        public String SerialNumber
        {
            get { return m_sSerialNumber; }
            internal set
            {
                string name = "SerialNumber";
                this.BeforePropertySet(value, name);
                m_sSerialNumber = value;
                this.AfterPropertySet(name);
            }
        }

        /// <summary>
        /// Starts at DateTime.MaxValue until the internal setter assigns a date.
        /// </summary>
        private DateTime m_CalibrationDate = DateTime.MaxValue;
        /// <summary>
        /// The Calibration Date of the LED driver
        /// </summary>
        [System.ComponentModel.Category("LED Driver")]
        [XmlIgnore]
        [Browsable(true)]
        [DisplayName("3. Calibration Date"), Description("The Calibration Date of the LED driver")]
        public DateTime CalibrationDate
        {
            get { return m_CalibrationDate; }
            internal set
            {
                string name = "CalibrationDate";
                this.BeforePropertySet(value, name);
                m_CalibrationDate = value;
                this.AfterPropertySet(name);
            }
        }
        #endregion
        #region LED Info

        /// <summary>
        /// Held as a string rather than a number, so whatever text is assigned is shown unchanged
        /// under the nm label.
        /// </summary>
        private string m_sLedWavelength = "";
        /// <summary>
        /// The wavelength of the LED
        /// </summary>
        [System.ComponentModel.Category("LED Info")]
        [XmlIgnore]
        [Browsable(true)]
        [DisplayName("1. Wavelength (nm)"), Description("The Wavelength of the LED")]
        public String LedWavelength
        {
            get { return m_sLedWavelength; }
            internal set
            {
                string name = "LedWavelength";
                this.BeforePropertySet(value, name);
                m_sLedWavelength = value;
                this.AfterPropertySet(name);
            }
        }

        private string m_sLedModel = "";
        /// <summary>
        /// The Model of the LED
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Category("LED Info")]
        [Browsable(true)]
        [DisplayName("2. Model"), Description("The Model of the LED")]
        public String LedModel
        {
            get { return m_sLedModel; }
            internal set
            {
                string name = "LedModel";
                this.BeforePropertySet(value, name);
                m_sLedModel = value;
                this.AfterPropertySet(name);
            }
        }


        private string m_sLedSerialNumber = "";
        /// <summary>
        /// The Serial Number of the LED
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Category("LED Info")]
        [Browsable(true)]
        [DisplayName("3. Serial Number"), Description("The Serial Number of the LED")]
        public String LedSerialNumber
        {
            get { return m_sLedSerialNumber; }
            internal set
            {
                string name = "LedSerialNumber";
                this.BeforePropertySet(value, name);
                m_sLedSerialNumber = value;
                this.AfterPropertySet(name);
            }
        }

        /// <summary>
        /// Starts at 1.0, the same as the initial UserCurrentLimit. It is a separate value, and
        /// this class does not compare the two.
        /// </summary>
        private double m_nMaxCurrent = 1.0;
        /// <summary>
        /// The Maximum Current supported by the LED (A)
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Category("LED Info")]
        [Browsable(true)]
        [DisplayName("4. Max LED Current"), Description("The Maximum Current supported by the LED (A)")]
        [System.ComponentModel.DefaultValue(1.0)]
        public double MaxCurrent
        {
            get { return m_nMaxCurrent; }
            internal set
            {
                string name = "MaxCurrent";
                this.BeforePropertySet(value, name);
                m_nMaxCurrent = value;
                this.AfterPropertySet(name);
            }
        }

        #endregion
        #region Event handling

        /// <summary>
        /// Shared by every setter. It builds the event args from the property name and the new
        /// value, then passes them to the inherited OnValidatingSetting. If a handler sets Cancel,
        /// that becomes an ArgumentException naming the property, thrown before any field changes.
        /// </summary>
        private void BeforePropertySet(Object value, string sPropertyName)
        {
            ValidatingSettingEventArgs args = new ValidatingSettingEventArgs(sPropertyName, value);
            OnValidatingSetting(args);

            // Cancel is read only after OnValidatingSetting returns, so a handler must set it
            // before returning.
            if (args.Cancel)
            {
                throw new ArgumentException("This value is not valid for this setting", sPropertyName);
            }
        }

        /// <summary>
        /// Runs after the store, so OnSettingChanged is raised only for values that passed
        /// validation. A cancelled set throws first and raises nothing.
        /// </summary>
        private void AfterPropertySet(string sPropertyName)
        {
            OnSettingChanged(new System.ComponentModel.PropertyChangedEventArgs(sPropertyName));
        }
        #endregion
    }
}
