/*
 * Tests NIErrStatus, which holds a status code and a JSON buffer in an NIError_Status value.
 * SetCode keeps the first negative code, lets a positive warning replace only success, and returns
 * whether the code changed. The JSON buffer grows through ReallocCallback, and Assign copies a
 * code together with its JSON when that code may be assigned. On Dispose, the callback given to
 * the constructor runs for negative codes only.
 */
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class NIErrStatusTests
    {
        [Fact]
        public void FirstErrorIsKeptAndWarningsOnlyReplaceSuccess()
        {
            using var status = new NIErrStatus();

            // Zero on a success status changes nothing.
            Assert.False(status.SetCode(0));
            Assert.True(status.SetCode(5));
            Assert.True(status.IsWarning());
            // A second warning does not replace the first.
            Assert.False(status.SetCode(7));
            Assert.True(status.SetCode(-1));
            Assert.False(status.SetCode(-2));
            // Once an error is set, neither another error nor a warning changes it.
            Assert.False(status.SetCode(3));
            Assert.Equal(-1, status.GetCode());
            // With only a code set, GetJson gives "{}"; after Reset it gives an empty string.
            Assert.Equal("{}", status.GetJson());

            status.Reset();
            Assert.True(status.IsSuccess());
            Assert.Equal(string.Empty, status.GetJson());
        }

        [Fact]
        public void JsonBufferGrowsThroughTheReallocCallbackAndReadsBack()
        {
            using var status = new NIErrStatus();
            string json = "{\"message\":\"" + new string('x', 600) + "\"}";

            Assert.True(status.SetJsonBuffer("{\"a\":1}"));
            // A small document gets a capacity of 512.
            Assert.Equal(512u, status.GetCStatus().Capacity);
            // The 614-character document does not fit in 512, so the callback grows the buffer to
            // 1024.
            Assert.True(status.SetJsonBuffer(json));

            Assert.Equal(1024u, status.GetCStatus().Capacity);
            Assert.Equal(json, status.GetJson());
        }

        [Fact]
        public void AssignCopiesCodeAndJsonOnlyWhenTheCodeMayBeAssigned()
        {
            using var fatal = new NIErrStatus();
            fatal.SetCode(-10);
            fatal.SetJsonBuffer("{\"error\":-10}");
            using var target = new NIErrStatus();
            using var otherFatal = new NIErrStatus();
            otherFatal.SetCode(-20);

            // The target is still success, so the fatal code may be assigned and its JSON comes
            // along; a second fatal code is then refused.
            Assert.True(target.Assign(fatal));
            Assert.Equal("{\"error\":-10}", target.GetJson());
            Assert.False(target.Assign(otherFatal));
            Assert.Equal(-10, target.GetCode());
        }

        [Fact]
        public void DisposeReportsOnlyFatalCodes()
        {
            int reported = 0;
            using (var warning = new NIErrStatus(_ => reported++))
            {
                warning.SetCode(1);
            }

            // Adds 10 for the expected code -3. A total of 10 shows the warning status reported
            // nothing and the fatal one reported once.
            using (var fatal = new NIErrStatus(status => reported += status.GetCode() == -3 ? 10 : 100))
            {
                fatal.SetCode(-3);
            }

            Assert.Equal(10, reported);
        }

        [Fact]
        public void ReallocCallbackFreesOnZeroAndRefusesSizesPastIntRange()
        {
            // The callback is tested directly on a raw status value.
            var cStatus = new NIError_Status(NIErrStatus.ReallocCallback);

            // A size one past int.MaxValue is refused.
            Assert.False(NIErrStatus.ReallocCallback(ref cStatus, (uint)int.MaxValue + 1));
            Assert.True(NIErrStatus.ReallocCallback(ref cStatus, 600));
            Assert.Equal(1024u, cStatus.Capacity);
            // Size 0 frees the buffer and leaves capacity 0.
            Assert.True(NIErrStatus.ReallocCallback(ref cStatus, 0));
            Assert.Equal(0u, cStatus.Capacity);
        }
    }
}
