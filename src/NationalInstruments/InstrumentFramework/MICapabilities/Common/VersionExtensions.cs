using System;
using System.Text.RegularExpressions;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common
{
    /// <summary>   
    /// Provides helper methods to parse and interpret version numbers.
    /// </summary>
    public static class VersionExtensions
    {
        private const int DefaultMajorVersionNumber = 0;
        private const int DefaultMinorVersionNumber = 0;

        /// <summary>
        /// Accepts "7" or "7.2", anchored so text around the number makes the whole input fail.
        /// </summary>
        private static readonly string _majorMinorVersionRegexPattern = @"(?<major>\d+)(\.(?<minor>\d+))?";

        private static readonly Regex _majorMinorVersionRegex = new Regex($"^{_majorMinorVersionRegexPattern}$");

        private const string MajorGroup = "major";
        private const string MinorGroup = "minor";

        /// <summary>   
        /// Parse a string to check if it is valid giving the pattern contains the matching group names "major" and "minor".
        /// </summary>
        public static bool TryParse(string input, out Version result)
        {
            Match match = _majorMinorVersionRegex.Match(input);

            if (match.Groups[MajorGroup].Success)
            {
                string majorNumber = match.Groups[MajorGroup].Value;

                if (match.Groups[MinorGroup].Success)
                {
                    // With both parts present the original input is parsed as is, for example
                    // "7.2" gives 7.2.
                    return Version.TryParse(input, out result);
                }

                // A major-only input gets a zero minor, for example "7" becomes 7.0, because
                // Version.TryParse rejects a single component.
                return Version.TryParse($"{majorNumber}.{DefaultMinorVersionNumber}", out result);
            }

            // On failure the result is 0.0 rather than null.
            result = new Version(DefaultMajorVersionNumber, DefaultMinorVersionNumber);
            return false;
        }
    }
}
