using System;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders
{
    /// <summary>
    /// Base abstraction for error information provider.
    /// </summary>
    public abstract class BaseErrorInformationProvider : IErrorInformationProvider
    {
        /// <summary>
        /// Notification identifier used for notification.
        /// </summary>
        public abstract NotificationIdentifier NotificationIdentifier { get; }

        /// <summary>
        /// Determines whether it can provide error information for the exception.
        /// </summary>
        /// <param name="exception">Exception to check</param>
        /// <returns>'True' if it can provide error information else 'False'</returns>
        public virtual bool CanProvideErrorInformation(Exception exception)
        {
            // Only the driver-exception check lives here, so derived providers that also match on
            // an error code must combine their test with this one rather than replace it.
            return ExceptionExtensions.IsIviCDriverException(exception);
        }

        /// <summary>
        /// Provides error code from the exception.
        /// </summary>
        /// <value>
        /// Error code
        /// </value>
        public int GetErrorCode(Exception exception)
        {
            // This method is not virtual, so every provider reports the code in the same way and
            // the code cannot be redefined per provider.
            return ExceptionExtensions.GetErrorCodeFromException(exception);
        }

        /// <summary>
        /// Gets the short description.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>Short description about the error</returns>
        public abstract string GetShortDescription(Exception exception);

        /// <summary>
        /// Gets the long description.
        /// </summary>
        /// <param name="exception">Exception to get the help provider about the error</param>
        /// <returns>Long description about the error</returns>
        public abstract string GetLongDescription(Exception exception);
    }
}
