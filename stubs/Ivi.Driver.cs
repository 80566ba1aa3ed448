// Stand-in for the IVI driver library's IVI-C exception (Ivi.Driver): an exception that carries the
// driver's error code.
using System;

namespace Ivi.Driver
{
    public class IviCDriverException : Exception
    {
        public IviCDriverException(string message, int errorCode, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
