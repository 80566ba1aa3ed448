/*
 * Supplies the shared part of a device's capabilities: identity fields copied once from the
 * creation information, values derived from them such as bus type and per-source identifiers, and
 * debug-session settings read and written through SystemAPI. Derived classes supply the sources,
 * expert name, product name and per-source capabilities through the abstract members. They must
 * also set ProductName, usually through GetProductName, before BusType is read. Every
 * debug-session call builds a new SystemApiStaticDebugAttributeAccessor from the current
 * DeviceName and ExpertName, so nothing is cached and a rename through UpdateName takes effect on
 * the next call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Debug;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// A partial implementation of <see cref="IDeviceCapabilities"/>
    /// </summary>
    internal abstract class BaseDeviceCapabilities : IDeviceCapabilities, IRemoteDebugAttributeAccessor, IDeviceToggles
    {
        /// <summary>
        /// Removed from the front of product names by GetProductName; the match includes the
        /// trailing space, so only "NI " followed by text is stripped.
        /// </summary>
        private const string NIPrefix = "NI ";

        /// <summary>
        /// Used only to answer GetModelNamesForSource.
        /// </summary>
        private readonly IDeviceManager _deviceManager;
        /// <summary>
        /// Returned for every source by GetPinoutHelpSourceForChannelSource.
        /// </summary>
        private readonly IHelpSource _helpSource;

        /// <summary>
        /// ProductName is not assigned here; it stays null until a derived constructor sets it
        /// through the protected setter.
        /// </summary>
        protected internal BaseDeviceCapabilities(IDeviceManager deviceManager, IDeviceCreationInformation deviceCreationInformation)
        {
            _deviceManager = deviceManager;
            DeviceName = deviceCreationInformation.DeviceName;
            _helpSource = deviceCreationInformation.HelpSource;
            Server = deviceCreationInformation.Server;
            // Copies the remaining identity fields; chassis name and number can later be replaced
            // through UpdateChassisOrParentName and UpdateChassisNumber, while the other fields
            // keep their values for the object's lifetime.
            SetDeviceAttributes(deviceCreationInformation);
        }

        public string DeviceName { get; private set; }

        public string SerialNumber { get; private set; }

        public string ProductName { get; protected set; }

        public ulong ProductIdentifier { get; private set; }

        public GrpcDeviceServerIdentifier Server { get; }

        public string ChassisOrParentName { get; private set; }

        public ulong ChassisNumber { get; private set; }

        public ulong ChassisOrParentSlot { get; private set; }

        public IEnumerable<SourceIdentificationInformation> SourceIdentificationInformations
        {
            get
            {
                // A new list is built on each read, one entry per source, all sharing this
                // device's ProductIdentifier and Server; an empty Sources gives an empty list.
                List<SourceIdentificationInformation> sourceIdentificationInformations = new List<SourceIdentificationInformation>();
                foreach (string source in Sources)
                {
                    SourceIdentificationInformation sourceIdentificationInformation = new SourceIdentificationInformation(source, ProductIdentifier, Server);
                    sourceIdentificationInformations.Add(sourceIdentificationInformation);
                }
                return sourceIdentificationInformations;
            }
        }

        /// <summary>
        /// Falls back to an empty string rather than null when the device reports no sources.
        /// </summary>
        public string DefaultSource => Sources.FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Recomputed on each read from ProductName, which must be non-null by then or Contains
        /// throws.
        /// </summary>
        public BusType BusType => GetBusTypeFromProductName(ProductName);

        public ulong ProductCategory => 0;

        public ulong DeviceSlot => 0;

        public DeviceType DeviceType => DeviceType.VirtualCxpDevice;

        /// <summary>
        /// Each debug method constructs its own accessor, and with it a SystemAPI device lookup, on
        /// every call, using the DeviceName current at that moment.
        /// </summary>
        public bool IsDebugSessionSupported()
        {
            SystemApiStaticDebugAttributeAccessor debugAttributeAccessor =
                new SystemApiStaticDebugAttributeAccessor(DeviceName, ExpertName);
            return debugAttributeAccessor.IsDebugSessionSupported();
        }

        public bool IsDebugSessionEnabled()
        {
            SystemApiStaticDebugAttributeAccessor debugAttributeAccessor =
                new SystemApiStaticDebugAttributeAccessor(DeviceName, ExpertName);
            return debugAttributeAccessor.IsDebugSessionEnabled();
        }

        public bool IsDebugSessionServerOutOfProcess()
        {
            SystemApiStaticDebugAttributeAccessor debugAttributeAccessor =
                new SystemApiStaticDebugAttributeAccessor(DeviceName, ExpertName);
            return debugAttributeAccessor.IsDebugSessionServerOutOfProcess();
        }

        public async Task SetDebugSessionEnabledAsync(bool newValue)
        {
            SystemApiStaticDebugAttributeAccessor debugAttributeAccessor =
                new SystemApiStaticDebugAttributeAccessor(DeviceName, ExpertName);
            await debugAttributeAccessor.SetDebugSessionEnabledAsync(newValue);
        }

        public async Task SetDebugSessionServerOutOfProcessAsync(bool newValue)
        {
            SystemApiStaticDebugAttributeAccessor debugAttributeAccessor =
                new SystemApiStaticDebugAttributeAccessor(DeviceName, ExpertName);
            await debugAttributeAccessor.SetDebugSessionServerOutOfProcessAsync(newValue);
        }

        #region IDeviceCapabilities

        public abstract string RuntimeRegistryKeyLocation { get; }

        public abstract IEnumerable<string> Sources { get; }

        public abstract bool IsDeviceSupported { get; }

        public abstract bool IsExperimentalDevice { get; }

        public abstract string ExpertName { get; }

        public IHelpSource GetPinoutHelpSourceForChannelSource(SourceIdentificationInformation sourceIdentificationInformation)
        {
            return _helpSource;
        }

        public abstract ISourceCapabilities CapabilitiesForSource(SourceIdentificationInformation sourceIdentificationInformation);

        public abstract bool SupportsMultipleChannels(SourceIdentificationInformation sourceIdentificationInformation);

        /// <summary>
        /// Derived classes recompute their capabilities in UpdateDeviceCapabilities after the name
        /// changes, so the new name must be assigned first.
        /// </summary>
        public void UpdateName(string newDeviceName)
        {
            DeviceName = newDeviceName;
            UpdateDeviceCapabilities();
        }

        protected abstract void UpdateDeviceCapabilities();

        protected abstract string GetProductNameFromStaticCapabilities();

        public void UpdateChassisOrParentName(string newChassisOrParentName)
        {
            ChassisOrParentName = newChassisOrParentName;
        }

        public void UpdateChassisNumber(ulong newNumber)
        {
            ChassisNumber = newNumber;
        }

        /// <summary>
        /// Accepts any device name, including null or empty ones.
        /// </summary>
        public bool IsDeviceCompatible(string otherDevice)
        {
            return true;
        }

        /// <summary>
        /// Returns the full Sources list whatever active sources or flag are passed, so no source
        /// is filtered out here.
        /// </summary>
        public IEnumerable<string> GetAvailableCompatibleSources(IEnumerable<SourceIdentificationInformation> activeSourceIdInformationSources, bool returnAllSourcesForSingleChannel)
        {
            return Sources;
        }

        public void GetModelNamesForSource(SourceIdentificationInformation sourceIdentificationInformation, out string deviceModelName, out string accessoryModelName)
        {
            _deviceManager.GetModelNamesForSource(sourceIdentificationInformation, out deviceModelName, out accessoryModelName);
        }

        /// <summary>
        /// Reports false for every other device, so expansion across chassis is not offered.
        /// </summary>
        public bool CanExpandAcrossChassis(IDeviceInformation otherDeviceInformation)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Uses the live product name when the device is present and the static capabilities
        /// otherwise, then strips a leading "NI "; for example "NI ABC-1" becomes "ABC-1", while
        /// "NIABC" is kept unchanged.
        /// </summary>
        protected string GetProductName(IDeviceCreationInformation deviceCreationInformation)
        {
            string productName = deviceCreationInformation.DevicePresence == DevicePresence.Present
                ? deviceCreationInformation.ProductName : GetProductNameFromStaticCapabilities();

            productName = productName.StartsWith(NIPrefix) ? productName.Substring(NIPrefix.Length) : productName;

            return productName;
        }

        /// <summary>
        /// Checks run in the order PXI, PCI, USB, so a name containing both "PXI" and "PCI" is
        /// classed as PXI; matching is case-sensitive, and a name containing none of the three
        /// gives BusType.NA.
        /// </summary>
        private static BusType GetBusTypeFromProductName(string productName)
        {
            if (productName.Contains("PXI")) return BusType.PXI;

            if (productName.Contains("PCI")) return BusType.PCI;

            if (productName.Contains("USB")) return BusType.USB;

            return BusType.NA;
        }

        private void SetDeviceAttributes(IDeviceCreationInformation deviceCreationInformation)
        {
            SerialNumber = deviceCreationInformation.SerialNumber;
            ProductIdentifier = deviceCreationInformation.ProductIdentifier;
            ChassisOrParentName = deviceCreationInformation.ChassisOrParentName;
            ChassisNumber = deviceCreationInformation.ChassisNumber;
            ChassisOrParentSlot = deviceCreationInformation.ChassisOrParentSlot;
        }
    }
}
