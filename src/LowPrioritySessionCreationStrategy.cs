namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class LowPrioritySessionCreationStrategy : ISessionCreationStrategy
    {
        public SessionPriority SessionPriorityForUserDefinedToken => SessionPriority.LowPriority;

        /// <summary>
        /// A session created this way is never counted as higher priority than SFP.
        /// </summary>
        public int SessionPriorityForOptionString => SessionInformation.SfpSessionPriority;
    }
}
