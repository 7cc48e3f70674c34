using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// The base class of a device's settings. Each setting raises ValidatingSetting before it
    /// changes and SettingChanged after, and the settings are saved and loaded as XML.
    /// </summary>
    public class Settings
    {
        #region Events

        /// <summary>
        /// Occurs after a setting has changed.
        /// </summary>
        public event PropertyChangedEventHandler SettingChanged;

        /// <summary>
        /// Occurs before a setting changes; a handler may cancel the change.
        /// </summary>
        public event EventHandler<ValidatingSettingEventArgs> ValidatingSetting;

        /// <summary>
        /// Raises the ValidatingSetting event.
        /// </summary>
        protected void OnValidatingSetting(ValidatingSettingEventArgs e)
        {
            if (ValidatingSetting != null)
            {
                ValidatingSetting(this, e);
            }
        }

        /// <summary>
        /// Raises the SettingChanged event.
        /// </summary>
        protected void OnSettingChanged(PropertyChangedEventArgs e)
        {
            if (SettingChanged != null)
            {
                SettingChanged(this, e);
            }
        }

        #endregion
        #region Serialisation

        /// <summary>
        /// Returns the settings as XML text.
        /// </summary>
        public static String Serialize(Settings settings)
        {
            XmlSerializer serializer = new XmlSerializer(settings.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, settings);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Makes a settings object of the given type from XML text made by Serialize.
        /// </summary>
        public static Settings Deserialize(Type settingsType, String xml)
        {
            XmlSerializer serializer = new XmlSerializer(settingsType);
            using (StringReader reader = new StringReader(xml))
            {
                return (Settings)serializer.Deserialize(reader);
            }
        }

        #endregion
    }
}
