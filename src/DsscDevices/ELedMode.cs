namespace JalviRel.DsscDevices
{
    /// <summary>
    /// How an LED driver drives its LED. ModulationExternal is the zero value, so a new settings
    /// object holds the DefaultValue that its LedMode property declares.
    /// </summary>
    public enum ELedMode
    {
        ModulationExternal,
        Off,
        Constant,
        External
    }
}
