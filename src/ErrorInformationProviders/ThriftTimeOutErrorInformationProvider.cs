/*
 * Supplies a fixed resource message for exceptions that pass IsIviCDriverException and carry
 * exactly ThriftTimeOutErrorCode. Both conditions must hold, so driver exceptions with other codes
 * are left to other providers. The reported code is still read from the exception itself.
 */
using NationalInstruments.InstrumentFramework.Error;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    [ExportGenericErrorInformationProvider(1.5)]
    public sealed class ThriftTimeOutErrorInformationProvider : IErrorInformationProvider
    {
        /// <summary>Error code to check for.</summary>
        public const int ThriftTimeOutErrorCode = -1074097833;
        public NotificationIdentifier NotificationIdentifier => NotificationIdentifier.DriverExceptionCaught;

        public bool CanProvideErrorInformation(System.Exception exception)
        {
            // Extraction happens before the type test, so it runs for every exception passed in.
            var errorCode = exception.GetErrorCodeFromException();
            return exception.IsIviCDriverException() && errorCode == ThriftTimeOutErrorCode;
        }

        public int GetErrorCode(System.Exception exception)
        {
            return exception.GetErrorCodeFromException();
        }

        public string GetLongDescription(System.Exception exception)
        {
            // Short and long descriptions are the same resource text, independent of the exception
            // message.
            return Strings.ThriftTimeOutError;
        }

        public string GetShortDescription(System.Exception exception)
        {
            return Strings.ThriftTimeOutError;
        }
    }
}
