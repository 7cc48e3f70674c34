using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// An error whose message is meant to be shown to the user as it is.
    /// </summary>
    public class DeviceUserMsgException : Exception
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceUserMsgException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceUserMsgException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
