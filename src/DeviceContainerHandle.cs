/*
 * Owns a native device-container pointer and destroys it through DeviceContainer_destroy when the
 * SafeHandle releases it. A zero pointer counts as invalid, so the runtime does not release it.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal class DeviceContainerHandle : SafeHandle
    {
        internal DeviceContainerHandle(IntPtr handle) : base(handle, true)
        {
        }

        /// <summary>
        /// Interop needs a parameterless constructor to build this handle when a native call
        /// returns it, and that constructor can be private.
        /// </summary>
        private DeviceContainerHandle()
            : this(IntPtr.Zero)
        {
        }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            NIMXLCMethods.DeviceContainer_destroy(handle);
            handle = IntPtr.Zero;
            return true;
        }
    }
}
