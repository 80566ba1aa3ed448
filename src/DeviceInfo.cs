/*
 * Holds one device's name, its on-board clock flag and its public and advanced terminals. Each
 * terminal is built with the device name. Instances order by name, which lets a SortedSet keep
 * devices sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal class DeviceInfo : IComparable<DeviceInfo>
    {
        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
        }
        public bool SupportsOnBoardClock
        {
            get
            {
                return _supportsOnBoardClock;
            }
        }
        public IList<Terminal> PublicTerminals
        {
            get
            {
                return _publicTerminals;
            }
        }
        public IList<Terminal> AdvancedTerminals
        {
            get
            {
                return _advancedTerminals;
            }
        }

        internal DeviceInfo(string name, bool supportsClock, IEnumerable<string> publicTerminalNames, IEnumerable<string> advancedTerminalNames)
        {
            _deviceName = name;
            _supportsOnBoardClock = supportsClock;
            // Select is evaluated here, once, into a new list, so later changes to the caller's
            // sequences don't reach this object.
            _publicTerminals = new List<Terminal>(publicTerminalNames.Select(term => new Terminal(name, term)));
            _advancedTerminals = new List<Terminal>(advancedTerminalNames.Select(term => new Terminal(name, term)));
        }


        public int CompareTo(DeviceInfo other)
        {
            // This is the culture-sensitive string comparison. Two devices with the same name
            // compare equal, so a SortedSet keeps only the first one added.
            return _deviceName.CompareTo(other._deviceName);
        }

        private string _deviceName;
        private bool _supportsOnBoardClock;
        private List<Terminal> _publicTerminals;
        private List<Terminal> _advancedTerminals;
    }
}
