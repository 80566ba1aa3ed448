/*
 * Stores a session identifier and returns it boxed and cast to TValueType, which throws
 * InvalidCastException for types such as long or string.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class SessionParameters : ISessionParameters
    {
        private readonly int _sessionIdentifier;

        public SessionParameters(int sessionIdentifier)
        {
            _sessionIdentifier = sessionIdentifier;
        }

        public TValueType GetSessionIdentifier<TValueType>()
        {
            return (TValueType)(object)_sessionIdentifier;
        }
    }
}
