/*
 * Tests DriverSessionCollection, which stores sessions keyed by server, source name and session
 * type. A query for StandardCompilance falls back from the high-speed to the low-speed session.
 * Omitting the server means the default server, while sessions on other servers are kept apart.
 * The first session added for a key is kept. Per-type dictionaries list one entry per stored
 * source and server.
 */
using System.Linq;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class DriverSessionCollectionTests
    {
        [Fact]
        public void StandardCompilanceFallsBackFromHighSpeedToLowSpeed()
        {
            var sessions = new DriverSessionCollection<string>();
            sessions.AddSession("Dev1/0", SessionType.HighSpeed, "high");
            sessions.AddSession("Dev1/0", SessionType.LowSpeed, "low");

            // The source-only indexer answers with StandardCompilance fallback: high speed while
            // present, low speed once high speed is removed.
            Assert.Equal("high", sessions["Dev1/0"]);
            sessions.RemoveSession("Dev1/0", SessionType.HighSpeed);
            Assert.Equal("low", sessions["Dev1/0"]);
            Assert.Equal("low", sessions["Dev1/0", SessionType.LowSpeed]);
            // StandardCompilance is contained through the low-speed session alone.
            Assert.True(sessions.ContainsSession("Dev1/0", SessionType.StandardCompilance));
            Assert.False(sessions.ContainsSession("Dev1/0", SessionType.HighSpeed));
        }

        [Fact]
        public void NullServerIsTheDefaultServerAndOtherServersAreKeptApart()
        {
            var remote = new GrpcDeviceServerIdentifier("remote-host");
            var sessions = new DriverSessionCollection<string>();
            // Without a server argument the session goes to GrpcDeviceServerIdentifier.Default.
            sessions.AddSession("Dev1/0", SessionType.HighSpeed, "local");
            sessions.AddSession("Dev1/0", SessionType.HighSpeed, "remote", remote);

            Assert.Equal("local", sessions[GrpcDeviceServerIdentifier.Default, "Dev1/0", SessionType.HighSpeed]);
            Assert.Equal("remote", sessions[remote, "Dev1/0", SessionType.HighSpeed]);
            // Both servers' sessions for the same source and type appear, local first.
            Assert.Equal(new[] { "local", "remote" }, sessions.GetDictionaryForSessionType(SessionType.HighSpeed).Values);
            // Clear removes the source's sessions on the default server only; the remote one
            // stays.
            sessions.Clear("Dev1/0", GrpcDeviceServerIdentifier.Default);
            Assert.Null(sessions["Dev1/0"]);
            Assert.True(sessions.ContainsSession("Dev1/0", SessionType.HighSpeed, remote));
        }

        [Fact]
        public void FirstSessionOfATypeWinsAndEmptiedSourcesDisappear()
        {
            var sessions = new DriverSessionCollection<string>();
            sessions.AddSession("Dev1/0", SessionType.HighSpeed, "first");
            // A second add for the same source and type is ignored, so "first" stays.
            sessions.AddSession("Dev1/0", SessionType.HighSpeed, "second");
            sessions.AddSession("Dev2/0", SessionType.LowSpeed, "low");

            Assert.Equal("first", sessions["Dev1/0", SessionType.HighSpeed]);
            Assert.True(sessions.Any(SessionType.HighSpeed));
            // The StandardCompilance dictionary lists both sources; Dev2/0 appears through its
            // low-speed session.
            Assert.Equal(new[] { "Dev1/0", "Dev2/0" }, sessions.GetDictionaryForSessionType(SessionType.StandardCompilance).Keys.Select(key => key.SourceName));

            sessions.RemoveSession("Dev1/0", SessionType.HighSpeed);
            // After the only high-speed session is removed, no session of that type is left.
            Assert.False(sessions.Any(SessionType.HighSpeed));
            Assert.Equal("low", Assert.Single(sessions.GetDictionaryForSessionType(SessionType.LowSpeed)).Value);
        }
    }
}
