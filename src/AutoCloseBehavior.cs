/*
 * Enumerates four auto-close modes, numbered from zero to three.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    enum AutoCloseBehavior
    {
        None = 0,
        Never = 1,
        FromSameProcess = 2,
        FromAnyProcess = 3
    }
}
