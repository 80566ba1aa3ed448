/*
 * Finds the one local SystemAPI hardware item whose user alias and driver expert list match a
 * device, then reads its properties and writes single properties back. The lookup happens once in
 * the constructor, and its outcome stays fixed for the object's lifetime. When no item or more
 * than one item matches, the manager stays unvalidated: reads return defaults, and writes return
 * NotValidatedPropertyBagReturnCode without touching SystemAPI. A write copies the whole property
 * bag, saves it and then refreshes only the changed attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using NationalInstruments.SystemApi.SystemManagement;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Reads and writes the SystemAPI properties of a single local device.
    /// </summary>
    internal sealed class PropertyBagManager
    {
        public const string DAQmxSystemApiExpertName = "daqmx";
        /// <summary>
        /// Returned by writes on an unvalidated manager instead of a save result.
        /// </summary>
        public const int NotValidatedPropertyBagReturnCode = int.MaxValue;
        private const char ExpertNameSeparator = ',';

        private readonly Guid _guid;
        private readonly IReadOnlyPropertyBag _readBag;
        private readonly bool _propertyBagIsNotValidated;
        private readonly HardwareManager _localhostManager = HardwareManager.LocalInstance;

        public PropertyBagManager(string deviceName, string expertName)
        {
            List<Tuple<Guid, IReadOnlyPropertyBag>> matchingItems = new List<Tuple<Guid, IReadOnlyPropertyBag>>();
            // Every local item is tested, so the cost grows with the number of hardware items on
            // the system.
            foreach (IReadOnlyPropertyBag item in _localhostManager.GetAllItems(propertyBag => IsMatchingDevice(propertyBag, deviceName, expertName)))
            {
                matchingItems.Add(Tuple.Create(_localhostManager.GetItemId(item), item));
            }

            // The device must be identified by exactly one item.
            if (matchingItems.Count != 1)
            {
                // _readBag and _guid are left unset; the flag keeps every later method from using
                // them.
                _propertyBagIsNotValidated = true;
                return;
            }

            Tuple<Guid, IReadOnlyPropertyBag> matchingItem = matchingItems.First();
            _guid = matchingItem.Item1;
            _readBag = matchingItem.Item2;
        }

        public T GetPropertyOrDefault<T>(AttributeTag attributeTag, T defaultValue)
        {
            if (_propertyBagIsNotValidated || !_readBag.ContainsProperty(attributeTag))
            {
                return defaultValue;
            }

            return GetProperty<T>(attributeTag);
        }

        public T GetProperty<T>(AttributeTag attributeTag)
        {
            if (_propertyBagIsNotValidated)
            {
                // Unlike GetPropertyOrDefault, this returns default(T), such as null or false,
                // when unvalidated; on a validated bag the value is cast with (T), so a stored
                // value of another type throws InvalidCastException.
                return default(T);
            }

            return (T)_readBag.GetProperty(attributeTag).Value;
        }

        public string GetDeviceName()
        {
            // Returns null when unvalidated.
            return GetProperty<string>(AttributeTag.DriverUserAlias0);
        }

        public async Task<int> SetPropertyAsync(AttributeTag tagOfChangedAttribute, uint value)
        {
            return await SetPropertyAsync(tagOfChangedAttribute, new SysProperty(value));
        }

        public async Task<int> SetPropertyAsync(AttributeTag tagOfChangedAttribute, bool value)
        {
            return await SetPropertyAsync(tagOfChangedAttribute, new SysProperty(value));
        }

        private static bool IsMatchingDevice(IReadOnlyPropertyBag propertyBag, string deviceName, string expertName)
        {
            bool nameMatches = propertyBag[AttributeTag.DriverUserAlias0] == (SysProperty)deviceName;
            List<string> driverExperts = propertyBag.GetExpertIndexedStringValues(AttributeTag.DriverProgName0).ToList();
            // The expert name may list several names separated by commas; the item matches if it
            // lists any of them, or if it lists "daqmx" whatever was asked. For example "a,b"
            // matches an item listing "b" or "daqmx".
            bool expertMatches = expertName.Split(ExpertNameSeparator).Any(name => driverExperts.Contains(name))
                || driverExperts.Contains(DAQmxSystemApiExpertName);
            return nameMatches && expertMatches;
        }

        private async Task<int> SetPropertyAsync(AttributeTag tagOfChangedAttribute, SysProperty sysProperty)
        {
            if (_propertyBagIsNotValidated)
            {
                return NotValidatedPropertyBagReturnCode;
            }

            PropertyBag saveBag = new PropertyBag();
            // Every existing attribute is copied with the flag false, and only the changed one is
            // set with true, so the saved bag carries the full item.
            foreach (AttributeTag attributeTag in _readBag.AttributeTags)
            {
                saveBag.SetProperty(attributeTag, _readBag[attributeTag], false);
            }

            saveBag.SetProperty(tagOfChangedAttribute, sysProperty, true);
            int returnCode = Save(saveBag);
            // The refresh runs after the save, whatever code the save returned, and reloads only
            // the changed attribute.
            await RefreshAttributesAsync(tagOfChangedAttribute);
            return returnCode;
        }

        private int Save(PropertyBag saveBag)
        {
            return _localhostManager.SaveItem(_guid, saveBag, null, null, out _, out _);
        }

        private async Task RefreshAttributesAsync(params AttributeTag[] tagsToRefresh)
        {
            await _localhostManager.RefreshSingleItemAsync(_guid, tagsToRefresh);
        }
    }
}
