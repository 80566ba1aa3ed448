/*
 * Exposes session priority as an enum for tokens and an int for option strings.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    interface ISessionCreationStrategy
    {
        SessionPriority SessionPriorityForUserDefinedToken { get; }

        int SessionPriorityForOptionString { get; }
    }
}
