/*
 * Checks VersionExtensions.TryParse: a bare major version gets minor 0, major.minor parses as
 * given, and non-numeric text fails with a 0.0 result.
 */
using System;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class VersionExtensionsTests
    {
        [Theory]
        [InlineData("7", true, "7.0")]
        [InlineData("7.2", true, "7.2")]
        [InlineData("x7", false, "0.0")]
        public void ParsesMajorAndOptionalMinorVersion(string input, bool parsed, string expected)
        {
            Assert.Equal(parsed, VersionExtensions.TryParse(input, out Version result));
            Assert.Equal(Version.Parse(expected), result);
        }
    }
}
