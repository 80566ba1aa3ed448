using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ImportExport;
using NationalInstruments.InstrumentFramework.TestStandIntegration;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.TestStandIntegration
{
    /// <summary>
    /// Provides extension methods for <see cref="DriverConfigurationAttribute"/> objects.
    /// </summary>
    public static class DriverConfigurationAttributeExtensions
    {
        /// <summary>
        /// Converts a <see cref="DriverConfigurationAttribute"/> into a <see cref="TestStandAttribute"/>.
        /// </summary>
        /// <param name="attribute">The attribute to convert.</param>
        /// <returns>Converted attribute.</returns>
        public static TestStandAttribute ToTestStandAttribute(this DriverConfigurationAttribute attribute)
        {
            // Channel is not carried into the converted attribute. Only the id, name and value
            // pass through.
            return new TestStandAttribute(attribute.Id, attribute.Name, attribute.Value);
        }
    }
}
