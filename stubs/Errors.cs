// Stand-in for the instrument host SDK's error types: exception translators, error information and
// the exported error information providers, with the host's choice of the best-ranked provider.
using System;
using System.Linq;
using System.Reflection;

namespace NationalInstruments.InstrumentFramework
{
    public enum NotificationIdentifier
    {
        DriverError,
        DriverExceptionCaught,
        ConfigureIviCorMode
    }

    public interface IInstrumentInformation
    {
    }

    public interface IErrorInformation
    {
        string Title { get; }

        string Message { get; }

        string Details { get; }

        int ErrorCode { get; }
    }

    public sealed record ErrorInformation(string Title, string Message, string Details, int ErrorCode) : IErrorInformation;

    public delegate IErrorInformation TranslateErrorDelegate(Exception error, string title, IInstrumentInformation instrumentInformation);

    public interface IExceptionTranslator
    {
        TranslateErrorDelegate ErrorDelegate { get; }

        NotificationIdentifier NotificationIdentifier(Exception error);

        bool CanTranslate(Exception e);
    }

    public interface IErrorInformationProvider
    {
        NotificationIdentifier NotificationIdentifier { get; }

        bool CanProvideErrorInformation(Exception exception);

        int GetErrorCode(Exception exception);

        string GetShortDescription(Exception exception);

        string GetLongDescription(Exception exception);
    }
}

namespace NationalInstruments.InstrumentFramework.Error
{
    /// <summary>
    /// Exports an error information provider to the host; of the providers that can describe an
    /// error, the host takes the one exported with the highest rank.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportGenericErrorInformationProviderAttribute : Attribute
    {
        public ExportGenericErrorInformationProviderAttribute(double rank = 1.0)
        {
            Rank = rank;
        }

        public double Rank { get; }
    }

    public static class ExportedErrorInformationProviders
    {
        /// <summary>
        /// The host's choice: the highest-ranked provider exported from the assembly that can
        /// describe the exception, or null when none can.
        /// </summary>
        public static IErrorInformationProvider SelectFor(Assembly assembly, Exception exception)
        {
            return assembly.GetTypes()
                .Select(type => (Type: type, Export: type.GetCustomAttribute<ExportGenericErrorInformationProviderAttribute>()))
                .Where(export => export.Export != null)
                .OrderByDescending(export => export.Export.Rank)
                .Select(export => (IErrorInformationProvider)Activator.CreateInstance(export.Type))
                .FirstOrDefault(provider => provider.CanProvideErrorInformation(exception));
        }
    }
}
