/*
 * Supplies a fixed resource message for exceptions that pass IsIviCDriverException and carry the
 * single error code MxsStorageErrorCode. Both conditions must hold, so a driver exception with any
 * other code is not claimed here. The reported code still comes from the exception.
 */
using NationalInstruments.InstrumentFramework.Error;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    [ExportGenericErrorInformationProvider(1.5)]
    public sealed class MxsStorageErrorInformationProvider : IErrorInformationProvider
    {
        /// <summary>Error code to check for.</summary>
        public const int MxsStorageErrorCode = -201232;
        public NotificationIdentifier NotificationIdentifier => NotificationIdentifier.DriverExceptionCaught;

        public bool CanProvideErrorInformation(System.Exception exception)
        {
            // The code is extracted before the type test, so extraction runs even for exceptions
            // that are not driver exceptions.
            var errorCode = exception.GetErrorCodeFromException();
            return exception.IsIviCDriverException() && errorCode == MxsStorageErrorCode;
        }

        public int GetErrorCode(System.Exception exception)
        {
            return exception.GetErrorCodeFromException();
        }

        public string GetLongDescription(System.Exception exception)
        {
            // Both descriptions return the same resource text and ignore the exception message.
            return Strings.MxsStorageError;
        }

        public string GetShortDescription(System.Exception exception)
        {
            return Strings.MxsStorageError;
        }
    }
}
