// Stand-in for the instrument host SDK's device, driver, debug, plug-in and test-sequencer types:
// only the members the plug-in's code calls, plus the host-side classes (device creation
// information, device descriptor) that the host hands to a plug-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Plugin;

namespace NationalInstruments.InstrumentFramework
{
    /// <summary>
    /// Names the device server a device is on; equal addresses are the same server.
    /// </summary>
    public sealed record GrpcDeviceServerIdentifier(string Address)
    {
        /// <summary>
        /// The server on this machine.
        /// </summary>
        public static GrpcDeviceServerIdentifier Default { get; } = new GrpcDeviceServerIdentifier("localhost");

        public bool IsRemote => Address != Default.Address;
    }

    public sealed record SourceIdentificationInformation(string Source, ulong ProductIdentifier, GrpcDeviceServerIdentifier Server);

    public enum BusType
    {
        NA,
        PCI,
        PXI,
        USB
    }

    public enum DeviceType
    {
        VirtualCxpDevice
    }

    public enum DevicePresence
    {
        Present,
        Absent
    }

    public interface IHelpSource
    {
    }

    public interface ISourceCapabilities
    {
    }

    public interface IDeviceInformation
    {
    }

    public interface IDeviceManager
    {
        void GetModelNamesForSource(SourceIdentificationInformation sourceIdentificationInformation, out string deviceModelName, out string accessoryModelName);
    }

    /// <summary>
    /// What a driver plug-in offers for one device; the host reads its sources.
    /// </summary>
    public interface IDeviceCapabilities
    {
        IEnumerable<string> Sources { get; }
    }

    public interface IDeviceCreationInformation
    {
        string DeviceName { get; }

        IHelpSource HelpSource { get; }

        GrpcDeviceServerIdentifier Server { get; }

        DevicePresence DevicePresence { get; }

        string ProductName { get; }

        string SerialNumber { get; }

        ulong ProductIdentifier { get; }

        string ChassisOrParentName { get; }

        ulong ChassisNumber { get; }

        ulong ChassisOrParentSlot { get; }
    }

    /// <summary>
    /// The host's description of a device it asks a plug-in to create capabilities for.
    /// </summary>
    public sealed class DeviceCreationInformation : IDeviceCreationInformation
    {
        public string DeviceName { get; init; }

        public IHelpSource HelpSource { get; init; }

        public GrpcDeviceServerIdentifier Server { get; init; } = GrpcDeviceServerIdentifier.Default;

        public DevicePresence DevicePresence { get; init; }

        public string ProductName { get; init; }

        public string SerialNumber { get; init; }

        public ulong ProductIdentifier { get; init; }

        public string ChassisOrParentName { get; init; }

        public ulong ChassisNumber { get; init; }

        public ulong ChassisOrParentSlot { get; init; }
    }

    public interface IDeviceDescriptor
    {
        string DeviceName { get; }

        GrpcDeviceServerIdentifier Server { get; }

        IDeviceCapabilities DeviceCapabilitiesForSfpType(string sfpType);

        IEnumerable<string> SourcesForSfpType(string sfpType);
    }

    /// <summary>
    /// The host's descriptor of one device with the capabilities of one instrument type.
    /// </summary>
    public sealed class DeviceDescriptor : IDeviceDescriptor
    {
        private readonly string _sfpType;
        private readonly IDeviceCapabilities _capabilities;

        public DeviceDescriptor(string deviceName, string sfpType, IDeviceCapabilities capabilities, GrpcDeviceServerIdentifier server = null)
        {
            DeviceName = deviceName;
            _sfpType = sfpType;
            _capabilities = capabilities;
            Server = server ?? GrpcDeviceServerIdentifier.Default;
        }

        public string DeviceName { get; }

        public GrpcDeviceServerIdentifier Server { get; }

        /// <summary>
        /// Null for an instrument type the device has no capabilities for.
        /// </summary>
        public IDeviceCapabilities DeviceCapabilitiesForSfpType(string sfpType)
        {
            return sfpType == _sfpType ? _capabilities : null;
        }

        public IEnumerable<string> SourcesForSfpType(string sfpType)
        {
            return DeviceCapabilitiesForSfpType(sfpType)?.Sources ?? Enumerable.Empty<string>();
        }
    }

    public interface IDriverUtility
    {
        ITerminalsInformation TerminalsInformation { get; }

        bool CanMonitorDevice(IDeviceDescriptor device);

        bool DoesDeviceHaveDebugModeEnabled(IDeviceDescriptor device);

        bool DoesDriverSupportDebugMode(IEnumerable<IDeviceDescriptor> devices);

        bool IsDevicePersistent(IDeviceDescriptor device);
    }

    public interface ISessionParameters
    {
        TValueType GetSessionIdentifier<TValueType>();
    }

    public sealed record DeviceIdentifier(string Name);

    /// <summary>
    /// Keeps each device's session information for the length of one host query.
    /// </summary>
    public sealed class DeviceIdToSessionInfoCache
    {
        private readonly ConcurrentDictionary<DeviceIdentifier, string> _sessionInfoForDevice = new ConcurrentDictionary<DeviceIdentifier, string>();

        public string GetOrAddSessionInfo(DeviceIdentifier deviceIdentifier, Func<DeviceIdentifier, string> getSessionInfo)
        {
            return _sessionInfoForDevice.GetOrAdd(deviceIdentifier, getSessionInfo);
        }
    }

    public interface IDriverValueConverter<TValue, TDriverValue>
    {
        TDriverValue ConvertValueToDriver(TValue value);

        TValue ConvertValueFromDriver(TDriverValue driverValue);
    }

    public static class DriverValueConverterFactory
    {
        /// <summary>
        /// A converter over a one-to-one map; a value outside it throws KeyNotFoundException.
        /// </summary>
        public static IDriverValueConverter<TValue, TDriverValue> Create<TValue, TDriverValue>(IDictionary<TValue, TDriverValue> valueToDriverValue)
        {
            return new MapConverter<TValue, TDriverValue>(valueToDriverValue);
        }

        private sealed class MapConverter<TValue, TDriverValue> : IDriverValueConverter<TValue, TDriverValue>
        {
            private readonly Dictionary<TValue, TDriverValue> _toDriver;
            private readonly Dictionary<TDriverValue, TValue> _fromDriver;

            public MapConverter(IDictionary<TValue, TDriverValue> valueToDriverValue)
            {
                _toDriver = new Dictionary<TValue, TDriverValue>(valueToDriverValue);
                _fromDriver = valueToDriverValue.ToDictionary(pair => pair.Value, pair => pair.Key);
            }

            public TDriverValue ConvertValueToDriver(TValue value)
            {
                return _toDriver[value];
            }

            public TValue ConvertValueFromDriver(TDriverValue driverValue)
            {
                return _fromDriver[driverValue];
            }
        }
    }
}

namespace NationalInstruments.InstrumentFramework.Debug
{
    public interface IRemoteDebugAttributeAccessor
    {
        bool IsDebugSessionSupported();

        bool IsDebugSessionEnabled();

        bool IsDebugSessionServerOutOfProcess();

        Task SetDebugSessionEnabledAsync(bool newValue);

        Task SetDebugSessionServerOutOfProcessAsync(bool newValue);
    }

    /// <summary>
    /// Marks capabilities whose debug settings the host shows as toggles; the host reaches them
    /// through <see cref="IRemoteDebugAttributeAccessor"/>.
    /// </summary>
    public interface IDeviceToggles
    {
    }
}

namespace NationalInstruments.InstrumentFramework.Plugin
{
    public interface ITerminalsInformation
    {
        IReadOnlyCollection<string> GetAvailableTerminals();

        IReadOnlyCollection<string> GetTerminalsForDevices(IEnumerable<string> deviceNames);
    }
}

namespace NationalInstruments.InstrumentFramework.TestStandIntegration
{
    /// <summary>
    /// An attribute as the test sequencer stores it.
    /// </summary>
    public sealed record TestStandAttribute(int Id, string Name, object Value);
}
