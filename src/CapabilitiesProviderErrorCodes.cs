namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    static class CapabilitiesProviderErrorCodes
    {
        /// <summary>
        /// Returned from CapabilitiesProviderSessionCreationStrategy.CheckCapabilitiesProviderErrorAndGetDetailStringForWarn()
        /// Indicates an out of memory error happened when allocating string for error message of the original UDD error when warning user
        /// </summary>
        public const int CapabilitiesProviderMemroyFullError = -52000;

        /// <summary>
        /// Returned from CapabilitiesProviderSessionCreationStrategy.CheckCapabilitiesProviderErrorAndGetDetailStringForWarn()
        /// Indicates invaild error information is passed into argument erros
        /// </summary>
        public const int CapabilitiesProviderInvalidParameterError = -52005;
    }
}
