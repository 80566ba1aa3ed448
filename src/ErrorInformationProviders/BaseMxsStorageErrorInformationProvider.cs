using System;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    /// <summary>
    /// This help provider returns description for MXS Storage error
    /// if the Storage error occurs when trying to generate a referece to an assembly.
    /// </summary>
    public class BaseMxsStorageErrorInformationProvider : BaseErrorInformationProvider
    {
        /// <summary>
        /// <see cref="BaseErrorInformationProvider.NotificationIdentifier"/>
        /// </summary>
        public override NotificationIdentifier NotificationIdentifier => NotificationIdentifier.ConfigureIviCorMode;

        /// <summary>
        /// The expected code is compared for exact equality, so the value must match the code the
        /// driver reports, including its negative sign.
        /// </summary>
        private const int MxsStorageErrorCode = -201232;
        /// <summary>
        /// Determines whether the exception is related to MXS Storage error.
        /// </summary>
        /// <param name="exception">Exception to check whether it contains the result that may have occurred</param>
        public override bool CanProvideErrorInformation(Exception exception)
        {
            // The code is read before the base check runs, so it is read even when the exception
            // is not a driver exception. The result only counts when both tests pass.
            var errorCode = ExceptionExtensions.GetErrorCodeFromException(exception);
            // Both conditions must hold, so a matching number on a non-driver exception never
            // selects this provider.
            return base.CanProvideErrorInformation(exception) && (errorCode == MxsStorageErrorCode);
        }

        /// <summary>
        /// Gets the long help describing the cause of the error.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>
        /// A long description of the MxsStorage error
        /// </returns>
        public override string GetLongDescription(Exception exception)
        {
            // The long and short descriptions return the same resource string, so changing that
            // resource changes both texts.
            return Strings.MxsStorageError;
        }

        /// <summary>
        /// Gets the short help describing the cause of the error.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>
        /// A short description of the MxsStorage error
        /// </returns>
        public override string GetShortDescription(Exception exception)
        {
            // The exception is not used, so every matching failure gets the same short text.
            return Strings.MxsStorageError;
        }
    }
}
