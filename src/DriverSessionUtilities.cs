/*
 * Keeps driver sessions keyed by device server and source name, with at most one session per
 * SessionType under each key, and builds the option strings passed to the driver when creating
 * standalone, debug and simulated sessions. DriverSessionCollection owns a dictionary of
 * DriverSession objects and takes one lock in every method; each public method that accepts a
 * server replaces a null server with GrpcDeviceServerIdentifier.Default before building the key. A
 * query for SessionType.StandardCompilance is answered by a stored HighSpeed session first, then
 * LowSpeed. The option-string helpers split a model text into board type and model number with one
 * regex and fill fixed format templates.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Data structure representing a driver session.
    /// </summary>
    internal sealed class DriverSession<TDriverSessionType> where TDriverSessionType : class
    {
        /// <summary>
        /// Holds at most one session per type; the first session added for a type stays until that
        /// type is removed.
        /// </summary>
        private readonly IDictionary<SessionType, TDriverSessionType> _sessionForSessionType = new Dictionary<SessionType, TDriverSessionType>();
        private readonly string _sourceName;

        internal DriverSession(string sourceName)
        {
            _sourceName = sourceName;
        }

        public TDriverSessionType this[SessionType sessionType]
        {
            // Throws KeyNotFoundException when no session of that type is stored, which is why
            // GetSession calls SessionExistsForType before reading HighSpeed.
            get => _sessionForSessionType[sessionType];
        }

        public void AddSession(SessionType sessionType, TDriverSessionType session)
        {
            // A duplicate add is ignored instead of replacing the stored session or letting
            // Dictionary.Add throw.
            if (_sessionForSessionType.ContainsKey(sessionType))
            {
                return;
            }

            _sessionForSessionType.Add(sessionType, session);
        }

        public void RemoveSession(SessionType sessionType)
        {
            // Removing a type that isn't stored does nothing; the bool result is discarded.
            _ = _sessionForSessionType.Remove(sessionType);
        }

        public bool SessionExistsForType(SessionType sessionType)
        {
            return _sessionForSessionType.ContainsKey(sessionType);
        }

        /// <summary>
        /// DriverSessionCollection.RemoveSession uses this to drop the whole entry once its last
        /// session type is gone.
        /// </summary>
        public bool Any()
        {
            return _sessionForSessionType.Any();
        }
    }

    /// <summary>
    /// Collection object to consolidate driver sessions by source name, with session types specified per source name.
    /// </summary>
    internal sealed class DriverSessionCollection<TDriverSessionType> where TDriverSessionType : class
    {
        /// <summary>
        /// The key pairs the server with the source name, so the same source on two servers gets
        /// two separate DriverSession entries.
        /// </summary>
        private readonly Dictionary<(GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName), DriverSession<TDriverSessionType>> _sessionsForSourceName = new Dictionary<(GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName), DriverSession<TDriverSessionType>>();

        /// <summary>
        /// Monitor locks are reentrant, which lets Any and GetDictionaryForSessionType call
        /// ContainsSession and GetSession while they already hold this lock.
        /// </summary>
        private readonly object _collectionAccessLock = new object();

        public TDriverSessionType this[string sourceName]
        {
            // Uses the default server and the StandardCompilance rule: the HighSpeed session if
            // one is stored, otherwise LowSpeed, or null when the source has no entry.
            get => GetSession(sourceName, SessionType.StandardCompilance);
        }

        public TDriverSessionType this[string sourceName, SessionType sessionType]
        {
            // Same lookup on the default server, for an explicit session type.
            get => GetSession(sourceName, sessionType);
        }

        /// <summary>
        /// Gets the session based on session type
        /// </summary>
        /// <param name="serverIdentifier">The device server identifier to create the session with. Default to local.</param>
        /// <param name="sourceName">The source that the session is created for.</param>
        /// <param name="sessionType">The session type.</param>
        public TDriverSessionType this[GrpcDeviceServerIdentifier serverIdentifier, string sourceName, SessionType sessionType]
        {
            get => GetSession(sourceName, sessionType, serverIdentifier);
        }

        public void AddSession(string sourceName, SessionType sessionType, TDriverSessionType session, GrpcDeviceServerIdentifier serverIdentifier = null)
        {
            // A null server means the default one, so an add without a server and a later lookup
            // without one meet on the same key.
            serverIdentifier ??= GrpcDeviceServerIdentifier.Default;
            lock (_collectionAccessLock)
            {
                (GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName) key = (serverIdentifier, sourceName);
                // The per-source entry is created on first use; later adds of other types for the
                // same key reuse it.
                if (!_sessionsForSourceName.TryGetValue(key, out DriverSession<TDriverSessionType> sessionForSourceAndType))
                {
                    sessionForSourceAndType = new DriverSession<TDriverSessionType>(sourceName);
                    _sessionsForSourceName.Add(key, sessionForSourceAndType);
                }

                // If this key already holds a session of this type, DriverSession.AddSession
                // ignores the new one.
                sessionForSourceAndType.AddSession(sessionType, session);
            }
        }

        public void RemoveSession(string sourceName, SessionType sessionType, GrpcDeviceServerIdentifier serverIdentifier = null)
        {
            serverIdentifier ??= GrpcDeviceServerIdentifier.Default;
            lock (_collectionAccessLock)
            {
                (GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName) key = (serverIdentifier, sourceName);
                if (!_sessionsForSourceName.TryGetValue(key, out DriverSession<TDriverSessionType> sessionForSourceAndType))
                {
                    // An unknown key has nothing to remove.
                    return;
                }

                sessionForSourceAndType.RemoveSession(sessionType);

                // Dropping empty entries keeps the key set limited to sources that still hold at
                // least one session, and Any and GetDictionaryForSessionType iterate that key set.
                if (!sessionForSourceAndType.Any())
                {
                    _ = _sessionsForSourceName.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes every session type for the source on the given server in one step; nothing is
        /// called on the removed session objects.
        /// </summary>
        public void Clear(string sourceName, GrpcDeviceServerIdentifier serverIdentifier = null)
        {
            serverIdentifier ??= GrpcDeviceServerIdentifier.Default;
            lock (_collectionAccessLock)
            {
                (GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName) key = (serverIdentifier, sourceName);
                if (!_sessionsForSourceName.ContainsKey(key))
                {
                    return;
                }

                _ = _sessionsForSourceName.Remove(key);
            }
        }

        public bool Any(SessionType sessionType)
        {
            lock (_collectionAccessLock)
            {
                // Each key is checked against its own server, so a match on any server counts; for
                // StandardCompilance, an entry holding HighSpeed or LowSpeed matches.
                return _sessionsForSourceName.Keys.Any(key => ContainsSession(key.SourceName, sessionType, key.DeviceServerIdentifier));
            }
        }

        /// <summary>
        /// Keys pair the server with the source name, so one source with sessions on two servers
        /// gives an entry for each.
        /// </summary>
        public IReadOnlyDictionary<(GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName), TDriverSessionType> GetDictionaryForSessionType(SessionType sessionType)
        {
            lock (_collectionAccessLock)
            {
                // The dictionary is built fresh under the lock, so the caller gets a snapshot that
                // later adds or removes don't change. Example: source A on the default server
                // holding HighSpeed and LowSpeed, queried with StandardCompilance, gives one entry
                // (Default, A) mapped to the HighSpeed session.
                var returnCollection = new Dictionary<(GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName), TDriverSessionType>();

                foreach (var sessionsForSource in _sessionsForSourceName)
                {
                    if (ContainsSession(sessionsForSource.Key.SourceName, sessionType, sessionsForSource.Key.DeviceServerIdentifier))
                    {
                        TDriverSessionType retrievedSession = GetSession(sessionsForSource.Key.SourceName, sessionType, sessionsForSource.Key.DeviceServerIdentifier);
                        returnCollection.Add(sessionsForSource.Key, retrievedSession);
                    }
                }

                return returnCollection;
            }
        }

        public bool ContainsSession(string sourceName, SessionType sessionType, GrpcDeviceServerIdentifier serverIdentifier = null)
        {
            serverIdentifier ??= GrpcDeviceServerIdentifier.Default;
            lock (_collectionAccessLock)
            {
                (GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName) key = (serverIdentifier, sourceName);
                if (!_sessionsForSourceName.TryGetValue(key, out DriverSession<TDriverSessionType> sessionForSourceAndType))
                {
                    return false;
                }

                // StandardCompilance is not looked up as its own key; either speed-specific
                // session satisfies it.
                if (sessionType == SessionType.StandardCompilance)
                {
                    return sessionForSourceAndType.SessionExistsForType(SessionType.HighSpeed) ||
                           sessionForSourceAndType.SessionExistsForType(SessionType.LowSpeed);
                }

                return sessionForSourceAndType.SessionExistsForType(sessionType);
            }
        }

        private TDriverSessionType GetSession(string sourceName, SessionType sessionType, GrpcDeviceServerIdentifier serverIdentifier = null)
        {
            serverIdentifier ??= GrpcDeviceServerIdentifier.Default;
            lock (_collectionAccessLock)
            {
                (GrpcDeviceServerIdentifier DeviceServerIdentifier, string SourceName) key = (serverIdentifier, sourceName);
                if (!_sessionsForSourceName.TryGetValue(key, out DriverSession<TDriverSessionType> sessionForSourceAndType))
                {
                    // With the class constraint on TDriverSessionType, default here is null.
                    return default;
                }

                if (sessionType == SessionType.StandardCompilance)
                {
                    // If we're asking for a session whose type doesn't matter, if we have a high speed session, return it. Otherwise return the low speed session.
                    if (sessionForSourceAndType.SessionExistsForType(SessionType.HighSpeed))
                    {
                        return sessionForSourceAndType[SessionType.HighSpeed];
                    }

                    return sessionForSourceAndType[SessionType.LowSpeed];
                }

                return sessionForSourceAndType[sessionType];
            }
        }
    }

    /// <summary>
    /// Utility class for creating driver session option strings.
    /// </summary>
    internal sealed class DriverSessionOptionStringCreationUtility
    {
        /// <summary>
        /// In these templates {0} is the strategy's option-string priority, {1} the token's encoded
        /// value, and {2} the bitfile or the channels; the channel template writes Channels first
        /// in the text but still takes it as argument {2}.
        /// </summary>
        private const string StandaloneSessionOptionString = "DriverSetup=AutoCloseBehavior:AnyProcess;Priority:{0};Token0:{1}";
        private const string StandaloneSessionOptionStringWithCustomBitfile = "DriverSetup=AutoCloseBehavior:AnyProcess;Priority:{0};Token0:{1};Bitfile:{2}";
        private const string StandaloneSessionOptionStringWithChannel = "DriverSetup=Channels:{2};AutoCloseBehavior:AnyProcess;Priority:{0};Token0:{1}";

        private const string DebugOptionString = "DriverSetup=DebugSession:1";

        /// <summary>
        /// The simulated templates nest: one of the DriverSetup templates below fills {0} here.
        /// When the regex fails, model and board type are null, and string.Format writes them as
        /// empty text, e.g. Model:; BoardType:.
        /// </summary>
        private const string SimulatedSessionOptionString = "Simulate=1, DriverSetup={0}";

        private const string SimulatedSessionDriverSetupString = "Model:{0}; BoardType:{1}";

        private const string SimulatedSessionDriverSetupStringWithMemorySize = "Model:{0}; BoardType:{1}; MemorySize:{2}";

        private const string SimulatedSessionDriverSetupStringWithChannel = "Model:{0}; Channels:{1}; BoardType:{2}";

        private const string SimulatedSessionDriverSetupStringNoBoardType = "Model:{0}";

        private const string SimulatedSessionDriverSetupStringWithAdditionalSetup = "Model:{0};{1}";

        private const string SimulatedSessionDriverSetupStringWithResourceName = "ResourceName:{0}; Model:{1}; BoardType:{2}";

        /// <summary>
        /// BoardType lazily takes letters up to the first hyphen that lets the match succeed, and
        /// ModelNumber greedily takes letters, digits, spaces, parentheses and further hyphens. For
        /// Ab-12 (x) the groups are Ab and 12 (x).
        /// </summary>
        private const string RegexSearchPatternForBoardTypeAndModelName = @"(?<BoardType>[a-zA-Z]*?)-(?<ModelNumber>[a-zA-Z0-9 ()-]*)";

        /// <summary>
        /// Get the Option String to create a standalone session, i.e. one which does not load a warp compiler.
        /// </summary>
        public static string GetOptionStringForStandaloneSession(int sessionIdentifier, ISessionCreationStrategy sessionCreationStrategy)
        {
            // The priority appears twice, inside the token and as the Priority field, and the
            // strategy supplies both values; the token's EncodedValue becomes Token0.
            var userDefinedToken = new UserDefinedToken(1, sessionCreationStrategy.SessionPriorityForUserDefinedToken, sessionIdentifier);
            return string.Format(StandaloneSessionOptionString, sessionCreationStrategy.SessionPriorityForOptionString, userDefinedToken.EncodedValue.ToString());
        }

        public static string GetOptionStringForStandaloneSessionWithCustomBitfile(int sessionIdentifier, ISessionCreationStrategy sessionCreationStrategy, string customBitfile)
        {
            // The bitfile text is inserted as given, with no escaping of semicolons.
            var userDefinedToken = new UserDefinedToken(1, sessionCreationStrategy.SessionPriorityForUserDefinedToken, sessionIdentifier);
            return string.Format(StandaloneSessionOptionStringWithCustomBitfile, sessionCreationStrategy.SessionPriorityForOptionString, userDefinedToken.EncodedValue.ToString(), customBitfile);
        }

        public static string GetOptionStringForStandaloneSessionWithChannel(string channels, int sessionIdentifier, ISessionCreationStrategy sessionCreationStrategy)
        {
            var userDefinedToken = new UserDefinedToken(1, sessionCreationStrategy.SessionPriorityForUserDefinedToken, sessionIdentifier);
            return string.Format(StandaloneSessionOptionStringWithChannel, sessionCreationStrategy.SessionPriorityForOptionString, userDefinedToken.EncodedValue.ToString(), channels);
        }

        public static string GetOptionStringForDebugSession()
        {
            return DebugOptionString;
        }

        public static string GetOptionStringForSimulatedSession(string deviceModel)
        {
            GetDeviceModelAndBoardType(deviceModel, out string deviceModelNumber, out string boardType);
            // Example: Ab-12 gives Simulate=1, DriverSetup=Model:12; BoardType:Ab.
            var driverSetupOptionString = string.Format(SimulatedSessionDriverSetupString, deviceModelNumber, boardType);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        public static string GetOptionStringForSimulatedSessionWithMemorySize(string deviceModel, uint memorySize)
        {
            GetDeviceModelAndBoardType(deviceModel, out string deviceModelNumber, out string boardType);
            var driverSetupOptionString = string.Format(SimulatedSessionDriverSetupStringWithMemorySize, deviceModelNumber, boardType, memorySize);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        public static string GetOptionStringForSimulatedSessionWithChannel(string deviceModel, string channel)
        {
            GetDeviceModelAndBoardType(deviceModel, out string deviceModelNumber, out string boardType);
            // The argument order follows this template: model, then channel, then board type.
            var driverSetupOptionString = string.Format(SimulatedSessionDriverSetupStringWithChannel, deviceModelNumber, channel, boardType);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        public static string GetOptionStringForSimulatedSessionNoBoardType(string deviceModel)
        {
            GetDeviceModelAndBoardType(deviceModel, out string deviceModelNumber, out string boardType);
            // The board type is parsed but this template has no place for it.
            var driverSetupOptionString = string.Format(SimulatedSessionDriverSetupStringNoBoardType, deviceModelNumber);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        public static string GetOptionStringForSimulatedSessionWithAdditionalSetup(string deviceModel, string additionalSetup)
        {
            GetDeviceModelAndBoardType(deviceModel, out string deviceModelNumber, out string boardType);
            // A null or empty additionalSetup falls back to the model-only form, so no trailing
            // semicolon is written.
            var driverSetupOptionString = string.IsNullOrEmpty(additionalSetup) ? string.Format(SimulatedSessionDriverSetupStringNoBoardType, deviceModelNumber) : string.Format(SimulatedSessionDriverSetupStringWithAdditionalSetup, deviceModelNumber, additionalSetup);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        public static string GetOptionStringForSimulatedSessionWithResourceNames(IEnumerable<string> resourceNames, IEnumerable<string> deviceModels)
        {
            var driverSetupOptionStrings = new List<string>();
            // Zip pairs names and models by position and stops at the shorter sequence, so any
            // extra names or models are ignored.
            foreach (var combinedList in resourceNames.Zip(deviceModels, (ResourceName, Model) => new { ResourceName, Model }))
            {
                GetDeviceModelAndBoardType(combinedList.Model, out string deviceModelNumber, out string boardType);
                driverSetupOptionStrings.Add(string.Format(SimulatedSessionDriverSetupStringWithResourceName, combinedList.ResourceName, deviceModelNumber, boardType));
            }

            // The per-device setups are joined with &, e.g. ResourceName:R1; Model:12;
            // BoardType:Ab&ResourceName:R2; Model:7; BoardType:Cd.
            var driverSetupOptionString = string.Join("&", driverSetupOptionStrings);
            return string.Format(SimulatedSessionOptionString, driverSetupOptionString);
        }

        private static void GetDeviceModelAndBoardType(string deviceModel, out string deviceModelNumber, out string boardType)
        {
            var pattern = new Regex(RegexSearchPatternForBoardTypeAndModelName);
            // Match returns the first occurrence anywhere in the text, so leading characters that
            // can't start a match are skipped; a model with no hyphen fails, and both outputs
            // become null.
            Match foundPattern = pattern.Match(deviceModel);
            if (foundPattern.Success)
            {
                GroupCollection boardTypeAndModelDetectedInString = foundPattern.Groups;
                // Trim removes the leading and trailing spaces that the ModelNumber group can
                // capture.
                deviceModelNumber = boardTypeAndModelDetectedInString["ModelNumber"].ToString().Trim();
                boardType = boardTypeAndModelDetectedInString["BoardType"].ToString().Trim();
            }
            else
            {
                deviceModelNumber = null;
                boardType = null;
            }
        }
    }
}
