using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal static class SessionInformationUtility
    {

        #region Delegate definitions

        /// <summary>
        /// Delegate defining Get session info strings from driver logic.
        /// Generalized to handle instruments for which values cannot be read from rsrc file.
        /// </summary>
        public delegate int GetSessionInfoDelegate(string resourceName, byte[] json, ulong bufferSize, out ulong bufferSizeNeeded);

        /// <summary>
        /// Delegate defining query driver for CXP (Channel Expansion Format) string logic.
        /// </summary>
        public delegate IEnumerable<string> QueryDriverForCxpChannelsDelegate(string fullResourceName);

        #endregion

        #region Static Methods

        /// <summary>
        /// Procedure to Get session information string from device using Native Session Info APIs.
        /// The delegate receiving this session information string can query the string for required information.
        /// </summary>
        public static string GetSessionInformationFromDriver(string deviceName, GetSessionInfoDelegate nativeSessionInfoDelegate)
        {
            if (nativeSessionInfoDelegate == null)
            {
                return string.Empty; //the session information string is empty
            }

            // Starts at 256 bytes and grows to whatever size the driver asks for, over at most 10
            // tries.
            ulong bufferSize = SessionInformation.IviErrorMessageMaximumBufferSize; //256 character initial buffer size
            byte[] buffer = null;

            try
            {
                const int maxIterations = 10;
                for (int iteration = 0; iteration < maxIterations; iteration++)
                {
                    // Each try rents a new buffer, so the one from the try before goes back to the
                    // pool first.
                    if (buffer != null)
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                        buffer = null;
                    }

                    // Rent may hand back a bigger array, but the driver is told only bufferSize,
                    // so it never writes past what it was given.
                    buffer = ArrayPool<byte>.Shared.Rent(Convert.ToInt32(bufferSize));

                    int driverStatus = nativeSessionInfoDelegate.Invoke(deviceName, buffer, bufferSize, out ulong bufferSizeNeeded);
                    // Success needs both a non-negative status and a fit. A warning status with a
                    // larger needed size counts as too small and retries.
                    if (driverStatus >= 0 && bufferSize >= bufferSizeNeeded)
                    {
                        // Decodes only the bytes the driver reported, not the whole pooled array,
                        // which may hold stale data.
                        return Encoding.UTF8.GetString(buffer, 0, Convert.ToInt32(bufferSizeNeeded));
                    }

                    // Any other negative status is a real driver error; the loop stops and empty
                    // text is returned.
                    if (driverStatus == SessionInformation.InsufficientBufferSizeErrorCode || driverStatus >= 0)
                    {
                        bufferSize = bufferSizeNeeded;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Returns the buffer on every path, including the return from inside the loop and
                // any exception.
                if (buffer != null)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = null;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Procedure to check if a higher session priority than SFP exists on a source, and returns true if it exists.
        /// </summary>
        public static bool DoesHighPrioritySessionExistForSource(string sessionInformationJson, string resourceName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            if (string.IsNullOrEmpty(sessionInformationJson))
            {
                return false;
            }

            return GetAppropriateSessionInformationBasedOnResourceName(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate).Any(DoesHighPrioritySessionExist);
        }

        /// <summary>
        /// Procedure to check if a session is reserved by a current task.
        /// </summary>
        /// <param name="sessionInformationJson">The json string containing information about the session.</param>
        /// <param name="resourceName">The resource name for the session.</param>
        /// <param name="currentTaskSessionIdentifier">The tasks session identifier.</param>
        /// <param name="queryDriverForCxpChannelsDelegate">The query driver delegate to determine CXP mappings.</param>
        /// <returns>true, if the session is reserved by the task with the provided session identifier, false otherwise.</returns>
        public static bool IsSessionReservedByCurrentTask(string sessionInformationJson, string resourceName, int currentTaskSessionIdentifier, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            // Empty session data means no reservation; the ownership check compares only the
            // session identifier in the token.
            return !string.IsNullOrEmpty(sessionInformationJson) && GetAppropriateSessionInformationBasedOnResourceName(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate).Any(sessionInfo => IsSessionReservedByCurrentTask(sessionInfo, currentTaskSessionIdentifier));
        }

        /// <summary>
        /// Procedure to check if a high priority session is reserved by a current task.
        /// </summary>
        /// <param name="sessionInformationJson">The json string containing information about the session.</param>
        /// <param name="resourceName">The resource name for the session.</param>
        /// <param name="currentTaskSessionIdentifier">The tasks session identifier.</param>
        /// <param name="queryDriverForCxpChannelsDelegate">The query driver delegate to determine CXP mappings.</param>
        /// <returns>true, if the session is reserved by the task with the provided session identifier, false otherwise.</returns>
        public static bool IsHighPrioritySessionReservedByCurrentTask(string sessionInformationJson, string resourceName, int currentTaskSessionIdentifier, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            return !string.IsNullOrEmpty(sessionInformationJson) && GetAppropriateSessionInformationBasedOnResourceName(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate).Any(sessionInfo => IsSessionReservedByCurrentTask(sessionInfo, currentTaskSessionIdentifier) && DoesHighPrioritySessionExist(sessionInfo));
        }

        /// <summary>
        /// Procedure to check if a session information is monitorable.
        /// </summary>
        public static bool IsSessionMonitorable(string sessionInformationJson, string resourceName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            return !string.IsNullOrEmpty(sessionInformationJson) && GetAppropriateSessionInformationBasedOnResourceName(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate).Any(IsSessionMonitorable);
        }

        /// <summary>
        /// Procedure to check whether the device can be monitored or not.
        /// A device can be monitored if one of it's session can.
        /// </summary>
        public static bool CanMonitorDevice(string sessionInformationJson)
        {
            if (string.IsNullOrEmpty(sessionInformationJson))
            {
                return false;
            }

            // Checks every session on the device whatever the resource name, and one monitorable
            // high-priority session is enough.
            return GetSessionInformationForAllSessions(sessionInformationJson).Any(sessionInformation => DoesHighPrioritySessionExist(sessionInformation) && IsSessionMonitorable(sessionInformation));
        }

        /// <summary>
        /// Procedure to check whether the source is reserved or not.
        /// A source is reserved if any of it's sessions has the resource name reserved.
        /// For device only query, it checks whether any of it's sessions has the resource name reserved.
        /// </summary>
        public static bool IsSessionReservedForSource(string sessionInformationJson, string resourceName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            // Any session matched for the resource counts as a reservation, whatever its priority
            // or owner.
            return !string.IsNullOrEmpty(sessionInformationJson) && GetAppropriateSessionInformationBasedOnResourceName(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate).Any();
        }

        /// <summary>
        /// Procedure to get the channels for the device that are reserved.
        /// This assumes that all sessions reserve all channels or a subset of channels, i.e. either the sessions use channel expansion or specify a single channel.
        /// </summary>
        public static IEnumerable<string> GetReservedChannelsForDevice(string sessionInformationJson)
        {
            if (string.IsNullOrEmpty(sessionInformationJson))
            {
                return Enumerable.Empty<string>();
            }

            IEnumerable<SessionInformation> sessionInfoForAllSessions = GetSessionInformationForAllSessions(sessionInformationJson);

            // Special case that a device has two static sessions that are twins. They have the same configurations on the device.
            // When user queries the reserved channels, all channels returned by the driver are reserved.
            List<string> returnString = new List<string>();
            foreach (SessionInformation sessionInfo in sessionInfoForAllSessions)
            {
                // Gives one comma-joined entry per session, not one per channel. A session on
                // channels 0 and 1 gives "0,1".
                returnString.Add(string.Join(SessionInformation.ChannelSeparator, sessionInfo.ChannelNumbers));
            }

            return returnString;
        }

        /// <summary>
        /// Procedure to get the session resource name for the device.
        /// </summary>
        public static IEnumerable<string> GetSessionResourceNamesForDevice(string sessionInformationJson)
        {
            if (string.IsNullOrEmpty(sessionInformationJson))
            {
                return Enumerable.Empty<string>();
            }

            return GetSessionInformationForAllSessions(sessionInformationJson).Select(info => info.SessionResourceName).ToList();
        }
        #endregion

        #region Private Static Methods

        private static bool CanParseSessionInformation(string sessionInformationJson, out IJsonParser parser, out uint formatVersion)
        {
            parser = null;
            formatVersion = 0;

            if (string.IsNullOrEmpty(sessionInformationJson))
            {
                return false;
            }

            parser = new JsonParser(sessionInformationJson);
            formatVersion = parser.GetValueForKey<uint>(SessionInformation.FormatVersionProperty);
            // Throws when the data needs a parser newer than format 2, rather than misreading it.
            if (parser.GetValueForKey<uint>(SessionInformation.OldestCompatibleFormatVersionProperty) > SessionInformation.CurrentFormatVersion)
            {
                throw new NotSupportedException(Resources.Strings.NewDriverVersionErrorMessage);
            }

            return true;
        }

        private static IEnumerable<SessionInformation> GetSessionInformationForAllSessions(string sessionInformationJson)
        {
            IJsonParser sessionInfoParser = null;
            uint formatVersion = 0;
            var sessionInformationList = new List<SessionInformation>();

            if (!CanParseSessionInformation(sessionInformationJson, out sessionInfoParser, out formatVersion))
            {
                return sessionInformationList;
            }

            int sessionsLength = sessionInfoParser.GetArrayLength(SessionInformation.SessionsProperty);

            for (int sessionIndex = 0; sessionIndex < sessionsLength; sessionIndex++)
            {
                string fullyQualifiedKeyName = JsonParser.CreateQualifiedStringForJson(SessionInformation.SessionsProperty, sessionIndex);

                // Entries that cannot be read are skipped, so the list may be shorter than the
                // sessions array.
                if (sessionInfoParser.TryGetValueForKeyOrDefault<object>(fullyQualifiedKeyName, null) is object convertedValue)
                {
                    sessionInformationList.Add(new SessionInformation(convertedValue.ToString(), formatVersion));
                }
            }

            return sessionInformationList;
        }

        private static bool TryGetSessionInformationForSession(string sessionInformationJson, string fullyQualifiedChannelName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate, out SessionInformation sessionInformation)
        {
            IJsonParser sessionInfoParser = null;
            uint formatVersion = 0;
            sessionInformation = null;
            string channelName = fullyQualifiedChannelName.GetChannelNameFromChannelSource();
            if (!CanParseSessionInformation(sessionInformationJson, out sessionInfoParser, out formatVersion))
            {
                return false;
            }

            int sessionsLength = sessionInfoParser.GetArrayLength(SessionInformation.SessionsProperty);

            for (int sessionIndex = 0; sessionIndex < sessionsLength; sessionIndex++)
            {
                string fullyQualifiedKeyName = JsonParser.CreateQualifiedStringForJson(SessionInformation.SessionsProperty, sessionIndex);
                if (sessionInfoParser.TryGetValueForKeyOrDefault<object>(fullyQualifiedKeyName, null) is object convertedValue)
                {
                    JsonParser sessionParser = new JsonParser(convertedValue.ToString());
                    string resourceName = sessionParser.TryGetValueForKeyOrDefault(SessionInformation.ResourceNameProperty, string.Empty);
                    bool usesAllChannels = sessionParser.TryGetValueForKeyOrDefault(SessionInformation.UsesAllChannelsProperty, false);
                    List<string> channelNumbers = sessionParser.TryGetValueForKeyOrDefault(SessionInformation.ChannelsProperty, new List<string>());
                    bool channelMatch = false;

                    // The driver is asked to expand channels only when the session lists no
                    // channels and does not use all channels; the match against the expansion
                    // ignores case.
                    if ((queryDriverForCxpChannelsDelegate != null) && (!channelNumbers.Any()) && (!usesAllChannels))
                    {
                        var cxpChannels = queryDriverForCxpChannelsDelegate.Invoke(resourceName);
                        channelMatch = cxpChannels.Contains(fullyQualifiedChannelName, StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        // A resource name that holds a comma lists several channels and counts as
                        // a match here without checking which ones.
                        channelMatch = resourceName.Contains(SessionInformation.ChannelSeparator) || usesAllChannels || channelNumbers.Contains(channelName);
                    }

                    if (channelMatch)
                    {
                        // Only the first matching session is returned, even if later sessions also
                        // cover the channel.
                        sessionInformation = new SessionInformation(convertedValue.ToString(), formatVersion);
                        return true;
                    }
                }
            }

            // looks like there is no session with the provided source
            return false;
        }

        private static IEnumerable<SessionInformation> GetAppropriateSessionInformationBasedOnResourceName(string sessionInformationJson, string resourceName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            string channelName = resourceName.GetChannelNameFromChannelSource();

            var returnCollection = new List<SessionInformation>();
            // A resource with no channel part is treated as the whole device, so every session is
            // returned.
            returnCollection.AddRange(string.IsNullOrEmpty(channelName) ? GetSessionInformationForDevice(sessionInformationJson) : GetSessionInformationForSource(sessionInformationJson, resourceName, queryDriverForCxpChannelsDelegate));

            return returnCollection;
        }

        private static IEnumerable<SessionInformation> GetSessionInformationForSource(string sessionInformationJson, string fullyQualifiedChannelName, QueryDriverForCxpChannelsDelegate queryDriverForCxpChannelsDelegate)
        {
            if (TryGetSessionInformationForSession(sessionInformationJson, fullyQualifiedChannelName, queryDriverForCxpChannelsDelegate, out SessionInformation sessionInformation))
            {
                return new List<SessionInformation> { sessionInformation };
            }

            return Enumerable.Empty<SessionInformation>();
        }

        private static IEnumerable<SessionInformation> GetSessionInformationForDevice(string sessionInformationJson)
        {
            return GetSessionInformationForAllSessions(sessionInformationJson);
        }

        private static bool IsSessionMonitorable(SessionInformation sessionInformation)
        {
            // A session set never to auto-close cannot be monitored even when it is high priority.
            return sessionInformation.AutoCloseBehavior != AutoCloseBehavior.Never && DoesHighPrioritySessionExist(sessionInformation);
        }

        private static bool DoesHighPrioritySessionExist(SessionInformation sessionInformation)
        {
            // Check if the session is higher priority than SFP for devices which do not provide process id, device pihandle or pxierror.
            return sessionInformation.UserDefinedToken.SessionPriority == SessionPriority.HighPriority && sessionInformation.SessionPriority > SessionInformation.SfpSessionPriority;
        }

        private static bool IsSessionReservedByCurrentTask(SessionInformation sessionInformation, int currentTaskSessionIdentifier)
        {
            return sessionInformation.UserDefinedToken.SessionIdentifier == currentTaskSessionIdentifier;
        }
        #endregion

    }
}
