/*
 * Tests MIDriverUtility's reservation, priority, monitoring and channel queries against a
 * SimulatedDriver that serves per-device session JSON from files in a temporary folder. DriverWith
 * writes those files, and UtilityOver wires the driver's session-info and channel-expansion entry
 * points into a utility, so each test controls exactly what the driver reports. Other tests cover
 * answers longer than the first buffer, refusing data in a newer format, per-device caching, a
 * driver entry point that throws, and setting the runtime environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;
using Stubs;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class SessionInformationTests
    {
        /// <summary>
        /// One format-2 session on Dev1 channel 0 with priority -10000, closable from any process
        /// and holding one token. The tests show it counts as a high-priority, monitorable
        /// reservation that matches SessionParameters(3) but not SessionParameters(4).
        /// </summary>
        internal const string SampleSessionInformation = @"{""formatVersion"":2,""oldestCompatibleFormatVersion"":1,""sessions"":[{""resourceName"":""Dev1/0"",""channels"":[""0""],""usesAllChannels"":false,""processID"":1234,""priority"":-10000,""autoCloseBehavior"":""FromAnyProcess"",""tokens"":[97]}]}";

        /// <summary>
        /// A simulated driver over a new folder holding the given device files.
        /// </summary>
        internal static SimulatedDriver DriverWith(params (string DeviceName, string Json)[] devices)
        {
            // Each call gets its own new folder, so devices written for one test are never seen by
            // another.
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach ((string deviceName, string json) in devices)
            {
                // The file name without .json is the device name the driver answers for, so
                // ("Dev1", json) becomes Dev1.json.
                File.WriteAllText(Path.Combine(folder, deviceName + ".json"), json);
            }

            return new SimulatedDriver(folder);
        }

        internal static MIDriverUtility UtilityOver(SimulatedDriver driver)
        {
            // The second argument is the same string the tests pass as a DeviceDescriptor's second
            // argument. Passing ExpandChannels lets sessions without a channel list be resolved to
            // channels.
            return new MIDriverUtility(driver.GetSessionInfo, "Instrument", driver.ExpandChannels);
        }

        [Fact]
        public void ReservationQueriesAnswerFromTheDriversSessionInformation()
        {
            MIDriverUtility utility = UtilityOver(DriverWith(("Dev1", SampleSessionInformation)));

            Assert.True(utility.IsSessionReservedForSource("Dev1/0"));
            // Dev1/1 is not reserved because the only session lists channel "0" alone.
            Assert.False(utility.IsSessionReservedForSource("Dev1/1"));
            Assert.True(utility.IsSessionReservedForDevice("Dev1"));
            Assert.True(utility.DoesHighPrioritySessionExistForSource("Dev1/0"));
            Assert.True(utility.DoesHighPrioritySessionExistForDevice("Dev1"));
            Assert.True(utility.IsSessionMonitorable("Dev1/0"));
            Assert.True(utility.CanMonitorDevice("Dev1"));
            Assert.True(utility.IsSessionReservedByCurrentTask("Dev1/0", new SessionParameters(3)));
            Assert.True(utility.IsHighPrioritySessionReservedByCurrentTask("Dev1/0", new SessionParameters(3)));
            Assert.False(utility.IsSessionReservedByCurrentTask("Dev1/0", new SessionParameters(4)));
            Assert.Equal(new[] { "Dev1/0" }, utility.GetSessionResourceNamesForDevice("Dev1"));
            Assert.Equal(new[] { "0" }, utility.GetReservedChannelsForDevice("Dev1"));
            // This is true for a device the driver has session information for; the next test
            // shows that an unknown device gives false.
            Assert.True(utility.IsDevicePersistent(new DeviceDescriptor("Dev1", "Instrument", null)));
            Assert.IsType<HighPrioritySessionCreationStrategy>(utility.GetSessionCreationStrategy(true));
            Assert.IsType<LowPrioritySessionCreationStrategy>(utility.GetSessionCreationStrategy(false));
        }

        [Fact]
        public void UnknownDeviceHasNoSessions()
        {
            MIDriverUtility utility = UtilityOver(DriverWith(("Dev1", SampleSessionInformation)));

            // Dev9 has no file, so every query finds no sessions and answers false or empty rather
            // than throwing.
            Assert.False(utility.IsDevicePersistent(new DeviceDescriptor("Dev9", "Instrument", null)));
            Assert.False(utility.IsSessionReservedForSource("Dev9/0"));
            Assert.False(utility.IsSessionReservedForDevice("Dev9"));
            Assert.False(utility.DoesHighPrioritySessionExistForSource("Dev9/0"));
            Assert.False(utility.IsSessionMonitorable("Dev9/0"));
            Assert.False(utility.CanMonitorDevice("Dev9"));
            Assert.False(utility.IsSessionReservedByCurrentTask("Dev9/0", new SessionParameters(3)));
            Assert.Empty(utility.GetSessionResourceNamesForDevice("Dev9"));
            Assert.Empty(utility.GetReservedChannelsForDevice("Dev9"));
        }

        [Fact]
        public void SessionInformationLongerThanTheFirstBufferIsReadWhole()
        {
            // Each {0} is replaced by a channel number, giving four sessions Dev2/0 to Dev2/3,
            // each with priority -10001 and autoCloseBehavior Never.
            string session = @"{""resourceName"":""Dev2/{0}"",""channels"":[""{0}""],""priority"":-10001,""autoCloseBehavior"":""Never"",""tokens"":[105]}";
            string json = @"{""formatVersion"":2,""oldestCompatibleFormatVersion"":1,""sessions"":["
                + string.Join(",", new[] { "0", "1", "2", "3" }.Select(channel => session.Replace("{0}", channel))) + "]}";
            MIDriverUtility utility = UtilityOver(DriverWith(("Dev2", json)));

            // This checks the premise that the JSON exceeds the first buffer size, so finding all
            // four sessions shows the answer was read past that first buffer.
            Assert.True(json.Length > SessionInformation.IviErrorMessageMaximumBufferSize);
            Assert.Equal(new[] { "Dev2/0", "Dev2/1", "Dev2/2", "Dev2/3" }, utility.GetSessionResourceNamesForDevice("Dev2"));
            Assert.True(utility.IsSessionReservedForSource("Dev2/3"));
            // Priority -10001 does not count as high priority, unlike the -10000 in the sample.
            Assert.False(utility.DoesHighPrioritySessionExistForSource("Dev2/3"));
        }

        [Fact]
        public void NeverClosingOrLowPrioritySessionsCannotBeMonitored()
        {
            // Only the auto-close behavior changes, so Dev3 stays high priority yet can no longer
            // be monitored.
            string neverCloses = SampleSessionInformation.Replace("FromAnyProcess", "Never");
            // Format 1 carries a single userDefinedToken instead of a tokens array. The asserts
            // show it still matches SessionParameters(3) but, unlike the format-2 sample with the
            // same priority, is not reported as high priority.
            string formatOneLowPriority = @"{""formatVersion"":1,""oldestCompatibleFormatVersion"":1,""sessions"":[{""resourceName"":""Dev4/0"",""channels"":[""0""],""priority"":-10000,""userDefinedToken"":105}]}";
            MIDriverUtility utility = UtilityOver(DriverWith(("Dev3", neverCloses), ("Dev4", formatOneLowPriority)));

            Assert.True(utility.DoesHighPrioritySessionExistForSource("Dev3/0"));
            Assert.False(utility.IsSessionMonitorable("Dev3/0"));
            Assert.False(utility.CanMonitorDevice("Dev3"));
            Assert.True(utility.IsSessionReservedByCurrentTask("Dev4/0", new SessionParameters(3)));
            Assert.False(utility.DoesHighPrioritySessionExistForSource("Dev4/0"));
        }

        [Fact]
        public void SessionInformationFromANewerDriverIsRefused()
        {
            // Raising oldestCompatibleFormatVersion to 3 marks the data as one this utility cannot
            // read, so the query throws instead of parsing it.
            MIDriverUtility utility = UtilityOver(DriverWith(("Dev1", SampleSessionInformation.Replace("\"oldestCompatibleFormatVersion\":1", "\"oldestCompatibleFormatVersion\":3"))));

            var error = Assert.Throws<NotSupportedException>(() => utility.GetSessionResourceNamesForDevice("Dev1"));
            Assert.Equal(Strings.NewDriverVersionErrorMessage, error.Message);
        }

        [Fact]
        public void CacheAsksTheDriverOncePerDevice()
        {
            SimulatedDriver driver = DriverWith(("Dev1", SampleSessionInformation), ("Dev2", SampleSessionInformation.Replace("Dev1", "Dev2")));
            var calls = new List<string>();
            // Wraps the driver entry point to record which resource each call asks about; no
            // channel expander is passed here.
            var utility = new MIDriverUtility((string resourceName, byte[] json, ulong bufferSize, out ulong bufferSizeNeeded) =>
            {
                calls.Add(resourceName);
                return driver.GetSessionInfo(resourceName, json, bufferSize, out bufferSizeNeeded);
            }, "Instrument");
            var cache = new DeviceIdToSessionInfoCache();
            // Discards any calls made while the utility was constructed, so the list holds only
            // calls made by the queries below.
            calls.Clear();

            Assert.True(utility.IsSessionReservedForSource("Dev1/0", cache));
            Assert.True(utility.IsSessionMonitorable("Dev1/0", cache));
            Assert.True(utility.CanMonitorDevice("Dev1", cache));
            Assert.True(utility.DoesHighPrioritySessionExistForSource("Dev2/0", cache));
            Assert.False(utility.IsHighPrioritySessionReservedByCurrentTask("Dev2/0", new SessionParameters(4), cache));
            // Five cached queries across two devices reach the driver only once per device, in
            // first-use order.
            Assert.Equal(new[] { "Dev1", "Dev2" }, calls);
            // A query without the cache bypasses it and calls the driver again, bringing the count
            // to 3.
            Assert.True(utility.IsSessionReservedForSource("Dev1/0"));
            Assert.Equal(3, calls.Count);
        }

        [Fact]
        public void SessionWithoutChannelsReservesTheChannelsTheDriverExpands()
        {
            // The session names a range, "Dev1/0-1", and has no channels list, so which channels
            // it reserves depends on the expander.
            string expandedSession = @"{""formatVersion"":2,""oldestCompatibleFormatVersion"":1,""sessions"":[{""resourceName"":""Dev1/0-1"",""priority"":-10000,""tokens"":[97]}]}";
            SimulatedDriver driver = DriverWith(("Dev1", expandedSession));
            MIDriverUtility utility = UtilityOver(driver);

            Assert.True(utility.IsSessionReservedForSource("Dev1/1"));
            Assert.False(utility.IsSessionReservedForSource("Dev1/2"));
            // Without ExpandChannels, the same session does not reserve Dev1/1.
            Assert.False(new MIDriverUtility(driver.GetSessionInfo, "Instrument").IsSessionReservedForSource("Dev1/1"));
        }

        [Fact]
        public void DriverEntryPointThatThrowsOnTheProbeIsDropped()
        {
            // The driver entry point throws on every call, and the queries below answer false
            // instead of letting the exception out.
            var utility = new MIDriverUtility((string resourceName, byte[] json, ulong bufferSize, out ulong bufferSizeNeeded) =>
                throw new InvalidOperationException("driver not loaded"), "Instrument");

            Assert.False(utility.IsDevicePersistent(new DeviceDescriptor("Dev1", "Instrument", null)));
            Assert.False(utility.IsSessionReservedForDevice("Dev1"));
        }

        [Fact]
        public void RuntimeEnvironmentIsSetAndAppliedInTheDriver()
        {
            SimulatedDriver driver = DriverWith();

            // Passes the driver's setter and initializer. Success means the environment name and
            // this assembly's version reach the driver, and the driver reports them as applied.
            Assert.True(MIDriverUtility.TrySetRuntimeEnvironmentToInstrumentStudio(driver.SetRuntimeEnvironment, driver.Initialize));
            Assert.Equal("InstrumentStudio", driver.RuntimeEnvironment);
            Assert.Equal(typeof(MIDriverUtility).Assembly.GetName().Version!.ToString(), driver.RuntimeEnvironmentVersion);
            Assert.True(driver.IsRuntimeEnvironmentApplied);
            // A setter that throws makes the method return false rather than throw.
            Assert.False(MIDriverUtility.TrySetRuntimeEnvironmentToInstrumentStudio((environment, version, reserved1, reserved2) => throw new InvalidOperationException(), driver.Initialize));
        }
    }
}
