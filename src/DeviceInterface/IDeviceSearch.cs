using System;
using System.Collections.Generic;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// Finds the devices of one kind and sets which one to use.
    /// </summary>
    public interface IDeviceSearch
    {
        /// <summary>
        /// The devices found: each address with its name
        /// </summary>
        IDictionary<String, String> Search();

        /// <summary>
        /// Sets the address of the device to use
        /// </summary>
        void SetAddress(String address);
    }
}
