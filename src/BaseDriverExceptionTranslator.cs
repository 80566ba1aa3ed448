using System;
using Ivi.Driver;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    using DriverNotificationIdentifier = NotificationIdentifier;

    /// <summary>
    /// Base translator class that is able to identify IVI-C exceptions across all drivers. Other driver-specific
    /// IVI drivers should inherit from <see cref="BaseDriverExceptionTranslator"/> as this base class is able to
    /// translate all IVI-C driver exceptions.
    /// </summary>
    internal abstract class BaseDriverExceptionTranslator : IExceptionTranslator
    {
        public TranslateErrorDelegate ErrorDelegate { get; protected set; }

        protected BaseDriverExceptionTranslator()
        {
            ErrorDelegate = new TranslateErrorDelegate(TranslateDriverException);
        }

        public virtual NotificationIdentifier NotificationIdentifier(Exception error)
        {
            return DriverNotificationIdentifier.DriverError;
        }

        /// <summary>
        /// Any IVI-C exception anywhere in the inner exception chain is translatable, whatever the
        /// derived driver says.
        /// </summary>
        public bool CanTranslate(Exception e) => IsIviCDriverException(e) || CanDriverTranslate(e);

        protected abstract bool CanDriverTranslate(Exception e);

        protected abstract bool TryTranslateDriverException(Exception e, string title, out IErrorInformation errorInformation);

        /// <summary>
        /// IVI-C Drivers typically nest IVI-C driver exceptions into an <see cref="AggregateException"/>. We also
        /// need to recurse through inner exceptions as well, since the IVI-C driver exception may be nested in
        /// an arbitrary exception.
        /// </summary>
        /// <param name="e">The thrown exception.</param>
        /// <returns>True if the exception, or an inner exception is an IVI-C driver exception.</returns>
        private static bool IsIviCDriverException(Exception e)
        {
            // Only the InnerException chain is walked; the inner exceptions of an
            // AggregateException other than the first are not searched.
            if (e is IviCDriverException)
            {
                return true;
            }

            if (e.InnerException != null)
            {
                return IsIviCDriverException(e.InnerException);
            }

            return false;
        }

        /// <summary>
        /// Derived translators get the first chance; otherwise the caller's title is kept with the
        /// exception's message and IVI-C error code.
        /// </summary>
        private IErrorInformation TranslateDriverException(Exception e, string title, IInstrumentInformation instrumentInformation)
        {
            if (TryTranslateDriverException(e, title, out IErrorInformation errorInformation))
            {
                return errorInformation;
            }

            // If the driver cannot provide a descriptive error, report the original title with the exception error message
            int errorCode = e.GetErrorCodeFromException();
            // The error code is 0 when no IVI-C exception is in the chain.
            return new ErrorInformation(title, e.Message, string.Empty, errorCode);
        }
    }
}
