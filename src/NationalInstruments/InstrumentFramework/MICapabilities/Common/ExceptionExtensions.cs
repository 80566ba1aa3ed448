using System;
using Ivi.Driver;
using NationalInstruments.SystemApi;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common
{
    /// <summary>
    /// Helpers that find an IVI-C driver exception in an exception's InnerException chain.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Searches an arbitrary <see cref="Exception"/> for an <see cref="IviCDriverException"/> and its error code.
        /// </summary>
        /// <param name="e">The <see cref="Exception"/> to search.</param>
        /// <returns>The error code of the IVI-C error, or zero if not found.</returns>
        public static int GetErrorCodeFromException(this Exception e)
        {
            if (!e.TryGetIviCDriverException(out IviCDriverException? iviException))
            {
                return 0;
            }

            return iviException.ErrorCode;
        }

        /// <summary>
        /// Determines if an <see cref="Exception"/> is an <see cref="IviCDriverException"/>.
        /// </summary>
        /// <param name="e">The <see cref="Exception"/> to search.</param>
        /// <returns>True if the exception is an IVI-C exception.</returns>
        public static bool IsIviCDriverException(this Exception e)
        {
            return e.TryGetIviCDriverException(out _);
        }

        /// <summary>
        /// Attempts to get an IVI-C driver exception from an arbitrary exception. This method will iterate the exception
        /// and its inner exceptions until it can find an instance of <see cref="IviCDriverException"/>
        /// </summary>
        /// <param name="e">The exception to search.</param>
        /// <param name="iviException">The <see cref="IviCDriverException"/> if found, otherwise null.</param>
        /// <returns>True if an <see cref="IviCDriverException"/> was found within the exception.</returns>
        private static bool TryGetIviCDriverException(this Exception e, out IviCDriverException? iviException)
        {
            // The first IVI-C exception found from the outermost inward wins, so an outer IVI-C
            // code hides any nested one.
            if (e is IviCDriverException)
            {
                iviException = (IviCDriverException)e;
                return true;
            }

            if (e.InnerException != null)
            {
                return TryGetIviCDriverException(e.InnerException, out iviException);
            }

            iviException = null;
            return false;
        }
    }
}
