/*
 * Mirrors the native error status struct field by field in sequential layout for by-ref passing.
 * The callback field lets native code grow or free the json buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct NIError_Status
    {
        public int Code;
        public uint Capacity;
        public NIerr_ReallocJson ReallocJson;
        public IntPtr Json;

        public NIError_Status(NIerr_ReallocJson callback)
        {
            Code = 0;
            Capacity = 0;
            ReallocJson = callback;
            Json = IntPtr.Zero;
        }
    }
}
