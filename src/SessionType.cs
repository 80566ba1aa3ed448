namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// The kind of driver session kept for a source. StandardCompilance is never stored: it asks
    /// for the high-speed session if there is one, else the low-speed one.
    /// </summary>
    internal enum SessionType
    {
        HighSpeed,
        LowSpeed,
        StandardCompilance
    }
}
