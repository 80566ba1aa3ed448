/*
 * Declares lookups on a JSON document addressed by key path strings, including typed reads with a
 * fallback default.
 */
namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    interface IJsonParser
    {
        bool IsKeyPathValid(string keyPath);
        T GetValueForKey<T>(string keyPath);
        T TryGetValueForKeyOrDefault<T>(string keyPath, T defaultValue);
        int GetArrayLength(string arrayPath);
        bool IsObjectEmpty(string keyPath);
    }
}
