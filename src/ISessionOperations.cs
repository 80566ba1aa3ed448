/*
 * Declares the session queries a driver plug-in answers. Device-level queries take a device name.
 * Source-level queries take a "Device/Channel" name and an optional DeviceIdToSessionInfoCache, so
 * calls that share one cache during a host query can reuse a device's session information.
 */
using System.Collections.Generic;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Questions about the sessions the driver holds on a device or on one of its sources
    /// ("Device/Channel").
    /// </summary>
    interface ISessionOperations
    {
        bool IsSessionReservedForDevice(string deviceName);

        bool DoesHighPrioritySessionExistForDevice(string deviceName);

        /// <summary>
        /// True asks for a strategy that creates high-priority sessions.
        /// </summary>
        ISessionCreationStrategy GetSessionCreationStrategy(bool shouldCreateHighPrioritySessions);

        IEnumerable<string> GetSessionResourceNamesForDevice(string deviceName);

        bool CanMonitorDevice(string deviceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        /// <summary>
        /// The session parameters give the current task's session identifier through
        /// GetSessionIdentifier.
        /// </summary>
        bool IsSessionReservedByCurrentTask(string sourceName, ISessionParameters sessionParameters, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        bool IsHighPrioritySessionReservedByCurrentTask(string sourceName, ISessionParameters sessionParameters, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        bool IsSessionMonitorable(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        bool IsSessionReservedForSource(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        bool DoesHighPrioritySessionExistForSource(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null);

        IEnumerable<string> GetReservedChannelsForDevice(string deviceName);
    }
}
