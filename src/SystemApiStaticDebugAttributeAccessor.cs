/*
 * Reads and writes a device's debug-session attributes through a PropertyBagManager created once
 * in the constructor, so the device lookup happens at construction and every later call uses its
 * result. Reads return false both when the attribute is absent and when anything throws. Writes
 * let exceptions through and discard the save's return code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Debug;
using NationalInstruments.SystemApi;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// Reads and writes the debug session attributes of a device through SystemAPI.
    /// </summary>
    internal sealed class SystemApiStaticDebugAttributeAccessor : IRemoteDebugAttributeAccessor
    {
        private const uint DebugDisabled = 0;
        private const uint DebugEnabled = 1;

        /// <summary>
        /// Attribute tags for the three debug settings; the support and out-of-process flags are
        /// read as bools, and the configuration as a uint.
        /// </summary>
        private static readonly AttributeTag _isDebugSessionSupportedTag = new AttributeTag(0x10001000);
        private static readonly AttributeTag _debugSessionConfigurationTag = new AttributeTag(0x10002000);
        private static readonly AttributeTag _debugSessionServerIsOutOfProcessTag = new AttributeTag(0x10003000);

        /// <summary>
        /// Used in both directions, so reads and writes of the configuration agree on which uint
        /// means enabled.
        /// </summary>
        private static readonly IDriverValueConverter<bool, uint> _debugSessionConfigurationStateConverter =
            DriverValueConverterFactory.Create<bool, uint>(new Dictionary<bool, uint>
            {
                { false, DebugDisabled },
                { true, DebugEnabled },
            });

        private readonly PropertyBagManager _propertyBagManager;

        internal SystemApiStaticDebugAttributeAccessor(string deviceName, string expertName)
        {
            _propertyBagManager = new PropertyBagManager(deviceName, expertName);
        }

        public bool IsDebugSessionSupported()
        {
            try
            {
                return _propertyBagManager.GetPropertyOrDefault(_isDebugSessionSupportedTag, false);
            }
            catch
            {
                return false;
            }
        }

        public bool IsDebugSessionEnabled()
        {
            try
            {
                // An absent attribute defaults to DebugDisabled, which converts to false.
                uint debugSessionConfiguration = _propertyBagManager.GetPropertyOrDefault(_debugSessionConfigurationTag, DebugDisabled);
                return _debugSessionConfigurationStateConverter.ConvertValueFromDriver(debugSessionConfiguration);
            }
            catch
            {
                return false;
            }
        }

        public bool IsDebugSessionServerOutOfProcess()
        {
            try
            {
                return _propertyBagManager.GetPropertyOrDefault(_debugSessionServerIsOutOfProcessTag, false);
            }
            catch
            {
                return false;
            }
        }

        public async Task SetDebugSessionEnabledAsync(bool newValue)
        {
            uint debugSessionConfiguration = _debugSessionConfigurationStateConverter.ConvertValueToDriver(newValue);
            // The int result, including NotValidatedPropertyBagReturnCode for an unmatched device,
            // is ignored, so the task completes normally even when nothing was saved.
            await _propertyBagManager.SetPropertyAsync(_debugSessionConfigurationTag, debugSessionConfiguration);
        }

        public async Task SetDebugSessionServerOutOfProcessAsync(bool newValue)
        {
            // Stored as a bool property, unlike the configuration, which goes through the
            // converter as a uint.
            await _propertyBagManager.SetPropertyAsync(_debugSessionServerIsOutOfProcessTag, newValue);
        }
    }
}
