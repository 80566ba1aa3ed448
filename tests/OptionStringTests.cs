/*
 * Tests DriverSessionOptionStringCreationUtility, which builds driver option strings for
 * standalone, debug and simulated sessions, together with the UserDefinedToken and
 * SessionIdentifierGenerator behind the token field. Standalone strings carry a priority and a
 * token that packs format, priority and session identifier. Simulated strings split a model such
 * as PXIe-4139 at the hyphen into board type PXIe and model 4139.
 */
using System.Collections.Generic;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class OptionStringTests
    {
        [Fact]
        public void StandaloneSessionStringsCarryPriorityAndTokenOfTheSessionIdentifier()
        {
            var highPriority = new HighPrioritySessionCreationStrategy();
            var lowPriority = new LowPrioritySessionCreationStrategy();

            // Format 1, high priority (0 << 3) and session 3 (3 << 5) give token 1 + 96 = 97. High
            // priority is written as -10000, low as -10001.
            Assert.Equal("DriverSetup=AutoCloseBehavior:AnyProcess;Priority:-10000;Token0:97",
                DriverSessionOptionStringCreationUtility.GetOptionStringForStandaloneSession(3, highPriority));
            // Format 1, low priority (1 << 3) and session 3 (3 << 5) give token 105.
            Assert.Equal("DriverSetup=AutoCloseBehavior:AnyProcess;Priority:-10001;Token0:105;Bitfile:custom.lvbitx",
                DriverSessionOptionStringCreationUtility.GetOptionStringForStandaloneSessionWithCustomBitfile(3, lowPriority, "custom.lvbitx"));
            // The Channels entry comes first, before AutoCloseBehavior.
            Assert.Equal("DriverSetup=Channels:0-3;AutoCloseBehavior:AnyProcess;Priority:-10000;Token0:97",
                DriverSessionOptionStringCreationUtility.GetOptionStringForStandaloneSessionWithChannel("0-3", 3, highPriority));
            Assert.Equal("DriverSetup=DebugSession:1", DriverSessionOptionStringCreationUtility.GetOptionStringForDebugSession());
        }

        [Fact]
        public void SimulatedSessionStringsSplitTheModelIntoBoardTypeAndModelNumber()
        {
            // The board type follows the model, separated by "; ".
            Assert.Equal("Simulate=1, DriverSetup=Model:4139; BoardType:PXIe",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSession("PXIe-4139"));
            // MemorySize is appended after the board type.
            Assert.Equal("Simulate=1, DriverSetup=Model:5171R; BoardType:PXIe; MemorySize:512",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionWithMemorySize("PXIe-5171R", 512));
            // Channels goes between model and board type.
            Assert.Equal("Simulate=1, DriverSetup=Model:4163; Channels:0-11; BoardType:PXIe",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionWithChannel("PXIe-4163", "0-11"));
            Assert.Equal("Simulate=1, DriverSetup=Model:6001",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionNoBoardType("USB-6001"));
            // Additional setup is appended after ";" and no board type is written; an empty setup
            // adds nothing.
            Assert.Equal("Simulate=1, DriverSetup=Model:4139;Range:10",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionWithAdditionalSetup("PXIe-4139", "Range:10"));
            Assert.Equal("Simulate=1, DriverSetup=Model:4139",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionWithAdditionalSetup("PXIe-4139", string.Empty));
        }

        [Fact]
        public void SimulatedSessionOfSeveralResourcesJoinsEachPairAndDropsUnpairedNames()
        {
            // Three names but two models: each name is paired with the model at the same position,
            // so Dev3 is dropped.
            string optionString = DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSessionWithResourceNames(
                new List<string> { "Dev1", "Dev2", "Dev3" }, new List<string> { "PXIe-4139", "PXI-4110" });

            // Pairs are joined with "&", each starting with its ResourceName.
            Assert.Equal("Simulate=1, DriverSetup=ResourceName:Dev1; Model:4139; BoardType:PXIe&ResourceName:Dev2; Model:4110; BoardType:PXI", optionString);
        }

        [Fact]
        public void ModelWithoutBoardTypeLeavesBothPartsEmpty()
        {
            // "4139" has no hyphen, so model and board type both come out empty rather than model
            // 4139.
            Assert.Equal("Simulate=1, DriverSetup=Model:; BoardType:",
                DriverSessionOptionStringCreationUtility.GetOptionStringForSimulatedSession("4139"));
        }

        [Fact]
        public void TokenRoundTripsPriorityAndIdentifierAndGeneratorIssuesIncreasingIdentifiers()
        {
            // Identifiers come from one shared instance and are positive and increasing.
            int first = SessionIdentifierGenerator.Instance.GetUniqueIdentifier();
            int second = SessionIdentifierGenerator.Instance.GetUniqueIdentifier();
            // Rebuilding a token from its EncodedValue gives back format 1, low priority and
            // identifier 42.
            var token = new UserDefinedToken(new UserDefinedToken(1, SessionPriority.LowPriority, 42).EncodedValue);

            Assert.True(second > first && first > 0);
            Assert.Equal(1, token.Format);
            Assert.Equal(SessionPriority.LowPriority, token.SessionPriority);
            Assert.Equal(42, token.SessionIdentifier);
        }
    }
}
