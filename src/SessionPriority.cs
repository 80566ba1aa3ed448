/*
 * Three session priority values; only the two named priorities are non-negative.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    enum SessionPriority
    {
        Undefined = -1,
        HighPriority = 0,
        LowPriority = 1
    }
}
