/*
 * Names one terminal both on its own and prefixed with its device; both names are built once in
 * the constructor.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal class Terminal
    {
        public string FullyQualifiedName
        {
            get
            {
                return _fullyQualifiedName;
            }
        }
        public string UnqualifiedName
        {
            get
            {
                return _unqualifiedName;
            }
        }

        public Terminal(string device, string term)
        {
            // For example, device "Dev1" and terminal "PFI0" give "/Dev1/PFI0". A null part
            // concatenates as an empty string.
            _fullyQualifiedName = "/" + device + "/" + term;
            _unqualifiedName = term;
        }

        private string _fullyQualifiedName;
        private string _unqualifiedName;
    }
}
