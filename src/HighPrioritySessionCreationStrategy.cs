namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class HighPrioritySessionCreationStrategy : ISessionCreationStrategy
    {
        public SessionPriority SessionPriorityForUserDefinedToken => SessionPriority.HighPriority;

        /// <summary>
        /// The option-string priority sits one above the low-priority value, SfpSessionPriority.
        /// </summary>
        public int SessionPriorityForOptionString => SessionInformation.HigherSessionPriorityThanSfp;
    }
}
