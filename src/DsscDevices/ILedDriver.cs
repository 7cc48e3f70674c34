namespace JalviRel.DsscDevices
{
    /// <summary>
    /// A device that drives an LED.
    /// </summary>
    public interface ILedDriver
    {
        /// <summary>
        /// The LED driver's settings
        /// </summary>
        ILedDriverSettings Settings { get; }
    }
}
