/*
 * Queries a device list in two ways: whether any device has an on-board clock, and a lazily
 * evaluated projection of terminals filtered by device name and visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal static class TerminalCacheExtensions
    {
        /// <summary>
        /// Determines if given terminal cache supports on-board clocks.
        /// </summary>
        /// <param name="terminalCache">The terminal cache to check</param>
        /// <returns>True, if any of the devices support on board clocks</returns>
        public static bool SupportsOnBoardClock(this IEnumerable<DeviceInfo> terminalCache)
        {
            return terminalCache.Any(device => device.SupportsOnBoardClock);
        }

        /// <summary>
        /// For each matching device, in cache order, yields its public terminals and then, if
        /// showAdvancedTerminals is set, its advanced ones. The selector receives the device name
        /// and the terminal. Nothing runs until the result is enumerated.
        /// </summary>
        public static IEnumerable<T> FilterSelect<T>(
            this IEnumerable<DeviceInfo> terminalCache,
            Func<string, Terminal, T> selector,
            bool showAdvancedTerminals,
            bool filterByDevice,
            string filterDeviceName)
        {
            foreach (DeviceInfo device in terminalCache)
            {
                // A device passes when filtering is off or the filter name is null or empty.
                // Otherwise the names must match exactly, with case-sensitive ordinal comparison.
                if (!filterByDevice || string.IsNullOrEmpty(filterDeviceName) || device.DeviceName.Equals(filterDeviceName))
                {
                    foreach (Terminal term in device.PublicTerminals)
                    {
                        yield return selector(device.DeviceName, term);
                    }

                    if (showAdvancedTerminals)
                    {
                        foreach (Terminal term in device.AdvancedTerminals)
                        {
                            yield return selector(device.DeviceName, term);
                        }
                    }
                }
            }
        }
    }

}
