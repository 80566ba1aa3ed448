/*
 * Answers terminal queries with a fresh MXLC session per call, which is created and refreshed
 * synchronously and disposed before returning. It does not use the shared Instance or its
 * background creation.
 */
using NationalInstruments.InstrumentFramework.Plugin;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class TerminalsInformation : ITerminalsInformation
    {
        /// <inheritdoc />
        public IReadOnlyCollection<string> GetAvailableTerminals()
        {
            using (var session = new MXLCSession())
            {
                session.CreateSession();
                session.RefreshTerminalCache();
                // Lists only the fully qualified names of public terminals, in sorted device
                // order. ToList runs before the session is disposed.
                return session.GetTerminalCache().SelectMany(terminal => terminal.PublicTerminals).Select(terminal => terminal.FullyQualifiedName).ToList();
            }
        }

        /// <inheritdoc />
        public IReadOnlyCollection<string> GetTerminalsForDevices(IEnumerable<string> deviceNames)
        {
            IList<DeviceInfo> terminalCache;
            MXLCSession session = null;
            try
            {
                session = new MXLCSession();
                session.CreateSession();
                session.RefreshTerminalCache();
                terminalCache = session.GetTerminalCache();
            }
            finally
            {
                session?.Dispose();
            }

            // Filters the copied list after the session is disposed. Only devices whose exact name
            // is in deviceNames contribute, and advanced terminals are left out.
            return terminalCache.Where(device => deviceNames.Contains(device.DeviceName)).SelectMany(device => device.PublicTerminals.Select(terminal => terminal.FullyQualifiedName)).ToList();
        }
    }
}
