using System;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    /// <summary>
    /// This help provider returns description for  thrift time out error
    /// if the TimeoutException occurs when trying to generate a referece to an assembly.
    /// </summary>
    public class BaseThriftTimeOutErrorInformationProvider : BaseErrorInformationProvider
    {
        /// <summary>
        /// <see cref="BaseErrorInformationProvider.NotificationIdentifier"/>
        /// </summary>
        public override NotificationIdentifier NotificationIdentifier => NotificationIdentifier.ConfigureIviCorMode;

        /// <summary>
        /// The negative value is an exact match target, and it must stay within the int range used
        /// by the error-code reader.
        /// </summary>
        private const int ThriftTimeOutErrorCode = -1074097833;

        /// <summary>
        /// Determines whether the exception is related to thrift timeout error.
        /// </summary>
        /// <param name="exception">Exception used to check whether it contains the result that may have occurred</param>
        public override bool CanProvideErrorInformation(Exception exception)
        {
            // The code is read before the driver-exception test, and it only matters if that test
            // passes, so a matching code alone does not select this provider.
            var errorCode = ExceptionExtensions.GetErrorCodeFromException(exception);
            // Both the driver-exception test and the exact code match must pass. Any other code
            // from the same driver is left to other providers.
            return base.CanProvideErrorInformation(exception) && (errorCode == ThriftTimeOutErrorCode);
        }

        /// <summary>
        /// Gets the long help describing the cause of the error.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>
        /// A long description of the thrift time out error
        /// </returns>
        public override string GetLongDescription(Exception exception)
        {
            // The long description shares its resource string with the short one, so the two
            // always show the same wording.
            return Strings.ThriftTimeOutError;
        }

        /// <summary>
        /// Gets the short help describing the cause of the error.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>
        /// A short description of the thrift time out error
        /// </returns>
        public override string GetShortDescription(Exception exception)
        {
            // The exception is ignored, so every timeout gets the same text.
            return Strings.ThriftTimeOutError;
        }
    }
}
