namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class HighPrioritySessionCreationStrategy : ISessionCreationStrategy
    {
        public SessionPriority SessionPriorityForUserDefinedToken => SessionPriority.HighPriority;

        /// <summary>
        /// The option-string priority sits one above the low-priority value of -10001, which is the
        /// value SessionInformation names SfpSessionPriority.
        /// </summary>
        public int SessionPriorityForOptionString => -10000;
    }
}
