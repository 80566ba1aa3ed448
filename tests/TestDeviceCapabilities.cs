/*
 * Implements BaseDeviceCapabilities minimally for tests. Each channel given to the constructor
 * becomes a source named DeviceName/channel, and the product name comes from GetProductName, with
 * a fixed static value available to it.
 */
using System.Collections.Generic;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    /// <summary>
    /// Capabilities as a driver plug-in derives them from <see cref="BaseDeviceCapabilities"/>.
    /// </summary>
    internal sealed class TestDeviceCapabilities : BaseDeviceCapabilities
    {
        private readonly List<string> _sources;

        public TestDeviceCapabilities(IDeviceCreationInformation deviceCreationInformation, string expertName, params string[] channels)
            : base(null, deviceCreationInformation)
        {
            // These members are set before UpdateDeviceCapabilities, which reads Channels and
            // fills _sources.
            ExpertName = expertName;
            _sources = new List<string>();
            Channels = channels;
            ProductName = GetProductName(deviceCreationInformation);
            UpdateDeviceCapabilities();
        }

        public string[] Channels { get; }

        public override string RuntimeRegistryKeyLocation => string.Empty;

        public override IEnumerable<string> Sources => _sources;

        public override bool IsDeviceSupported => true;

        public override bool IsExperimentalDevice => false;

        public override string ExpertName { get; }

        public override ISourceCapabilities CapabilitiesForSource(SourceIdentificationInformation sourceIdentificationInformation) => null;

        public override bool SupportsMultipleChannels(SourceIdentificationInformation sourceIdentificationInformation) => true;

        protected override void UpdateDeviceCapabilities()
        {
            // Clearing first keeps repeated updates from adding duplicate sources.
            _sources.Clear();
            foreach (string channel in Channels)
            {
                // For device Dev1 with channels "0" and "1", this gives Dev1/0 and Dev1/1.
                _sources.Add(DeviceName + "/" + channel);
            }
        }

        protected override string GetProductNameFromStaticCapabilities() => "NI PXIe-4139";
    }
}
