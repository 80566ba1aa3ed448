using System.Collections.Generic;
using NationalInstruments.InstrumentFramework.Debug;
using NationalInstruments.InstrumentFramework.Plugin;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Base implementation of the <see cref="IDriverUtility"/> interface that provides operations that
    /// are supported by all drivers.
    /// </summary>
    internal abstract class BaseDriverUtility : IDriverUtility
    {
        /// <summary>
        /// Constructor for the BaseDriverUtility object.
        /// </summary>
        /// <param name="unlocalizedInstrumentName">The unlocalized instrument name, used to obtain debug level 
        /// information from SystemAPI (AttributeTags.DriverSessionConfigured)</param>
        /// <param name="terminalsInformation">A pointer to the terminal information service that resolves
        /// the SystemAPI terminal category for IDeviceDescriptors.</param>
        protected internal BaseDriverUtility(string unlocalizedInstrumentName, ITerminalsInformation terminalsInformation)
        {
            UnlocalizedInstrumentName = unlocalizedInstrumentName;
            TerminalsInformation = terminalsInformation;
        }

        /// <summary>
        /// The Unlocalized instrument name for this instrument.
        /// </summary>
        protected string UnlocalizedInstrumentName { get; }

        /// <summary>TerminalsInformation provides virtual SysAPI information for a device.
        /// </summary>
        public ITerminalsInformation TerminalsInformation { get; }

        public abstract bool CanMonitorDevice(IDeviceDescriptor device);

        /// <summary>
        /// Devices whose capabilities for this instrument name do not implement
        /// IRemoteDebugAttributeAccessor count as not in debug mode.
        /// </summary>
        public bool DoesDeviceHaveDebugModeEnabled(IDeviceDescriptor device)
        {
            IRemoteDebugAttributeAccessor? deviceToggles = device.DeviceCapabilitiesForSfpType(UnlocalizedInstrumentName)
                as IRemoteDebugAttributeAccessor;

            return deviceToggles is not null && deviceToggles.IsDebugSessionEnabled();
        }

        public abstract bool DoesDriverSupportDebugMode(IEnumerable<IDeviceDescriptor> devices);

        public abstract bool IsDevicePersistent(IDeviceDescriptor device);
    }
}
