using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// An error that the device itself reported in reply to a command.
    /// </summary>
    public class DeviceErrorException : Exception
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceErrorException(String message)
            : base(message)
        {
        }

        #endregion
    }
}
