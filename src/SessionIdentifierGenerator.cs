namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Generates a unique session identifier for a device session with a driver.
    /// </summary>
    internal sealed class SessionIdentifierGenerator
    {
        /// <summary>
        /// A single process-wide instance, so identifiers are unique only within one process.
        /// </summary>
        private static readonly SessionIdentifierGenerator _instance = new SessionIdentifierGenerator(); //singleton
        private int _identifier;
        private readonly object _instanceLock;

        /// <summary>
        /// Initializes the private unique instance of the session identifier generator.
        /// </summary>
        private SessionIdentifierGenerator()
        {
            _instanceLock = new object();
            lock (_instanceLock)
            {
                _identifier = 0;
            }
        }

        /// <summary>
        /// Public member to obtain the private instance of the session identifier generator
        /// </summary>
        public static SessionIdentifierGenerator Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Public member to get the unique session identifier.
        /// </summary>
        public int GetUniqueIdentifier()
        {
            // The lock makes concurrent callers get distinct values; the first value is 1, so 0 is
            // never issued.
            lock (_instanceLock)
            {
                // Wraps to negative values after int.MaxValue because the default context is
                // unchecked.
                _identifier += 1; //increment
                return _identifier;
            }
        }
    }
}
