/*
 * Collects string constants that serve as JSON key names for driver description fields such as
 * versions, type, product and simulation settings.
 */
using System;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Each key is readable text with spaces and capitals, so a lookup must use exactly these
    /// strings.
    /// </summary>
    static class CommonJsonConstants
    {
        public const string DriverVersion = "Driver Version";
        public const string FormatVersion = "Format Version";
        public const string DriverType = "Driver Type";
        public const string ProductName = "Product Name";
        public const string RuntimeRegistryKeyLocation = "Runtime Registry Key Location";
        public const string ExpertName = "Expert Name";
        public const string ProductID = "Product ID";
        public const string IsExperimental = "Is Experimental";
        public const string IviSimulationSupported = "IVI Simulation Supported";
        public const string SimulationSetup = "Simulation Setup";
    }
}
