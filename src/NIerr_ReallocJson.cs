namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// The signature of a function that allocates, grows or frees the json buffer of an NIError_Status.
    /// </summary>
    /// <param name="s">The status whose json buffer is changed</param>
    /// <param name="size">The requested size; 0 frees the buffer</param>
    /// <returns>returns true if the buffer has the requested size, otherwise false</returns>
    internal delegate bool NIerr_ReallocJson(ref NIError_Status s, uint size);
}
