/*
 * Declares the native MXLC entry points and converts their UTF-8 string results into managed
 * strings. Sessions, device containers and terminal containers come back as SafeHandle subclasses,
 * so the runtime destroys them through the matching destroy function. Iterators are raw pointers.
 * A caller walks a container with begin, isEnd and next, and reads each item's fields through
 * getters that take a status by ref.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal static class NIMXLCMethods
    {
        /// <summary>
        /// Every import loads from this one library. If it can't be found, the first call throws
        /// DllNotFoundException, which MXLCSession.CreateSession catches.
        /// </summary>
        internal const string LibraryName = "nimxlcTerminalAdaptor.dll";

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_createSession", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern SessionHandle CreateSession(string hostname, ref NIError_Status status);

        /// <summary>
        /// Takes a raw IntPtr because SessionHandle.ReleaseHandle calls it with its own handle
        /// value. The two container destroy functions follow the same pattern.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_destroySession", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void DestroySession(IntPtr session);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_refreshTerminalCache", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RefreshTerminalCache(SessionHandle session, ref NIError_Status status);

        /// <summary>
        /// I1 matches a one-byte native bool. The default marshaling would treat the result as a
        /// four-byte Win32 BOOL. The other bool imports use the same attribute.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_hasTerminalInformationChanged", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool HasTerminalInformationChanged(SessionHandle session, uint systemChangeNumber, ref NIError_Status status);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_getSystemChangeNumber", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetSystemChangeNumber(SessionHandle session, ref NIError_Status status);

        /// <summary>
        /// Comes back as a DeviceContainerHandle, so disposing it calls DeviceContainer_destroy.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_getDeviceContainer", CallingConvention = CallingConvention.Cdecl)]
        public static extern DeviceContainerHandle GetDeviceContainer(SessionHandle session, ref NIError_Status status);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceContainer_begin", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DeviceContainer_begin(DeviceContainerHandle container);

        /// <summary>
        /// Advances the iterator in place through the ref pointer.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_next", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceIterator_next(ref IntPtr iterator);

        /// <summary>
        /// The caller owns the returned handle and must dispose it. InternalRefreshTerminals wraps
        /// it in a using block.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_getTerminalContainer", CallingConvention = CallingConvention.Cdecl)]
        public static extern TerminalContainerHandle DeviceIterator_getTerminalContainer(DeviceContainerHandle container, IntPtr iterator, ref NIError_Status status);

        /// <summary>
        /// The raw form returns a pointer to a zero-terminated UTF-8 string, which
        /// DeviceIterator_getDeviceName turns into a managed string.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_getDeviceName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DeviceIterator_getDeviceNameRaw(DeviceContainerHandle container, IntPtr iterator, ref NIError_Status status);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_supportsOnBoardClock", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool DeviceIterator_supportsOnBoardClock(DeviceContainerHandle container, IntPtr iterator, ref NIError_Status status);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool DeviceIterator_isEnd(DeviceContainerHandle container, IntPtr iterator);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_DeviceContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceContainer_destroy(IntPtr container);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalContainer_begin", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalContainer_begin(TerminalContainerHandle container);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_next", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TerminalIterator_next(ref IntPtr iterator);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_isEnd", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool TerminalIterator_isEnd(TerminalContainerHandle container, IntPtr iterator);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalContainer_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void TerminalContainer_destroy(IntPtr container);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_getTerminalName", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalIterator_getTerminalNameRaw(TerminalContainerHandle container, IntPtr iterator, ref NIError_Status status);

        [DllImport(LibraryName, EntryPoint = "nimxlc_ta_nimxlc_TerminalIterator_getVisibility", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TerminalIterator_getVisibilityRaw(TerminalContainerHandle container, IntPtr iterator, ref NIError_Status status);

        /// <summary>
        /// These wrappers copy the native string into a managed one straight after the call.
        /// </summary>
        public static string DeviceIterator_getDeviceName(DeviceContainerHandle container, IntPtr iterator, ref NIError_Status status)
        {
            return ConvertUTF8(DeviceIterator_getDeviceNameRaw(container, iterator, ref status));
        }
        public static string TerminalIterator_getTerminalName(TerminalContainerHandle container, IntPtr iterator, ref NIError_Status status)
        {
            return ConvertUTF8(TerminalIterator_getTerminalNameRaw(container, iterator, ref status));
        }
        public static string TerminalIterator_getVisibility(TerminalContainerHandle container, IntPtr iterator, ref NIError_Status status)
        {
            return ConvertUTF8(TerminalIterator_getVisibilityRaw(container, iterator, ref status));
        }

        /// <summary>
        /// Scans byte by byte for the terminating zero, then copies that many bytes and decodes
        /// them as UTF-8. For example, bytes 44 65 76 31 00 give a length of 4 and the string
        /// "Dev1", without the terminator.
        /// </summary>
        public static string ConvertUTF8(IntPtr rawUtf8)
        {
            int len = 0;
            while (Marshal.ReadByte(rawUtf8, len) != 0)
                ++len;

            // If the first byte is zero, the length is 0 and the result is an empty string.
            byte[] buffer = new byte[len];
            Marshal.Copy(rawUtf8, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
