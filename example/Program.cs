/*
 * Runs the driver utility against a simulated driver that serves each device's session information
 * from a folder of <device>.json files. It sets the runtime environment, prints the session
 * answers for every device file and then the terminals. It registers a hardware item and builds
 * capabilities for one device to report debug mode, and picks an error provider for a wrapped
 * driver exception. With a second argument it imports a driver configuration file and prints its
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ivi.Driver;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework;
using NationalInstruments.InstrumentFramework.Error;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ImportExport;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.TestStandIntegration;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using Newtonsoft.Json;
using Stubs;

// The host's part: usage is Example <session-information folder> [driver configuration file].
// TERMINALS_FILE names the terminals file that the native terminal adaptor reads.
const string InstrumentType = "Instrument";
const string ExpertName = "niexpert";
const int DriverConfigurationFormatVersion = 2;

// Without an argument the folder is taken relative to the working directory.
string sessionInformationFolder = args.Length > 0 ? args[0] : Path.Combine("example", "data", "sessions");
var driver = new SimulatedDriver(sessionInformationFolder);

bool environmentSet = MIDriverUtility.TrySetRuntimeEnvironmentToInstrumentStudio(driver.SetRuntimeEnvironment, driver.Initialize);
// Applied is true only if Initialize ran after SetRuntimeEnvironment had stored an environment.
Console.WriteLine($"Runtime environment set: {environmentSet} ({driver.RuntimeEnvironment} {driver.RuntimeEnvironmentVersion}, applied: {driver.IsRuntimeEnvironmentApplied})");

// GetSessionInfo answers a null buffer of size 0 with InsufficientBufferSizeErrorCode and the
// needed size. For a 120-byte file, a second call then needs a buffer of at least 120.
var driverUtility = new MIDriverUtility(driver.GetSessionInfo, InstrumentType, driver.ExpandChannels);
// Devices are exactly the JSON file names without extension, sorted so the output does not follow
// directory order.
foreach (string deviceName in Directory.GetFiles(sessionInformationFolder, "*.json").Select(Path.GetFileNameWithoutExtension).Order())
{
    Console.WriteLine($"Device {deviceName}:");
    // The null capabilities make SourcesForSfpType empty for every instrument type.
    Console.WriteLine($"  persistent: {driverUtility.IsDevicePersistent(new DeviceDescriptor(deviceName, InstrumentType, null))}");
    Console.WriteLine($"  reserved: {driverUtility.IsSessionReservedForDevice(deviceName)}");
    Console.WriteLine($"  high-priority session: {driverUtility.DoesHighPrioritySessionExistForDevice(deviceName)}");
    Console.WriteLine($"  monitorable: {driverUtility.CanMonitorDevice(deviceName)}");
    Console.WriteLine($"  resource names: {string.Join(" ", driverUtility.GetSessionResourceNamesForDevice(deviceName))}");
    Console.WriteLine($"  reserved channels: {string.Join(" ", driverUtility.GetReservedChannelsForDevice(deviceName))}");
    // Each device gets a fresh unique identifier, and true asks for the high-priority session
    // creation strategy.
    string optionString = DriverSessionOptionStringCreationUtility.GetOptionStringForStandaloneSession(
        SessionIdentifierGenerator.Instance.GetUniqueIdentifier(), driverUtility.GetSessionCreationStrategy(true));
    Console.WriteLine($"  new high-priority session: {optionString}");
}

Console.WriteLine($"Terminals: {string.Join(" ", driverUtility.TerminalsInformation.GetAvailableTerminals())}");

var properties = new PropertyBag();
// The alias matches the device name used below. The expert name sits at DriverProgName0 plus index
// 0, and with no property at plus 1, GetExpertIndexedStringValues yields only this one name.
properties.SetProperty(AttributeTag.DriverUserAlias0, (SysProperty)"PXI1Slot2", false);
properties.SetProperty(AttributeTag.DriverProgName0, (SysProperty)ExpertName, false);
properties.SetProperty(new AttributeTag(0x10001000), new SysProperty(true), false);
HardwareManager.LocalInstance.AddItem(properties);
var capabilities = new ExampleDeviceCapabilities(new DeviceCreationInformation { DeviceName = "PXI1Slot2", ProductName = "NI PXIe-4139" }, ExpertName);
var device = new DeviceDescriptor("PXI1Slot2", InstrumentType, capabilities);
// This is awaited before the debug queries so they see the setting already changed.
await capabilities.SetDebugSessionEnabledAsync(true);
Console.WriteLine($"Debug mode on {device.DeviceName} ({capabilities.ProductName}, {capabilities.BusType}): driver supports it: {driverUtility.DoesDriverSupportDebugMode(new[] { device })}, enabled: {driverUtility.DoesDeviceHaveDebugModeEnabled(device)}");

var driverError = new AggregateException(new IviCDriverException("The configuration store could not be opened.", -201232));
// SelectFor gives the highest-ranked exported provider in the utility's assembly that accepts this
// exception, or null when none does.
IErrorInformationProvider provider = ExportedErrorInformationProviders.SelectFor(typeof(MIDriverUtility).Assembly, driverError);
Console.WriteLine($"Driver error {provider.GetErrorCode(driverError)} ({provider.GetType().Name}): {provider.GetShortDescription(driverError)}");

if (args.Length > 1)
{
    // Only UserVisibleException and JsonException are caught. Other failures, such as a missing
    // file in ReadAllText, leave the program.
    try
    {
        var parser = new DriverConfigurationJsonParser(File.ReadAllText(args[1]), DriverConfigurationFormatVersion);
        Console.WriteLine($"Driver configuration {args[1]} (format {parser.FormatVersion}):");
        foreach (DriverConfigurationAttribute attribute in parser.Attributes)
        {
            Console.WriteLine($"  {attribute.ToTestStandAttribute()}");
        }
    }
    catch (Exception e) when (e is UserVisibleException || e is JsonException)
    {
        Console.WriteLine($"Driver configuration {args[1]} not imported: {e.Message}");
    }
}

/// <summary>
/// Capabilities as the driver plug-in derives them; sources are channels 0 and 1.
/// </summary>
internal sealed class ExampleDeviceCapabilities : BaseDeviceCapabilities
{
    public ExampleDeviceCapabilities(IDeviceCreationInformation deviceCreationInformation, string expertName)
        : base(null, deviceCreationInformation)
    {
        ExpertName = expertName;
        ProductName = GetProductName(deviceCreationInformation);
    }

    public override string RuntimeRegistryKeyLocation => string.Empty;

    /// <summary>
    /// The list is rebuilt on each read. For PXI1Slot2 it is PXI1Slot2/0 and PXI1Slot2/1, which
    /// split at the first '/' back into device PXI1Slot2 and channels 0 and 1.
    /// </summary>
    public override IEnumerable<string> Sources => new[] { DeviceName + "/0", DeviceName + "/1" };

    public override bool IsDeviceSupported => true;

    public override bool IsExperimentalDevice => false;

    public override string ExpertName { get; }

    /// <summary>
    /// No source has source-specific capabilities.
    /// </summary>
    public override ISourceCapabilities CapabilitiesForSource(SourceIdentificationInformation sourceIdentificationInformation) => null;

    public override bool SupportsMultipleChannels(SourceIdentificationInformation sourceIdentificationInformation) => true;

    /// <summary>
    /// The capabilities are fixed, so there is nothing to refresh.
    /// </summary>
    protected override void UpdateDeviceCapabilities()
    {
    }

    protected override string GetProductNameFromStaticCapabilities() => string.Empty;
}
