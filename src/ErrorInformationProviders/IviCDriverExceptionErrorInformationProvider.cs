/*
 * Supplies error details for any exception that passes IsIviCDriverException, whatever its error
 * code. It reports the code extracted from the exception and uses the exception message for both
 * the short and long descriptions.
 */
using NationalInstruments.InstrumentFramework.Error;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    [ExportGenericErrorInformationProvider]
    public sealed class IviCDriverExceptionErrorInformationProvider : IErrorInformationProvider
    {
        public NotificationIdentifier NotificationIdentifier => NotificationIdentifier.DriverExceptionCaught;

        public bool CanProvideErrorInformation(System.Exception exception)
        {
            // Unlike the code-specific providers, this check ignores the error code, so it matches
            // every exception of this kind.
            return exception.IsIviCDriverException();
        }

        public int GetErrorCode(System.Exception exception)
        {
            return exception.GetErrorCodeFromException();
        }

        public string GetLongDescription(System.Exception exception)
        {
            return exception.Message;
        }

        public string GetShortDescription(System.Exception exception)
        {
            return exception.Message;
        }
    }
}
