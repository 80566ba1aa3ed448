/*
 * Packs and unpacks an int token with three bit fields: format in bits 0 to 2, session priority in
 * bits 3 to 4 and session identifier in bits 5 to 10. One constructor decodes an existing token
 * and the other takes the fields directly. EncodedValue rebuilds the packed int on every read, and
 * bits above 10 are dropped on decode.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    sealed class UserDefinedToken
    {
        private const int FormatFieldMask = 7;
        private const int SessionPriorityFieldMask = 3;
        private const int SessionIdentifierFieldMask = 63;
        private const int FormatFieldOffset = 0;
        private const int SessionPriorityFieldOffset = 3;
        private const int SessionIdentifierFieldOffset = 5;

        public UserDefinedToken(int encodedToken)
        {
            Format = ExtractField(encodedToken, FormatFieldMask, FormatFieldOffset);
            SessionPriority = (SessionPriority) ExtractField(encodedToken, SessionPriorityFieldMask, SessionPriorityFieldOffset);
            SessionIdentifier = ExtractField(encodedToken, SessionIdentifierFieldMask, SessionIdentifierFieldOffset);
        }

        public UserDefinedToken(int format, SessionPriority sessionPriority, int sessionIdentifier)
        {
            Format = format;
            SessionPriority = sessionPriority;
            SessionIdentifier = sessionIdentifier;
        }

        private static int ExtractField(int encodedValue, int mask, int offset)
        {
            // Example: 43 is binary 101011, giving format 43 & 7 = 3, priority (43 & 24) >> 3 = 1
            // (LowPriority) and identifier (43 & 2016) >> 5 = 1.
            return (encodedValue & (mask << offset)) >> offset;
        }

        public int Format { get; }

        public SessionPriority SessionPriority { get; }

        public int SessionIdentifier { get; }

        public int EncodedValue => Encode();

        public override string ToString()
        {
            // Format and identifier print in hex and priority by enum name, so the token 43 shows
            // as "3 LowPriority 1".
            return string.Format("{0:X} {1} {2:X}", Format, SessionPriority, SessionIdentifier);
        }

        private int Encode()
        {
            // Each field is masked to its width before shifting, so no value spills into a
            // neighbouring field; Undefined (-1) packs as 3.
            var encodedFormat = Format & FormatFieldMask;
            var encodedSessionPriority = (((int)SessionPriority & SessionPriorityFieldMask) << SessionPriorityFieldOffset);
            var encodedSessionidentifier = ((SessionIdentifier & SessionIdentifierFieldMask) << SessionIdentifierFieldOffset);

            // The masked ranges never overlap, so OR acts as addition: format 3, LowPriority and
            // identifier 1 give 3 | 8 | 32 = 43.
            return encodedFormat | encodedSessionPriority | encodedSessionidentifier;
        }
    }
}
