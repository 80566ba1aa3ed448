using NationalInstruments.Core;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    /// <summary>
    /// This class represents the error struct in NI_Error.h
    /// </summary>
    internal class NIErrStatus : Disposable
    {
        private const int MaxJsonCapacity = int.MaxValue;
        private const int MinJsonSize = 512;

        private NIError_Status _internalStatus;
        private OnError _onError;

        public NIErrStatus()
            : this(null)
        {
        }

        public NIErrStatus(OnError callOnError)
        {
            // The realloc callback is stored in the struct so native code can grow the json buffer
            // through managed allocation.
            _internalStatus = new NIError_Status(ReallocCallback);
            _onError = callOnError;
        }

        /// <remarks>Dealloc's any data in the struct and sets the code to Success.</remarks>
        public void Reset()
        {
            DeallocJson(ref _internalStatus);
            _internalStatus.Code = 0;
        }

        /// <remarks>Sets the code to Success and resets the json to its initial value.</remarks>
        public void Clear()
        {
            _internalStatus.Code = 0;
            SetJsonBuffer(string.Empty);
        }

        /// <remarks>
        /// The code of 'other' is assigned only if <see cref="AssignmentAllowed"/> permits it.
        /// If the code was assigned, the json of 'other' is copied as well.
        /// </remarks>
        public bool Assign(NIErrStatus other, ref bool success)
        {
            if (SetCode(other.GetCode()))
            {
                success = SetJsonBuffer(other.GetJson());
                return true;
            }

            return false;
        }

        /// <remarks>
        /// The code of 'other' is assigned only if <see cref="AssignmentAllowed"/> permits it.
        /// If the code was assigned, the json of 'other' is copied as well.
        /// </remarks>
        public bool Assign(NIErrStatus other)
        {
            bool success = true;
            return Assign(other, ref success);
        }

        public int GetCode()
        {
            return _internalStatus.Code;
        }

        public string GetJson()
        {
            // A capacity of zero means no buffer has been allocated, and Json may be zero.
            if (_internalStatus.Capacity == 0)
            {
                return string.Empty;
            }

            // Could do this with a pointer instead of copying it to a new memory location now, but copying it means we don't have to worry about whether the value is accessible or not
            byte[] rawBytes = new byte[_internalStatus.Capacity];
            Marshal.Copy(_internalStatus.Json, rawBytes, 0, rawBytes.Length);
            int descLength = 0;
            // The scan stops at the first zero byte and never reads the last byte, which holds the
            // terminator character rather than text.
            for (; descLength < _internalStatus.Capacity - 1 && rawBytes[descLength] != 0; ++descLength)
            {
                // the for loop already checks everything we need here.
            }

            return Encoding.UTF8.GetString(rawBytes, 0, descLength);
        }

        public bool AssignmentAllowed(int code)
        {
            // A fatal code may replace success or a warning but not another fatal code. A warning
            // may replace only success. Zero is never allowed, so success is restored only by
            // Reset or Clear.
            return (code < 0 && _internalStatus.Code >= 0) || (code > 0 && _internalStatus.Code == 0);
        }

        /// <summary>
        /// Returns true if code == 0
        /// </summary>
        public bool IsSuccess()
        {
            return _internalStatus.Code == 0;
        }

        /// <summary>
        /// Returns true if code less than zero.
        /// </summary>
        public bool IsFatal()
        {
            return _internalStatus.Code < 0;
        }

        /// <summary>
        /// Returns false if code less than zero.
        /// </summary>
        public bool IsNotFatal()
        {
            return !IsFatal();
        }

        /// <summary>
        /// Returns true if code is greater than zero.
        /// </summary>
        public bool IsWarning()
        {
            return _internalStatus.Code > 0;
        }

        /// <summary>
        /// Returns false if code is greater than zero.
        /// </summary>
        public bool IsNotWarning()
        {
            return !IsWarning();
        }

        /// <summary>
        /// Sets the code and resets the json to its initial value.
        /// </summary>
        /// <remarks>
        /// Errors (negative codes) can only be assigned if the current code is not an error, so the first error is kept.
        /// Warnings (positive codes) can only be assigned if the current code is Success.
        /// </remarks>
        public bool SetCode(int code)
        {
            if (AssignmentAllowed(code))
            {
                _internalStatus.Code = code;
                // Reset the json so it does not describe a previous code.
                SetJsonBuffer(string.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Directly sets the json buffer to 'newValue', followed by the termination character.
        /// </summary>
        /// <param name="newValue">UTF8 encoded JSON string with all necessary information to set the internal status json buffer</param>
        /// <returns>True if setting the new description was successful, false if it was not (likely a memory error).</returns>
        public bool SetJsonBuffer(string newValue)
        {
            byte[] rawBytes;
            if (string.IsNullOrEmpty(newValue))
            {
                rawBytes = _initialJson;
            }
            else
            {
                rawBytes = Encoding.UTF8.GetBytes(newValue);
            }

            // Attempt to reallocate enough room to fit the new value plus null + truncation characters.
            if ((rawBytes.Length > (int)(_internalStatus.Capacity - 2))
                && !_internalStatus.ReallocJson(ref _internalStatus, (uint)rawBytes.Length + 2))
            {
                // Two extra bytes leave room for a zero after the text and for the terminator in
                // the last slot; "{}" needs capacity 4. Growth goes through the callback, so the
                // buffer is at least 512 bytes.
                return false;
            }

            // The whole capacity is written: the text, then zero padding, then the terminator in
            // the last byte.
            for (int i = 0; i < _internalStatus.Capacity; i++)
            {
                byte value = 0;
                if (i < rawBytes.Length)
                {
                    value = rawBytes[i];
                }
                else if (i == _internalStatus.Capacity - 1)
                {
                    value = _jsonTermChar;
                }

                Marshal.WriteByte(_internalStatus.Json, i, value);
            }

            return true;
        }

        internal static void DeallocJson(ref NIError_Status s)
        {
            if (s.Capacity != 0)
            {
                Marshal.FreeHGlobal(s.Json);
            }

            s.Capacity = 0;
            s.Json = IntPtr.Zero;
        }

        internal static bool ReallocCallback(ref NIError_Status s, uint size)
        {
            try
            {
                // Dealloc if size == 0
                if (size == 0)
                {
                    // A size of zero frees the buffer and still reports success.
                    DeallocJson(ref s);
                    return true;
                }
                // size is <= capacity
                else if (size <= s.Capacity)
                {
                    // The buffer never shrinks; a request that already fits leaves it unchanged.
                    return true;
                }
                else if (size > MaxJsonCapacity)
                {
                    // Requests above int.MaxValue fail because the size is later cast to int for
                    // AllocHGlobal.
                    return false;
                }
                else
                {
                    size = CalcDescSizeToAllocate(size);

                    int startingIndex = 0;
                    // allocate new memory
                    if (s.Capacity == 0)
                    {
                        // A new buffer starts as "{}" followed by zeros.
                        s.Json = Marshal.AllocHGlobal((int)size);
                        for (int indexBytes = 0; indexBytes < _initialJson.Length; indexBytes++)
                        {
                            Marshal.WriteByte(s.Json, indexBytes, _initialJson[indexBytes]);
                        }
                        startingIndex = _initialJson.Length;
                    }
                    // reallocate existing memory
                    else
                    {
                        s.Json = Marshal.ReAllocHGlobal(s.Json, (IntPtr)size);
                        // When the buffer grows, the old last byte (the terminator) is zeroed
                        // along with the new space, so only the new last byte holds it.
                        startingIndex = (int)s.Capacity - 1;
                    }

                    // zero the rest of the buffer
                    for (int indexBytes = startingIndex; indexBytes < size; indexBytes++)
                    {
                        Marshal.WriteByte(s.Json, indexBytes, 0);
                    }

                    // Capacity is set after the buffer is complete, so an exception here leaves
                    // the old capacity in place.
                    Marshal.WriteByte(s.Json, (int)size - 1, _jsonTermChar);

                    // update capacity last
                    s.Capacity = size;
                }

                return true;
            }
            catch (OutOfMemoryException)
            {
                // An allocation failure is reported as false instead of propagating through the
                // native caller.
                return false;
            }
        }

        internal NIError_Status GetCStatus()
        {
            return _internalStatus;
        }

        internal void UpdateCStatus(NIError_Status status)
        {
            // Native calls fill a copy of the struct. This adopts the copy's code and buffer,
            // which this object then frees on disposal.
            _internalStatus = status;
        }

        protected override void DisposeUnmanagedResources()
        {
            // The error callback runs only for fatal codes, and before the buffer is freed so it
            // can still read the json.
            if (_onError != null && IsFatal())
            {
                _onError(this);
            }

            DeallocJson(ref _internalStatus);
        }

        private static uint CalcDescSizeToAllocate(uint size)
        {
            // Small requests round up to 512 to avoid repeated growth.
            if (size <= MinJsonSize)
            {
                return MinJsonSize;
            }

            // we subtract 1 just in-case size is an exact power of 2 already.
            // otherwise, this algorithm would result with 2X the necessary amount of memory being allocated.
            size -= 1;
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            // Spreading the highest set bit downward rounds up to the next power of two; 600
            // becomes 1024, and 1024 stays 1024 because of the earlier subtraction.
            ++size;
            return size;
        }

        private static readonly byte[] _initialJson = Encoding.UTF8.GetBytes("{}");
        private static readonly byte _jsonTermChar = Encoding.UTF8.GetBytes("J")[0];
    }
}
