namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ImportExport
{
    /// <summary>
    /// Represents a driver configuration attribute.
    /// </summary>
    /// <param name="Id">Identifier assigned to this attribute.</param>
    /// <param name="Name">Name assigned to this attribute.</param>
    /// <param name="Channel">Channel to which this attribute is applied.</param>
    /// <param name="Value">Value assigned to this attribute.</param>
    public record DriverConfigurationAttribute(int Id, string Name, string Channel, object Value);
}
