namespace JalviRel.DsscDevices
{
    /// <summary>
    /// The settings that every LED driver has.
    /// </summary>
    public interface ILedDriverSettings
    {
        /// <summary>
        /// How the LED is driven
        /// </summary>
        ELedMode LedMode { get; set; }

        /// <summary>
        /// The maximum current to be applied to the LED (A)
        /// </summary>
        double UserCurrentLimit { get; set; }
    }
}
