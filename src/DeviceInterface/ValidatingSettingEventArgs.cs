using System;
using System.ComponentModel;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// The data of Settings.ValidatingSetting: the setting about to change and its new value.
    /// Setting Cancel rejects the new value.
    /// </summary>
    public class ValidatingSettingEventArgs : CancelEventArgs
    {
        private String m_sPropertyName;
        private Object m_Value;

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ValidatingSettingEventArgs(String propertyName, Object value)
        {
            m_sPropertyName = propertyName;
            m_Value = value;
        }

        #endregion
        #region Properties

        /// <summary>
        /// The name of the setting about to change
        /// </summary>
        public String PropertyName
        {
            get { return m_sPropertyName; }
        }

        /// <summary>
        /// The new value, boxed for value types
        /// </summary>
        public Object Value
        {
            get { return m_Value; }
        }

        #endregion
    }
}
