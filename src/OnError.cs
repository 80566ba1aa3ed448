namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// The signature of a callback function to handle an NIErrStatus error.
    /// </summary>
    /// <param name="status">The NIErrStatus passed to the handler</param>
    internal delegate void OnError(NIErrStatus status);
}
