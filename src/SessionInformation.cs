/*
 * Parses one session entry of the driver's session-information JSON into read-only properties,
 * using a default for each missing field, and holds the key names and limits that
 * SessionInformationUtility uses to read the outer document. The token field depends on the format
 * version: version 1 reads a single userDefinedToken number, version 2 reads the first element of
 * the tokens array, and any other version throws ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class SessionInformation
    {
        #region Constructor

        /// <summary>
        /// formatVersion is read from the outer document, not from this entry, so every entry of
        /// one document uses the same token layout.
        /// </summary>
        public SessionInformation(string sessionInformation, uint formatVersion)
        {
            JsonParser jsonParser = new JsonParser(sessionInformation);

            SessionResourceName = jsonParser.TryGetValueForKeyOrDefault(ResourceNameProperty, NotChannelExpanded);
            ChannelNumbers = jsonParser.TryGetValueForKeyOrDefault(ChannelsProperty, new List<string>());
            UsesAllChannels = jsonParser.TryGetValueForKeyOrDefault(UsesAllChannelsProperty, false);
            ProcessId = jsonParser.TryGetValueForKeyOrDefault(ProcessIDProperty, 0u);
            SessionPriority = jsonParser.TryGetValueForKeyOrDefault(SessionPriorityProperty, 0);

            // Matched by name, ignoring case; a missing or unrecognized value becomes
            // AutoCloseBehavior.None.
            if (!Enum.TryParse(jsonParser.TryGetValueForKeyOrDefault(AutoCloseBehaviorProperty, AutoCloseBehavior.None.ToString()), true, out AutoCloseBehavior autoCloseBehavior))
            {
                autoCloseBehavior = AutoCloseBehavior.None;
            }

            this.AutoCloseBehavior = autoCloseBehavior;

            UserDefinedToken = TokenForFormatVersion(jsonParser, formatVersion);
        }

        #endregion

        #region SessionInformationConstants

        public const int CurrentFormatVersion = 2;

        public const string FormatVersionProperty = "formatVersion";

        public const string ResourceNameProperty = "resourceName";

        public const string SessionsProperty = "sessions";

        public const string ChannelsProperty = "channels";

        /// <summary>
        /// SessionInformationUtility uses this as its first buffer size and retries with the size
        /// the driver reports.
        /// </summary>
        public const int IviErrorMessageMaximumBufferSize = 256;

        public static readonly string NotChannelExpanded = string.Empty;

        /// <summary>
        /// If a document's value for this key exceeds CurrentFormatVersion,
        /// SessionInformationUtility throws NotSupportedException instead of parsing it.
        /// </summary>
        public const string OldestCompatibleFormatVersionProperty = "oldestCompatibleFormatVersion";

        public const string UsesAllChannelsProperty = "usesAllChannels";

        public const string ChannelSeparator = ",";

        public const int InsufficientBufferSizeErrorCode = -1074134954;

        /// <summary>
        /// These two values differ by one. SessionInformationUtility counts a session as high
        /// priority only when its token says HighPriority and its priority is above
        /// SfpSessionPriority, so the high-priority strategy's value passes and the low-priority
        /// one doesn't.
        /// </summary>
        public const int SfpSessionPriority = -10001;

        public const int HigherSessionPriorityThanSfp = -10000;

        private const string AutoCloseBehaviorProperty = "autoCloseBehavior";

        private const string ProcessIDProperty = "processID";

        private const string SessionPriorityProperty = "priority";

        // For Backward compatibility with DCPower's 17.6 release
        private const uint DCPower17Dot6Format = 1;
        private const uint InstrumentStudio2018Format = 2;

        #endregion

        #region Properties

        public string SessionResourceName { get; }

        public IEnumerable<string> ChannelNumbers { get; }

        public bool UsesAllChannels { get; }

        public AutoCloseBehavior AutoCloseBehavior { get; }

        public UserDefinedToken UserDefinedToken { get; }

        public uint ProcessId { get; }

        public int SessionPriority { get; }

        #endregion

        #region Private methods

        private static UserDefinedToken TokenForFormatVersion(IJsonParser sessionInformationParser, uint formatVersion)
        {
            string tokenKeyString = string.Empty;
            Func<string, int> tokenValueGetter = null;

            switch (formatVersion)
            {
                case DCPower17Dot6Format:
                    tokenKeyString = "userDefinedToken";
                    tokenValueGetter = key => (int)sessionInformationParser.GetValueForKey<uint>(key);
                    break;

                case InstrumentStudio2018Format:
                    tokenKeyString = "tokens";
                    // Only element 0 is read, and the uint is cast to int before the token is
                    // built.
                    tokenValueGetter = key => (int)sessionInformationParser.GetValueForKey<List<uint>>(key)[0];
                    break;

                default:
                    throw new ArgumentException($@"Unsupported SessionInfo formatVersion: '{formatVersion}'", FormatVersionProperty);
            }

            int tokenValue = tokenValueGetter.Invoke(tokenKeyString);
            return new UserDefinedToken(tokenValue);
        }
        #endregion
    }
}
