/*
 * Tests TerminalsInformation and MXLCSession against a terminals file that the native library
 * finds through the TERMINALS_FILE variable. Each line lists a device, a number, then name:kind
 * pairs. UseTerminalsFile writes that text to a temp file and points the variable at it before
 * each test builds its objects. The tests check which terminals are listed or filtered, which
 * devices the terminal cache keeps, and how the shared session reacts when the file changes or can
 * no longer be found.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    /// <summary>
    /// All tests that set TERMINALS_FILE are in this class, so they never run at the same time.
    /// </summary>
    public class TerminalsTests
    {
        /// <summary>
        /// Dev1 is marked 1 and has four terminals of three kinds, Dev2 is marked 0 with one public
        /// terminal, and Dev3 has none.
        /// </summary>
        private const string Terminals = "Dev1 1 PFI0:public PFI1:public RTSI0:advanced Internal:other\nDev2 0 PFI0:public\nDev3 0\n";

        /// <summary>
        /// The native library reads the variable with getenv, which Environment.SetEnvironmentVariable
        /// does not reach on Linux.
        /// </summary>
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

        /// <summary>
        /// Lets the last test remove the variable so the native side can no longer find the file.
        /// </summary>
        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int UnsetNativeEnvironmentVariable(string name);

        private static string UseTerminalsFile(string contents)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, contents);
            // Overwrite is 1, so each test replaces whatever path an earlier test set.
            SetNativeEnvironmentVariable("TERMINALS_FILE", path, 1);
            return path;
        }

        [Fact]
        public void TerminalsInformationListsPublicTerminals()
        {
            UseTerminalsFile(Terminals);
            var terminalsInformation = new TerminalsInformation();

            // Only public terminals are listed, fully qualified as /Device/Terminal, so RTSI0 and
            // Internal are left out.
            Assert.Equal(new[] { "/Dev1/PFI0", "/Dev1/PFI1", "/Dev2/PFI0" }, terminalsInformation.GetAvailableTerminals());
            Assert.Equal(new[] { "/Dev2/PFI0" }, terminalsInformation.GetTerminalsForDevices(new[] { "Dev2" }));
            // Dev3 has no terminals and Dev9 is not in the file, so neither adds anything.
            Assert.Empty(terminalsInformation.GetTerminalsForDevices(new[] { "Dev3", "Dev9" }));
        }

        [Fact]
        public void TerminalCacheKeepsDevicesWithTerminalsAndFiltersThem()
        {
            UseTerminalsFile(Terminals);
            using var session = new MXLCSession();
            session.CreateSession();
            session.RefreshTerminalCache();
            var cache = session.GetTerminalCache();

            // Dev3 is dropped because it has no terminals.
            Assert.Equal(new[] { "Dev1", "Dev2" }, cache.Select(device => device.DeviceName));
            // SupportsOnBoardClock holds while the set includes Dev1, the device marked 1.
            // Skipping Dev1 leaves only Dev2, marked 0, which gives false.
            Assert.True(cache.SupportsOnBoardClock());
            Assert.False(cache.Skip(1).SupportsOnBoardClock());
            // With these flags the advanced RTSI0 joins the public terminals, while Internal, of
            // kind other, stays out.
            Assert.Equal(new[] { "/Dev1/PFI0", "/Dev1/PFI1", "/Dev1/RTSI0", "/Dev2/PFI0" },
                cache.FilterSelect((device, terminal) => terminal.FullyQualifiedName, true, false, null));
            // Filtering to Dev2 with the second flag set yields unqualified names, which are
            // joined here with the device name.
            Assert.Equal(new[] { "Dev2:PFI0" },
                cache.FilterSelect((device, terminal) => device + ":" + terminal.UnqualifiedName, true, true, "Dev2"));
        }

        [Fact]
        public void SharedSessionStartsInTheBackgroundAndNoticesChangesAndFailures()
        {
            string path = UseTerminalsFile(Terminals);
            MXLCSession session = MXLCSession.Instance;
            session.InitializeSessionExactlyOnce(new ScheduledActivityManager());
            // The repeated call, even with null, must not fail once the session has been
            // initialized.
            session.InitializeSessionExactlyOnce(null);
            session.RefreshTerminalCache();
            uint systemChangeNumber = session.GetSystemChangeNumber();

            Assert.NotEqual(0u, systemChangeNumber);
            Assert.False(session.HaveTerminalsChanged());
            // Adding a device to the file is enough for HaveTerminalsChanged to report a change
            // before any refresh.
            File.AppendAllText(path, "Dev4 0 PFI0:public\n");
            Assert.True(session.HaveTerminalsChanged());

            // With the variable gone, the refresh cannot read terminals, and the asserts show the
            // session keeps its last change number and cache instead of clearing them.
            UnsetNativeEnvironmentVariable("TERMINALS_FILE");
            session.RefreshTerminalCache();
            Assert.False(session.HaveTerminalsChanged());
            Assert.Equal(systemChangeNumber, session.GetSystemChangeNumber());
            Assert.Equal(new[] { "Dev1", "Dev2" }, session.GetTerminalCache().Select(device => device.DeviceName));
        }
    }
}
