/*
 * Tests that debug-session attributes are read from and written to devices registered in the local
 * system configuration, and that device capabilities and the driver utility's debug and monitoring
 * answers follow from those entries. Each test registers its devices through the AddDevice
 * helpers. These put an alias, one driver programmatic-name tag per expert and the three debug
 * tags into a PropertyBag, then add it to HardwareManager.LocalInstance. Accessors,
 * PropertyBagManager and TestDeviceCapabilities created afterwards look the bag up again by device
 * name and expert. Because that instance is static and shared by all tests, devices get GUID-based
 * names unless a test needs a clash.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class DebugAndCapabilitiesTests
    {
        /// <summary>
        /// Expert name stored as the first programmatic name of most test devices and passed to the
        /// accessors, so lookups by name and expert find them.
        /// </summary>
        private const string Expert = "niexpert";
        /// <summary>
        /// Tag holding the debug-supported flag written by AddDevice; the accessors read the same
        /// tag, as the tests show by writing through one object and reading through another.
        /// </summary>
        private static readonly AttributeTag _supportedTag = new AttributeTag(0x10001000);
        /// <summary>
        /// Tag for the configuration value; AddDevice stores 0u here, and the tests read and set it
        /// through PropertyBagManager.
        /// </summary>
        private static readonly AttributeTag _configurationTag = new AttributeTag(0x10002000);
        private static readonly AttributeTag _outOfProcessTag = new AttributeTag(0x10003000);

        /// <summary>
        /// Adds a device to the system configuration under a name no other test uses.
        /// </summary>
        private static string AddDevice(bool debugSupported, params string[] experts)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a fresh
            // name. A duplicate alias only arises when a test passes a name itself, as
            // DeviceNamedTwiceOrNotAtAllIsNotValidated does.
            string deviceName = "Dev" + Guid.NewGuid().ToString("N");
            AddDevice(deviceName, debugSupported, experts);
            return deviceName;
        }

        /// <summary>
        /// Returns the bag so a test can check afterwards what is stored in it directly, bypassing
        /// the lookup by name.
        /// </summary>
        private static PropertyBag AddDevice(string deviceName, bool debugSupported, params string[] experts)
        {
            var properties = new PropertyBag();
            properties.SetProperty(AttributeTag.DriverUserAlias0, (SysProperty)deviceName, false);
            // Experts go into consecutive tags from DriverProgName0 on. For { "other", "b" } that
            // gives DriverProgName0 = other and DriverProgName0 + 1 = b.
            for (uint index = 0; index < experts.Length; index++)
            {
                properties.SetProperty(new AttributeTag(AttributeTag.DriverProgName0.Value + index), (SysProperty)experts[index], false);
            }

            // Starting values the tests rely on: supported as requested, configuration 0 and not
            // out of process, so a fresh accessor reports debug disabled and in-process.
            properties.SetProperty(_supportedTag, new SysProperty(debugSupported), false);
            properties.SetProperty(_configurationTag, new SysProperty(0u), false);
            properties.SetProperty(_outOfProcessTag, new SysProperty(false), false);
            // Once the bag is added here, objects created later can find it by alias.
            HardwareManager.LocalInstance.AddItem(properties);
            return properties;
        }

        /// <summary>
        /// Builds capabilities of a present device in chassis PXIChassis1, number 1, with the
        /// shared expert. Each channel becomes a source named deviceName/channel.
        /// </summary>
        private static TestDeviceCapabilities Capabilities(string deviceName, string productName = "NI PXIe-4139", params string[] channels)
        {
            return new TestDeviceCapabilities(new DeviceCreationInformation { DeviceName = deviceName, ProductName = productName, ChassisOrParentName = "PXIChassis1", ChassisNumber = 1 }, Expert, channels);
        }

        [Fact]
        public async Task DebugAttributesAreReadAndWrittenThroughTheSystemConfiguration()
        {
            string deviceName = AddDevice(true, Expert);

            var accessor = new SystemApiStaticDebugAttributeAccessor(deviceName, Expert);
            Assert.True(accessor.IsDebugSessionSupported());
            Assert.False(accessor.IsDebugSessionEnabled());
            Assert.False(accessor.IsDebugSessionServerOutOfProcess());

            // The writes go to the system configuration rather than only into this accessor; the
            // fresh accessor below proves this by reading the new values.
            await accessor.SetDebugSessionEnabledAsync(true);
            await accessor.SetDebugSessionServerOutOfProcessAsync(true);
            var newAccessor = new SystemApiStaticDebugAttributeAccessor(deviceName, Expert);
            Assert.True(newAccessor.IsDebugSessionEnabled());
            Assert.True(newAccessor.IsDebugSessionServerOutOfProcess());
            Assert.Equal(deviceName, new PropertyBagManager(deviceName, Expert).GetDeviceName());
        }

        [Fact]
        public async Task DeviceNamedTwiceOrNotAtAllIsNotValidated()
        {
            // Two bags share this alias, so the name no longer picks out one device, and lookups
            // treat it the same as a missing device.
            string twice = "Dev" + Guid.NewGuid().ToString("N");
            PropertyBag first = AddDevice(twice, true, Expert);
            AddDevice(twice, true, Expert);
            var missing = new PropertyBagManager("NoSuchDevice", Expert);

            // Supported is false although both bags store true, because neither bag is validated.
            Assert.False(new SystemApiStaticDebugAttributeAccessor(twice, Expert).IsDebugSessionSupported());
            // A lookup that cannot be validated returns the caller's default, here 7.
            Assert.Equal(7u, missing.GetPropertyOrDefault(_configurationTag, 7u));
            Assert.Equal(PropertyBagManager.NotValidatedPropertyBagReturnCode, await new PropertyBagManager(twice, Expert).SetPropertyAsync(_configurationTag, 1u));
            Assert.Equal(PropertyBagManager.NotValidatedPropertyBagReturnCode, await missing.SetPropertyAsync(_configurationTag, true));
            // The first bag still holds 0, so the rejected set did not write into it.
            Assert.Equal(0u, first.GetProperty(_configurationTag).Value);
        }

        [Fact]
        public void ExpertListMatchesAnyOfItsExpertsAndDaqmxMatchesEveryExpert()
        {
            // The expert argument "a,b" is a comma-separated list, and matching any one entry is
            // enough. Here "b" matches, while "a" alone matches neither "other" nor "b".
            string listed = AddDevice(true, "other", "b");
            // A device whose expert is the DAQmx expert name is matched whatever expert the
            // accessor asks for, here Expert.
            string daqmx = AddDevice(true, PropertyBagManager.DAQmxSystemApiExpertName);

            Assert.True(new SystemApiStaticDebugAttributeAccessor(listed, "a,b").IsDebugSessionSupported());
            Assert.False(new SystemApiStaticDebugAttributeAccessor(listed, "a").IsDebugSessionSupported());
            Assert.True(new SystemApiStaticDebugAttributeAccessor(daqmx, Expert).IsDebugSessionSupported());
        }

        [Fact]
        public async Task DeviceCapabilitiesDescribeTheDeviceAndFollowARename()
        {
            string oldName = AddDevice(true, Expert);
            // The second device is registered so the capabilities can still read debug attributes
            // after the rename.
            string newName = AddDevice(true, Expert);
            TestDeviceCapabilities capabilities = Capabilities(oldName, "NI PXIe-4139", "0", "1");
            await capabilities.SetDebugSessionEnabledAsync(true);

            // "NI PXIe-4139" gives the product name without its "NI " prefix and a PXI bus.
            Assert.Equal("PXIe-4139", capabilities.ProductName);
            Assert.Equal(BusType.PXI, capabilities.BusType);
            // The first channel given becomes the default source.
            Assert.Equal(oldName + "/0", capabilities.DefaultSource);
            Assert.Equal(new[] { oldName + "/0", oldName + "/1" }, capabilities.SourceIdentificationInformations.Select(information => information.Source));
            Assert.Equal(GrpcDeviceServerIdentifier.Default, capabilities.SourceIdentificationInformations.First().Server);
            Assert.True(capabilities.IsDebugSessionEnabled());

            // Debug was enabled only on oldName, so after the rename the capabilities read
            // newName's entry: enabled is false and supported is true.
            capabilities.UpdateName(newName);
            capabilities.UpdateChassisOrParentName("PXIChassis2");
            capabilities.UpdateChassisNumber(2);
            Assert.Equal(newName, capabilities.DeviceName);
            Assert.Equal(newName + "/0", capabilities.DefaultSource);
            Assert.False(capabilities.IsDebugSessionEnabled());
            Assert.True(capabilities.IsDebugSessionSupported());
            Assert.Equal("PXIChassis2", capabilities.ChassisOrParentName);
            // The chassis number is compared as ulong.
            Assert.Equal(2ul, capabilities.ChassisNumber);
        }

        [Fact]
        public void ProductNameGivesTheBusAndAbsentDevicesUseStaticCapabilities()
        {
            // For an absent device the given product name "ignored" is not used; the capabilities
            // report PXIe-4139. With no channels the default source is empty.
            var absent = new TestDeviceCapabilities(new DeviceCreationInformation { DeviceName = "Absent1", DevicePresence = DevicePresence.Absent, ProductName = "ignored" }, Expert);

            // The bus comes from the product name: "USB-6001" gives USB, "NI PCI-6251" gives PCI,
            // and "cDAQ-9189" matches neither and gives NA.
            Assert.Equal(BusType.USB, Capabilities("Usb1", "USB-6001").BusType);
            Assert.Equal(BusType.PCI, Capabilities("Pci1", "NI PCI-6251").BusType);
            Assert.Equal(BusType.NA, Capabilities("Eth1", "cDAQ-9189").BusType);
            Assert.Equal("PXIe-4139", absent.ProductName);
            Assert.Equal(string.Empty, absent.DefaultSource);
        }

        [Fact]
        public async Task DriverUtilityAnswersDebugModeForLocalDevicesWithAnExpert()
        {
            MIDriverUtility utility = SessionInformationTests.UtilityOver(SessionInformationTests.DriverWith());
            string supported = AddDevice(true, Expert);
            string unsupported = AddDevice(false, Expert);
            var supportedDevice = new DeviceDescriptor(supported, "Instrument", Capabilities(supported));
            var unsupportedDevice = new DeviceDescriptor(unsupported, "Instrument", Capabilities(unsupported));
            // Same unsupported device, but served by another host, so the utility does not count
            // it as local.
            var remoteDevice = new DeviceDescriptor(unsupported, "Instrument", Capabilities(unsupported), new GrpcDeviceServerIdentifier("remote-host"));

            // Remote devices are skipped. Supported plus remote gives true, and any local
            // unsupported device makes the answer false. A list with no local device at all,
            // whether only remote or empty, also gives false.
            Assert.True(utility.DoesDriverSupportDebugMode(new[] { supportedDevice, remoteDevice }));
            Assert.False(utility.DoesDriverSupportDebugMode(new[] { supportedDevice, unsupportedDevice }));
            Assert.False(utility.DoesDriverSupportDebugMode(new[] { remoteDevice }));
            Assert.False(utility.DoesDriverSupportDebugMode(new DeviceDescriptor[0]));

            Assert.False(utility.DoesDeviceHaveDebugModeEnabled(supportedDevice));
            // DeviceCapabilitiesForSfpType returns the base capabilities type, so the cast is
            // needed to enable debug through the descriptor's own capabilities.
            await ((TestDeviceCapabilities)supportedDevice.DeviceCapabilitiesForSfpType("Instrument")).SetDebugSessionEnabledAsync(true);
            Assert.True(utility.DoesDeviceHaveDebugModeEnabled(supportedDevice));
            // Under the type name OtherInstrument the answer is false although the device now has
            // debug enabled, so the utility's answer also depends on the descriptor's type name.
            Assert.False(utility.DoesDeviceHaveDebugModeEnabled(new DeviceDescriptor(supported, "OtherInstrument", Capabilities(supported))));
        }

        [Fact]
        public void DeviceCanBeMonitoredOnlyWithAMonitorableHighPrioritySessionOnOneOfItsSources()
        {
            // Dev3 gets a copy of the sample session renamed to Dev3, with "Never" in place of
            // "FromAnyProcess".
            MIDriverUtility utility = SessionInformationTests.UtilityOver(SessionInformationTests.DriverWith(
                ("Dev1", SessionInformationTests.SampleSessionInformation),
                ("Dev3", SessionInformationTests.SampleSessionInformation.Replace("Dev1", "Dev3").Replace("FromAnyProcess", "Never"))));

            // Dev1 can be monitored with sources 1 and 0 but not with 1 alone, so its sample
            // session belongs to a source other than Dev1/1; source order does not matter.
            Assert.True(utility.CanMonitorDevice(new DeviceDescriptor("Dev1", "Instrument", Capabilities("Dev1", "NI PXIe-4139", "1", "0"))));
            Assert.False(utility.CanMonitorDevice(new DeviceDescriptor("Dev1", "Instrument", Capabilities("Dev1", "NI PXIe-4139", "1"))));
            // Dev3's session has "Never" where Dev1's has "FromAnyProcess", so it cannot be
            // monitored.
            Assert.False(utility.CanMonitorDevice(new DeviceDescriptor("Dev3", "Instrument", Capabilities("Dev3", "NI PXIe-4139", "0"))));
            Assert.False(utility.CanMonitorDevice(new DeviceDescriptor("Dev1", "Instrument", Capabilities("Dev1"))));
        }
    }
}
