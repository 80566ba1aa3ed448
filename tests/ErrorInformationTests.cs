/*
 * Tests how driver exceptions become user-facing error information.
 * ExportedErrorInformationProviders.SelectFor looks at the providers exported by the assembly of
 * IviCDriverExceptionErrorInformationProvider. It picks the highest-ranked one whose
 * CanProvideErrorInformation accepts the exception, and returns null when none does. Specific
 * providers accept one exact code, while the generic provider takes any IviCDriverException found
 * inside the exception. BaseDriverExceptionTranslator subclasses, represented by TestTranslator,
 * offer the driver's own translation first. Without one, ErrorInformation is built from the
 * caller's title, the outer message and the driver code.
 */
using System;
using Ivi.Driver;
using NationalInstruments.InstrumentFramework.Error;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ErrorInformationProviders;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;
using Xunit;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Tests
{
    public class ErrorInformationTests
    {
        /// <summary>
        /// Codes the storage and timeout providers recognise; the tests only compare them for
        /// equality.
        /// </summary>
        private const int StorageErrorCode = -201232;
        private const int TimeoutErrorCode = -1074097833;

        /// <summary>
        /// A translator as a driver plug-in derives it from <see cref="BaseDriverExceptionTranslator"/>.
        /// </summary>
        private sealed class TestTranslator : BaseDriverExceptionTranslator
        {
            /// <summary>
            /// Returned by CanDriverTranslate; when true, CanTranslate accepts exceptions that
            /// contain no driver exception.
            /// </summary>
            private readonly bool _canTranslate;
            /// <summary>
            /// Returned by TryTranslateDriverException; null means the driver has no translation of
            /// its own, so the base class builds one.
            /// </summary>
            private readonly IErrorInformation _ownTranslation;

            public TestTranslator(bool canTranslate, IErrorInformation ownTranslation = null)
            {
                _canTranslate = canTranslate;
                _ownTranslation = ownTranslation;
            }

            protected override bool CanDriverTranslate(Exception e) => _canTranslate;

            protected override bool TryTranslateDriverException(Exception e, string title, out IErrorInformation errorInformation)
            {
                errorInformation = _ownTranslation;
                return _ownTranslation != null;
            }
        }

        private static IErrorInformationProvider SelectProvider(Exception exception)
        {
            return ExportedErrorInformationProviders.SelectFor(typeof(IviCDriverExceptionErrorInformationProvider).Assembly, exception);
        }

        [Fact]
        public void HostChoosesTheHighestRankedExportedProviderThatCanDescribeTheError()
        {
            // The storage code sits inside an AggregateException, so selection looks through inner
            // exceptions.
            var storageError = new AggregateException(new IviCDriverException("storage failed", StorageErrorCode));
            var otherError = new InvalidOperationException("wrapped", new IviCDriverException("Channel 3 is out of range.", -1074118617));

            IErrorInformationProvider storageProvider = SelectProvider(storageError);
            IErrorInformationProvider genericProvider = SelectProvider(otherError);

            Assert.IsType<MxsStorageErrorInformationProvider>(storageProvider);
            Assert.Equal(Strings.MxsStorageError, storageProvider.GetShortDescription(storageError));
            Assert.Equal(Strings.MxsStorageError, storageProvider.GetLongDescription(storageError));
            Assert.Equal(StorageErrorCode, storageProvider.GetErrorCode(storageError));
            Assert.IsType<IviCDriverExceptionErrorInformationProvider>(genericProvider);
            // The short description is the outermost message, "wrapped", while the code comes from
            // the inner driver exception.
            Assert.Equal("wrapped", genericProvider.GetShortDescription(otherError));
            Assert.Equal(-1074118617, genericProvider.GetErrorCode(otherError));
            Assert.Equal(NotificationIdentifier.DriverExceptionCaught, genericProvider.NotificationIdentifier);
            Assert.IsType<ThriftTimeOutErrorInformationProvider>(SelectProvider(new IviCDriverException("timed out", TimeoutErrorCode)));
            // Nothing is selected when the exception holds no driver exception.
            Assert.Null(SelectProvider(new InvalidOperationException("not a driver error")));
        }

        [Fact]
        public void SpecificProvidersAnswerOnlyTheirExactCode()
        {
            var timeout = new IviCDriverException("timed out", TimeoutErrorCode);
            // The outer code -1 is found first. The storage provider therefore rejects this
            // exception even though the inner one carries its code.
            var outerWins = new IviCDriverException("outer", -1, new IviCDriverException("inner", StorageErrorCode));

            Assert.True(new ThriftTimeOutErrorInformationProvider().CanProvideErrorInformation(timeout));
            Assert.Equal(Strings.ThriftTimeOutError, new ThriftTimeOutErrorInformationProvider().GetLongDescription(timeout));
            Assert.False(new MxsStorageErrorInformationProvider().CanProvideErrorInformation(timeout));
            Assert.False(new MxsStorageErrorInformationProvider().CanProvideErrorInformation(outerWins));
            Assert.Equal(-1, outerWins.GetErrorCodeFromException());
        }

        [Fact]
        public void BaseProvidersAnswerTheSameCodesForIviOrModeConfiguration()
        {
            // The base storage provider also finds the code inside a plain Exception wrapper.
            var storageError = new Exception("outer", new IviCDriverException("storage failed", StorageErrorCode));
            var timeout = new IviCDriverException("timed out", TimeoutErrorCode);
            var storageProvider = new BaseMxsStorageErrorInformationProvider();
            var timeoutProvider = new BaseThriftTimeOutErrorInformationProvider();

            // Both base providers report ConfigureIviCorMode instead of DriverExceptionCaught.
            Assert.Equal(NotificationIdentifier.ConfigureIviCorMode, storageProvider.NotificationIdentifier);
            Assert.True(storageProvider.CanProvideErrorInformation(storageError));
            Assert.False(storageProvider.CanProvideErrorInformation(timeout));
            Assert.Equal(Strings.MxsStorageError, storageProvider.GetShortDescription(storageError));
            Assert.Equal(StorageErrorCode, storageProvider.GetErrorCode(storageError));
            Assert.Equal(NotificationIdentifier.ConfigureIviCorMode, timeoutProvider.NotificationIdentifier);
            Assert.True(timeoutProvider.CanProvideErrorInformation(timeout));
            Assert.False(timeoutProvider.CanProvideErrorInformation(new Exception("no driver")));
            Assert.Equal(Strings.ThriftTimeOutError, timeoutProvider.GetLongDescription(timeout));
        }

        [Fact]
        public void TranslatorKeepsTheTitleWithTheDriversMessageAndCode()
        {
            // CanDriverTranslate is false and there is no own translation, so everything below
            // comes from the base class.
            var translator = new TestTranslator(false);
            var wrapped = new Exception("outer", new AggregateException(new IviCDriverException("driver failed", -1074135024)));
            var plain = new InvalidOperationException("plain failure");

            // A driver exception two levels deep is enough for CanTranslate; the plain exception
            // has none.
            Assert.True(translator.CanTranslate(wrapped));
            Assert.False(translator.CanTranslate(plain));
            Assert.Equal(NotificationIdentifier.DriverError, translator.NotificationIdentifier(wrapped));
            // Title from the caller, message from the outermost exception, empty details and the
            // driver's code. Without a driver exception the code is 0.
            Assert.Equal(new ErrorInformation("Read failed", "outer", string.Empty, -1074135024), translator.ErrorDelegate(wrapped, "Read failed", null));
            Assert.Equal(new ErrorInformation("Read failed", "plain failure", string.Empty, 0), translator.ErrorDelegate(plain, "Read failed", null));
        }

        [Fact]
        public void DriversOwnTranslationWins()
        {
            var own = new ErrorInformation("Driver title", "Driver message", "details", 42);
            var translator = new TestTranslator(true, own);

            // CanDriverTranslate returning true makes CanTranslate accept an exception with no
            // driver error in it.
            Assert.True(translator.CanTranslate(new InvalidOperationException("plain failure")));
            // The driver's own object is returned as is, ignoring the caller's title and the
            // exception's code.
            Assert.Same(own, translator.ErrorDelegate(new IviCDriverException("driver failed", -1), "Read failed", null));
        }
    }
}
