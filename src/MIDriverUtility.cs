/*
 * Answers session and debug questions for MI driver devices by asking the driver, through a
 * delegate, for the open-session information of a device and passing that text to
 * SessionInformationUtility together with a source name and the optional CXP channel query
 * delegate. Device names are cut at the first comma before the driver is queried. Callers can pass
 * a DeviceIdToSessionInfoCache so that several checks share one driver query per device. Debug
 * support is decided instead from SystemAPI attributes, using the expert name taken from each
 * device's BaseDeviceCapabilities. A static helper registers the runtime environment with the
 * driver and then initializes it.
 */
using NationalInstruments.Core;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Implementation of the <see cref="IDriverUtility"/> interface for the MI driver.
    /// </summary>
    internal sealed class MIDriverUtility : BaseDriverUtility, ISessionOperations
    {
        /// <summary>
        /// Null when the constructor's probe call failed; every session query then passes null on
        /// to SessionInformationUtility.
        /// </summary>
        private readonly SessionInformationUtility.GetSessionInfoDelegate _getSessionInfoDelegate;
        /// <summary>
        /// May be null when the caller supplies no CXP channel query.
        /// </summary>
        private readonly SessionInformationUtility.QueryDriverForCxpChannelsDelegate _queryDriverForCxpChannelsDelegate;

        public MIDriverUtility(SessionInformationUtility.GetSessionInfoDelegate getSessionInfoDelegate,
            string unlocalizedInstrumentName, SessionInformationUtility.QueryDriverForCxpChannelsDelegate? queryDriverForCxpChannelsDelegate = null)
            : base(unlocalizedInstrumentName, new TerminalsInformation())
        {
            try
            {
                // Probes the delegate with empty arguments; if the call throws an exception that
                // ShouldExceptionBeCaught accepts, the delegate is not kept, and any other
                // exception propagates out of the constructor.
                getSessionInfoDelegate(null, null, 0, out _);
                _getSessionInfoDelegate = getSessionInfoDelegate;
            }
            catch (Exception e) when (e.ShouldExceptionBeCaught())
            {
                _getSessionInfoDelegate = null;
            }

            _queryDriverForCxpChannelsDelegate = queryDriverForCxpChannelsDelegate;
        }

        public override bool IsDevicePersistent(IDeviceDescriptor device)
        {
            // A device counts as persistent when the driver returns any non-empty session
            // information for its name.
            return SessionInformationUtility.GetSessionInformationFromDriver(device.DeviceName,
                _getSessionInfoDelegate) != string.Empty;
        }

        /// <summary>
        /// Defers to DeviceHasUserSession, which needs a monitorable high-priority session on at
        /// least one source.
        /// </summary>
        public override bool CanMonitorDevice(IDeviceDescriptor device) => DeviceHasUserSession(device);

        public override bool DoesDriverSupportDebugMode(IEnumerable<IDeviceDescriptor> devices)
        {
            // Remote devices and devices whose expert name is null or empty are left out; each
            // remaining device gets its own accessor and SystemAPI lookup, and GetExpertName runs
            // twice per device.
            List<SystemApiStaticDebugAttributeAccessor>? debugAttributeAccessors = devices.Where(
                device => !device.Server.IsRemote && !string.IsNullOrEmpty(GetExpertName(device)))
                .Select(device => new SystemApiStaticDebugAttributeAccessor(device.DeviceName,
                    GetExpertName(device))).ToList();

            // If we cannot find devices to check, then there is probably a configuration issue, and we will
            // return false. Example: USB devices.
            if (debugAttributeAccessors.Count > 0)
            {
                // Checks to see if the debug session is supported by all devices on system.
                // If there is a mixture of older and newer drivers then we will return false (which is the desired behavior).
                return debugAttributeAccessors.All(accessor => accessor.IsDebugSessionSupported());
            }

            // An empty list gives false, so a system with no local devices that have an expert
            // name reports no debug support.
            return false;
        }

        public bool IsSessionReservedForDevice(string deviceName)
        {
            // Uses the device-wide session text with an empty source name in place of a channel
            // source.
            return SessionInformationUtility.IsSessionReservedForSource(GetOpenSessionsInformation(deviceName), string.Empty, _queryDriverForCxpChannelsDelegate);
        }

        public bool DoesHighPrioritySessionExistForDevice(string deviceName)
        {
            return SessionInformationUtility.DoesHighPrioritySessionExistForSource(GetOpenSessionsInformation(deviceName), string.Empty, _queryDriverForCxpChannelsDelegate);
        }

        /// <summary>
        /// The flag chooses between the high- and low-priority strategy, and a new instance is
        /// returned on every call.
        /// </summary>
        public ISessionCreationStrategy GetSessionCreationStrategy(bool shouldCreateHighPrioritySessions)
        {
            if (shouldCreateHighPrioritySessions)
            {
                return new HighPrioritySessionCreationStrategy();
            }

            return new LowPrioritySessionCreationStrategy();
        }

        public IEnumerable<string> GetSessionResourceNamesForDevice(string deviceName)
        {
            return SessionInformationUtility.GetSessionResourceNamesForDevice(GetOpenSessionsInformation(deviceName));
        }

        public bool CanMonitorDevice(string deviceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            return SessionInformationUtility.CanMonitorDevice(GetOpenSessionsInformation(deviceName, deviceIdToSessionInfoCache));
        }

        public bool IsSessionReservedByCurrentTask(string sourceName, ISessionParameters sessionParameters, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            // The device name is taken from the channel source, and the session identifier is read
            // from the parameters as an int.
            return SessionInformationUtility.IsSessionReservedByCurrentTask(GetOpenSessionsInformation(sourceName.GetDeviceNameFromChannelSource(), deviceIdToSessionInfoCache),
                sourceName, sessionParameters.GetSessionIdentifier<int>(), _queryDriverForCxpChannelsDelegate);
        }

        public bool IsHighPrioritySessionReservedByCurrentTask(string sourceName, ISessionParameters sessionParameters, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            return SessionInformationUtility.IsHighPrioritySessionReservedByCurrentTask(GetOpenSessionsInformation(sourceName.GetDeviceNameFromChannelSource(), deviceIdToSessionInfoCache),
                sourceName, sessionParameters.GetSessionIdentifier<int>(), _queryDriverForCxpChannelsDelegate);
        }

        public bool IsSessionMonitorable(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            return SessionInformationUtility.IsSessionMonitorable(GetOpenSessionsInformation(sourceName.GetDeviceNameFromChannelSource(), deviceIdToSessionInfoCache),
                sourceName, _queryDriverForCxpChannelsDelegate);
        }

        public bool IsSessionReservedForSource(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            return SessionInformationUtility.IsSessionReservedForSource(GetOpenSessionsInformation(sourceName.GetDeviceNameFromChannelSource(), deviceIdToSessionInfoCache), sourceName, _queryDriverForCxpChannelsDelegate);
        }

        public bool DoesHighPrioritySessionExistForSource(string sourceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            return SessionInformationUtility.DoesHighPrioritySessionExistForSource(GetOpenSessionsInformation(sourceName.GetDeviceNameFromChannelSource(), deviceIdToSessionInfoCache),
                sourceName, _queryDriverForCxpChannelsDelegate);
        }

        public IEnumerable<string> GetReservedChannelsForDevice(string deviceName)
        {
            return SessionInformationUtility.GetReservedChannelsForDevice(GetOpenSessionsInformation(deviceName));
        }

        /// <summary>
        /// Returns true only when both delegates return without throwing; their int status codes
        /// are not checked. Exceptions that ShouldExceptionBeCaught rejects propagate to the
        /// caller.
        /// </summary>
        public static bool TrySetRuntimeEnvironmentToInstrumentStudio(SetRuntimeEnvironmentDelegate setRuntimeEnvironmentDelegate, InitializeDelegate initializeDelegate)
        {
            try
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                string environmentName = "InstrumentStudio";
                // The environment version is the executing assembly's version formatted by
                // Version.ToString.
                string environmentVersion = assemblyName.Version!.ToString();
                setRuntimeEnvironmentDelegate(environmentName, environmentVersion, String.Empty, String.Empty);

                // MI APIs do not currently support performing a read-only initialization,
                // so we perform an initialization to apply the runtime environment.
                initializeDelegate(String.Empty, 0, 0, out nint _);
                return true;
            }
            catch (Exception e) when (e.ShouldExceptionBeCaught())
            {
            }

            return false;
        }

        // Used to execute SetRuntimeEnvironment in MI drivers.
        public delegate int SetRuntimeEnvironmentDelegate(string environment, string environmentVersion, string reserved1, string reserved2);
        // Used to execute Initialize in MI drivers.
        public delegate int InitializeDelegate(string resourceName, ushort idQuery, ushort resetDevice, out IntPtr instrumentHandle);

        /// <summary>
        /// The device's capabilities for this instrument must be a BaseDeviceCapabilities, or the
        /// cast throws InvalidCastException; a null result throws when ExpertName is read.
        /// </summary>
        private string GetExpertName(IDeviceDescriptor device)
        {
            return ((BaseDeviceCapabilities)device.DeviceCapabilitiesForSfpType(UnlocalizedInstrumentName)).ExpertName;
        }

        private string GetOpenSessionsInformation(string deviceName)
        {
            // Only the first comma-separated name is queried; for example "Dev1,Dev2" queries
            // "Dev1".
            deviceName = deviceName.Split(',').First();
            return SessionInformationUtility.GetSessionInformationFromDriver(deviceName, _getSessionInfoDelegate);
        }

        private string GetOpenSessionsInformation(string deviceName, DeviceIdToSessionInfoCache? deviceIdToSessionInfoCache = null)
        {
            if (deviceIdToSessionInfoCache is null)
            {
                // This call has one argument, so C# resolves it to the overload without the
                // optional parameter rather than recursing.
                return GetOpenSessionsInformation(deviceName);
            }

            // The cache key is built from the name as passed, commas included, while the factory
            // queries through the overload that trims to the first name; on a miss the driver is
            // asked once and the text is stored for later calls with the same name.
            return deviceIdToSessionInfoCache.GetOrAddSessionInfo(new DeviceIdentifier(deviceName), deviceId => GetOpenSessionsInformation(deviceId.Name));
        }

        private bool DeviceHasUserSession(IDeviceDescriptor device)
        {
            // Session text is fetched once and reused for each source of the device.
            var sessionsInfo = GetOpenSessionsInformation(device.DeviceName);

            foreach (string source in device.SourcesForSfpType(UnlocalizedInstrumentName))
            {
                bool sessionMonitorable = SessionInformationUtility.IsSessionMonitorable(sessionsInfo, source,
                    _queryDriverForCxpChannelsDelegate);
                bool highPrioritySessionExists = SessionInformationUtility.DoesHighPrioritySessionExistForSource(
                    sessionsInfo, source,
                    _queryDriverForCxpChannelsDelegate);

                // Returns at the first source that is both monitorable and has a high-priority
                // session; a device with no sources, or with no such source, gives false.
                if (sessionMonitorable && highPrioritySessionExists)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
