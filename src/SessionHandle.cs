/*
 * Owns the native session pointer and calls DestroySession on release, treating zero as invalid.
 * The parameterless constructor gives the empty handle used when the library is missing.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal class SessionHandle : SafeHandle
    {
        internal SessionHandle()
            : this(IntPtr.Zero)
        {
        }

        internal SessionHandle(IntPtr handle) : base(handle, true) { }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            NIMXLCMethods.DestroySession(handle);
            handle = IntPtr.Zero;
            return true;
        }
    }
}
