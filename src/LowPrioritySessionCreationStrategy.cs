namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class LowPrioritySessionCreationStrategy : ISessionCreationStrategy
    {
        public SessionPriority SessionPriorityForUserDefinedToken => SessionPriority.LowPriority;

        /// <summary>
        /// Equal to SessionInformation.SfpSessionPriority, so a session created this way is never
        /// counted as higher priority than SFP.
        /// </summary>
        public int SessionPriorityForOptionString => -10001;
    }
}
