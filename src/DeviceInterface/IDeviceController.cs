using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// A device as the measurement program controls it: its settings, its parameters and its
    /// connection.
    /// </summary>
    public interface IDeviceController
    {
        /// <summary>
        /// The name of the device
        /// </summary>
        String Name { get; }

        /// <summary>
        /// What the device does
        /// </summary>
        String Description { get; }

        /// <summary>
        /// The settings object of the device
        /// </summary>
        Object Settings { get; }

        /// <summary>
        /// The settings as text, for saving and loading
        /// </summary>
        String SerialisedSettings { get; set; }

        /// <summary>
        /// The parameters that the device controls
        /// </summary>
        ParameterCollection Parameters { get; }

        /// <summary>
        /// Connects to the device
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnects from the device
        /// </summary>
        void Disconnect();

        /// <summary>
        /// True while connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Occurs when the device has a new set of values.
        /// </summary>
        event EventHandler NewValues;

        /// <summary>
        /// Occurs when the device has reached the new set point.
        /// </summary>
        event EventHandler SetPointReached;
    }
}
