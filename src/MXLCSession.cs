/*
 * Wraps one native MXLC session and keeps a sorted cache of devices and their terminals, together
 * with the system change number the cache was read at. A session is created either directly by
 * CreateSession or once in the background through InitializeSessionExactlyOnce, and the query
 * methods first wait for that background task. RefreshTerminalCache walks the native device and
 * terminal iterators under _sessionLock. It replaces the cache and the change number only when no
 * fatal status occurred, so HaveTerminalsChanged can compare the stored number against the
 * library. If the native library is missing, the session handle is zero and the refresh and change
 * checks return at once.
 */
using NationalInstruments.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal class MXLCSession : Disposable
    {
        #region Properties
        /// <summary>
        /// The default Lazy mode is thread-safe, so every caller shares the one instance built on
        /// first access.
        /// </summary>
        public static MXLCSession Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        #endregion

        #region Interface
        public void CreateSession()
        {
            lock (_sessionLock)
            {
                try
                {
                    // When disposed, the wrapper calls LogNIErrStatus if the code is fatal.
                    using (var status = new NIErrStatus(LogNIErrStatus))
                    {
                        NIError_Status status_c = new NIError_Status();
                        _internalSession = NIMXLCMethods.CreateSession(string.Empty, ref status_c);
                        // Copies the native result into the wrapper so that its code decides
                        // whether the dispose-time callback runs.
                        status.UpdateCStatus(status_c);
                    }
                }
                catch (DllNotFoundException)
                {
                    // Runtimes earlier that 2024q3 did not include the MXLC, but there exist hardware
                    // drivers that unconditionally try to build their terminals and assume that
                    // MXLC exists. Therefore, we create an empty session if MXLC was not found
                    _internalSession = new SessionHandle();
                }
            }
        }

        /// <summary>
        /// Only the first call starts the task. Later calls leave it in place, even if they pass
        /// another activity manager. _sessionTaskLock makes the check and the assignment one step.
        /// </summary>
        public void InitializeSessionExactlyOnce(IScheduledActivityManager activityManager)
        {
            lock (_sessionTaskLock)
            {
                if (_createSessionTask == null)
                {
                    _createSessionTask = InitializeSessionExactlyOnceAsync(activityManager);
                }
            }
        }

        /// <summary>
        /// Blocks until a started background creation finishes, and returns at once if none was
        /// started or it has already completed. Holding _sessionTaskLock during the wait also holds
        /// up callers of InitializeSessionExactlyOnce.
        /// </summary>
        public void WaitForCreateSessionTask()
        {
            lock (_sessionTaskLock)
            {
                if (_createSessionTask != null && !_createSessionTask.IsCompleted)
                {
                    _createSessionTask.SynchronouslyWait();
                }
            }
        }

        /// <summary>
        /// Returns true when the library reports terminal data newer than the stored
        /// _systemChangeNumber. Before the first successful refresh, that number is 0.
        /// </summary>
        public bool HaveTerminalsChanged()
        {
            WaitForCreateSessionTask();

            // MXLC is not installed
            if (_internalSession.IsInvalid)
            {
                return false;
            }

            var result = false;
            lock (_sessionLock)
            {
                using (var status = new NIErrStatus(LogNIErrStatus))
                {
                    NIError_Status status_c = new NIError_Status();
                    result = NIMXLCMethods.HasTerminalInformationChanged(_internalSession, _systemChangeNumber, ref status_c);
                    status.UpdateCStatus(status_c);
                }
            }

            return result;
        }

        /// <summary>
        /// Errors inside InternalRefreshTerminals stop the walk but are not thrown. After a fatal
        /// status, the previous cache and change number stay.
        /// </summary>
        public void RefreshTerminalCache()
        {
            WaitForCreateSessionTask();

            // MXLC is not installed
            if (_internalSession.IsInvalid)
            {
                return;
            }

            lock (_sessionLock)
            {
                using (var status = new NIErrStatus(LogNIErrStatus))
                {
                    // We want to report _all_ the MXLC errors, so we call the
                    // private function so the function below doesn't try to report errors when status goes out of scope
                    InternalRefreshTerminals(status);
                }
            }
        }

        /// <summary>
        /// Returns a copy in sorted device order, so callers can enumerate it outside the lock
        /// while a refresh swaps _devices.
        /// </summary>
        public List<DeviceInfo> GetTerminalCache()
        {
            lock (_sessionLock)
            {
                return new List<DeviceInfo>(_devices);
            }
        }

        public uint GetSystemChangeNumber()
        {
            lock (_sessionLock)
            {
                return _systemChangeNumber;
            }
        }
        #endregion

        #region Disposable Members
        /// <summary>
        /// Waits for a pending background creation first, so the session it creates is the one
        /// disposed.
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            WaitForCreateSessionTask();

            if (!_internalSession.IsInvalid)
            {
                _internalSession.Dispose();
            }
        }

        #endregion

        #region Private Members
        private async Task InitializeSessionExactlyOnceAsync(IScheduledActivityManager activityManager)
        {
            // CreateSession runs only after the activity manager's background continuation resumes
            // this method.
            await activityManager.ContinueOnBackground(AsyncTaskPriority.MediumHigh, nameof(InitializeSessionExactlyOnceAsync));
            CreateSession();
        }

        /// <summary>
        /// Reads the change number before refreshing. If terminals change during the walk, the
        /// stored number is older than the library's, so HaveTerminalsChanged reports true again.
        /// </summary>
        private void InternalRefreshTerminals(NIErrStatus status)
        {
            // A status that is already fatal on entry skips the whole refresh.
            if (status.IsFatal())
            {
                return;
            }

            NIError_Status status_c = new NIError_Status();
            uint systemChangeNumber = NIMXLCMethods.GetSystemChangeNumber(_internalSession, ref status_c);
            status.UpdateCStatus(status_c);
            if (status.IsFatal())
            {
                return;
            }

            NIMXLCMethods.RefreshTerminalCache(_internalSession, ref status_c);
            status.UpdateCStatus(status_c);
            if (status.IsFatal())
            {
                return;
            }

            // Builds into a new set and assigns it only at the end, so readers never see a
            // half-filled cache.
            SortedSet<DeviceInfo> devices = new SortedSet<DeviceInfo>();
            using (var d = NIMXLCMethods.GetDeviceContainer(_internalSession, ref status_c))
            {
                status.UpdateCStatus(status_c);
                if (status.IsFatal())
                {
                    return;
                }

                IntPtr deviceIterator = NIMXLCMethods.DeviceContainer_begin(d);
                while (!NIMXLCMethods.DeviceIterator_isEnd(d, deviceIterator))
                {
                    // A fatal status from the previous device stops the walk. Warnings don't.
                    if (status.IsFatal())
                    {
                        break;
                    }

                    string deviceName = NIMXLCMethods.DeviceIterator_getDeviceName(d, deviceIterator, ref status_c);
                    status.UpdateCStatus(status_c);

                    bool supportsOnBoardClock = NIMXLCMethods.DeviceIterator_supportsOnBoardClock(d, deviceIterator, ref status_c);
                    status.UpdateCStatus(status_c);

                    using (var t = NIMXLCMethods.DeviceIterator_getTerminalContainer(d, deviceIterator, ref status_c))
                    {
                        status.UpdateCStatus(status_c);
                        List<string> publicTerminals = new List<string>();
                        List<string> advancedTerminals = new List<string>();

                        IntPtr terminalIterator = NIMXLCMethods.TerminalContainer_begin(t);
                        while (!NIMXLCMethods.TerminalIterator_isEnd(t, terminalIterator))
                        {
                            if (status.IsFatal())
                            {
                                break;
                            }

                            string terminalName = NIMXLCMethods.TerminalIterator_getTerminalName(t, terminalIterator, ref status_c);
                            status.UpdateCStatus(status_c);
                            string terminalVisibility = NIMXLCMethods.TerminalIterator_getVisibility(t, terminalIterator, ref status_c);
                            status.UpdateCStatus(status_c);
                            // Terminals with any other visibility value are dropped.
                            if (terminalVisibility == "public")
                            {
                                publicTerminals.Add(terminalName);
                            }
                            else if (terminalVisibility == "advanced")
                            {
                                advancedTerminals.Add(terminalName);
                            }

                            NIMXLCMethods.TerminalIterator_next(ref terminalIterator);
                        }

                        // Devices with no public or advanced terminals are left out of the cache.
                        if (publicTerminals.Count != 0 || advancedTerminals.Count != 0)
                        {
                            // If a device compares equal by name to one already added,
                            // SortedSet.Add ignores it.
                            devices.Add(new DeviceInfo(deviceName, supportsOnBoardClock, publicTerminals, advancedTerminals));
                        }
                    }

                    NIMXLCMethods.DeviceIterator_next(ref deviceIterator);
                }
            }

            // A fatal error anywhere keeps the old _devices and change number, so a partial walk
            // is discarded.
            if (status.IsFatal())
            {
                return;
            }

            _devices = devices;
            _systemChangeNumber = systemChangeNumber;
        }

        private void LogNIErrStatus(NIErrStatus status)
        {
            // Empty implementation so we don't build a dependency on OnlineErrorProcessor which depends on NIApplicationGuid
        }
        #endregion

        #region Private Fields
        private readonly object _sessionLock = new object();
        /// <summary>
        /// Marked volatile because HaveTerminalsChanged and DisposeUnmanagedResources read
        /// IsInvalid outside _sessionLock.
        /// </summary>
        private volatile SessionHandle _internalSession;

        private readonly object _sessionTaskLock = new object();
        private Task _createSessionTask;

        /// <summary>
        /// Stays 0 until a refresh finishes without a fatal status.
        /// </summary>
        private volatile uint _systemChangeNumber;
        private static readonly Lazy<MXLCSession> _lazy = new Lazy<MXLCSession>(()
                           => new MXLCSession());

        // sorting is important here because code relies on this being sorted later
        private SortedSet<DeviceInfo> _devices = new SortedSet<DeviceInfo>();
        #endregion
    }
}
