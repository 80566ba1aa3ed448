/*
 * Tests DriverConfigurationJsonParser, which reads a driver configuration JSON document with
 * format versions and an attribute list, given the newest format version the reader supports.
 * Valid attributes keep their id, name, channel and typed value and convert to TestStand
 * attributes. Files that are incompatible or carry no version raise a UserVisibleException that
 * names the generating tool. Malformed attributes raise a JsonReaderException giving the JSON
 * path.
 */
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ImportExport;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.TestStandIntegration;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class DriverConfigurationTests
    {
        [Fact]
        public void ValidFileGivesItsAttributesAsTestStandAttributes()
        {
            // Format 3 with oldest compatible 1 is accepted by a reader of version 2, since 2 lies
            // within that range. The four attributes cover integer, double, boolean and string
            // values, a missing name and an empty channel.
            const string json = @"{""formatVersion"":3,""oldestCompatibleFormatVersion"":1,""attributes"":[
                {""id"":1150001,""name"":""Voltage Level"",""channel"":""0"",""value"":5},
                {""id"":1150002,""channel"":""1"",""value"":0.25},
                {""id"":1150003,""name"":""Output Enabled"",""channel"":"""",""value"":true},
                {""id"":1150004,""name"":""Sense"",""channel"":""0"",""value"":""Remote""}]}";

            var parser = new DriverConfigurationJsonParser(json, 2);

            Assert.Equal(3, parser.FormatVersion);
            Assert.Equal(1, parser.OldestCompatibleFormatVersion);
            // The integer 5 is read as long 5L; a value of int 5 would not equal it.
            Assert.Equal(new DriverConfigurationAttribute(1150001, "Voltage Level", "0", 5L), parser.Attributes[0]);
            Assert.Equal(new object[] { 5L, 0.25, true, "Remote" }, parser.Attributes.Select(attribute => attribute.Value));
            // A missing name becomes an empty string, not null.
            Assert.Equal(string.Empty, parser.Attributes[1].Name);
            // The conversion keeps id, name and value and drops the channel.
            Assert.Equal(new TestStandAttribute(1150003, "Output Enabled", true), parser.Attributes[2].ToTestStandAttribute());
        }

        [Fact]
        public void IncompatibleOrUnversionedFileNamesItsGenerator()
        {
            // Oldest compatible format 3 is above the supported 2, so the file is rejected, and
            // the message is filled with the generator's name and version.
            var tooNew = Assert.Throws<UserVisibleException>(() => new DriverConfigurationJsonParser(
                @"{""formatVersion"":4,""oldestCompatibleFormatVersion"":3,""generatedBy"":{""name"":""Panel"",""version"":""9.1""},""attributes"":[]}", 2));
            // A file with no version fields is also rejected; the unknown-detail text fills both
            // placeholders.
            var unversioned = Assert.Throws<UserVisibleException>(() => new DriverConfigurationJsonParser(@"{""attributes"":[]}", 2));

            Assert.Equal(string.Format(Strings.DriverConfigurationJsonParser_ParsedVersionIsNotCompatibleError, "Panel", "9.1"), tooNew.Message);
            // These checks ensure the resource string really contains both placeholders rather
            // than only matching the formatted copy.
            Assert.Contains("Panel", tooNew.Message);
            Assert.Contains("9.1", tooNew.Message);
            Assert.Equal(string.Format(Strings.DriverConfigurationJsonParser_ParsedVersionIsNotCompatibleError,
                Strings.DriverConfigurationJsonParser_UnknownErrorDetail, Strings.DriverConfigurationJsonParser_UnknownErrorDetail), unversioned.Message);
        }

        [Fact]
        public void MalformedAttributesNameTheirLocation()
        {
            var missingChannel = Assert.Throws<JsonReaderException>(() => new DriverConfigurationJsonParser(
                "{\"formatVersion\":2,\"oldestCompatibleFormatVersion\":1,\n\"attributes\":[{\"id\":1,\"value\":2}]}", 2));
            // A null value is rejected at the value's own path, attributes[0].value.
            var nullValue = Assert.Throws<JsonReaderException>(() => new DriverConfigurationJsonParser(
                @"{""formatVersion"":2,""oldestCompatibleFormatVersion"":1,""attributes"":[{""id"":1,""channel"":""0"",""value"":null}]}", 2));
            // An array where the id number belongs gives an unexpected-data-type error.
            var wrongType = Assert.Throws<JsonReaderException>(() => new DriverConfigurationJsonParser(
                @"{""formatVersion"":2,""oldestCompatibleFormatVersion"":1,""attributes"":[{""id"":[1],""channel"":""0"",""value"":1}]}", 2));

            Assert.Contains("\"channel\" key at path \"attributes[0]\", line 2", missingChannel.Message);
            Assert.Contains("path \"attributes[0].value\"", nullValue.Message);
            Assert.Contains("Unexpected data type", wrongType.Message);
        }
    }
}
