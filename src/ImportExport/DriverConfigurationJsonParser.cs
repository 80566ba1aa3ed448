/*
 * Parses driver configuration JSON once, in the constructor, into two format version numbers and a
 * list of typed attributes. The constructor reads formatVersion and oldestCompatibleFormatVersion,
 * then throws a user-visible error naming the generating driver if either is missing or the oldest
 * compatible version exceeds this parser's current version; only after that does it read the
 * attributes array. Static GetValue helpers convert tokens to the requested type and turn missing
 * keys, nulls and failed conversions into JsonReaderException with a path, line and position.
 * Subclasses reuse these protected helpers and _document.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.Resources;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal.ImportExport
{
    /// <summary>
    /// Assists in parsing the JSON for driver configuration information. Optional properties are ignored.
    /// </summary>
    internal class DriverConfigurationJsonParser
    {
        public const string OldestCompatibleFormatVersionKey = "oldestCompatibleFormatVersion";
        public const string FormatVersionKey = "formatVersion";

        public const string GeneratedByKey = "generatedBy";
        public const string GeneratedByNameKey = "name";
        public const string GeneratedByVersionKey = "version";

        public const string AttributesKey = "attributes";
        public const string AttributeIdKey = "id";
        public const string AttributeNameKey = "name";
        public const string AttributeChannelKey = "channel";
        public const string AttributeValueKey = "value";

        /// <summary>
        /// Both stay null when their key is absent; the compatibility check rejects that case
        /// before construction completes.
        /// </summary>
        private int? _driverFormatVersion;
        private int? _driverOldestCompatibleFormatVersion;
        private readonly int _currentFormatVersion;
        /// <summary>
        /// Assigned first in the constructor, which is why the private parse steps dereference it
        /// with the null-forgiving operator.
        /// </summary>
        protected JObject? _document;

        /// <summary>
        /// Parses driver configuration JSON.
        /// </summary>
        /// <param name="driverConfigurationJson">Driver configuration JSON that adheres to the current driver format version or one of its previous format versions.</param>
        /// <param name="currentFormatVersion">Current driver format version of this parser.</param>
        /// <exception cref="JsonException"><paramref name="driverConfigurationJson"/> is not valid JSON.</exception>
        /// <exception cref="JsonReaderException"><paramref name="driverConfigurationJson"/> is valid JSON, but does not adhere to the current driver format version or one of its previous format versions.</exception>
        public DriverConfigurationJsonParser(string driverConfigurationJson, int currentFormatVersion)
        {
            _currentFormatVersion = currentFormatVersion;
            // JObject.Parse throws if the text is not valid JSON or its root is not an object.
            _document = JObject.Parse(driverConfigurationJson);
            ParseDriverFormatVersions();
            // Order matters: the versions must be read before the check, and the check runs before
            // attribute parsing, so an incompatible document fails with the version error rather
            // than an attribute error.
            VerifyDriverConfigurationJsonIsCompatible();
            Attributes = ParseAttributes();
        }

        /// <summary>
        /// The unwrap cannot fail on a constructed instance, because the constructor throws when
        /// either version is missing.
        /// </summary>
        public int FormatVersion => _driverFormatVersion!.Value;

        public int OldestCompatibleFormatVersion => _driverOldestCompatibleFormatVersion!.Value;

        public IReadOnlyList<DriverConfigurationAttribute> Attributes { get; }

        private IReadOnlyList<DriverConfigurationAttribute> ParseAttributes()
        {
            // A missing or null attributes key throws JsonReaderException here.
            var jsonAttributes = GetValue<JArray>(_document!, AttributesKey);
            return ParseAttributes(jsonAttributes);
        }

        protected IReadOnlyList<DriverConfigurationAttribute> ParseAttributes(JArray jsonAttributes)
        {
            // ToList forces the lazy GetValues sequence, so every element is converted now and a
            // non-object element throws during construction.
            return GetValues<JObject>(jsonAttributes).Select(ParseAttribute).ToList();
        }

        protected DriverConfigurationAttribute ParseAttribute(JObject jsonAttribute)
        {
            // GetValue throws on a missing or null id, so the Value access always finds a number.
            var id = GetValue<int?>(jsonAttribute, AttributeIdKey).Value;
            // Name is optional and becomes empty when absent, but if present it must be a non-null
            // string; channel and value are required.
            var name = jsonAttribute.ContainsKey(AttributeNameKey) ? GetValue<string>(jsonAttribute, AttributeNameKey)! : string.Empty;
            var channel = GetValue<string>(jsonAttribute, AttributeChannelKey)!;
            var value = GetValueAsObject(jsonAttribute, AttributeValueKey);
            return new DriverConfigurationAttribute(id, name, channel, value!);
        }

        [return: MaybeNull]
        protected static T GetValue<T>(JToken jsonValue)
        {
            try
            {
                // A token that cannot convert to T raises InvalidCastException, FormatException or
                // OverflowException, which is rethrown below as JsonReaderException with the location.
                var value = jsonValue.Value<T>();
                // Catches null results, such as T being int? or string on a JSON null, so callers
                // never receive null.
                if (value == null)
                {
                    throw new JsonReaderException($@"Unexpected null value at {GetLocation(jsonValue)}");
                }
                return value;
            }
            catch (Exception invalidCastEx) when (invalidCastEx is InvalidCastException || invalidCastEx is FormatException || invalidCastEx is OverflowException)
            {
                throw new JsonReaderException($@"Unexpected data type for value ""{jsonValue}"" at {GetLocation(jsonValue)}", invalidCastEx);
            }
        }

        [return: MaybeNull]
        protected static T GetValue<T>(JObject jsonObject, string key)
        {
            // A key that is present but holds JSON null passes this check and is rejected by the
            // null test in the single-token overload.
            if (!jsonObject.ContainsKey(key))
            {
                throw new JsonReaderException($@"Expected object ""{jsonObject}"" to contain ""{key}"" key at {GetLocation(jsonObject)}");
            }

            return GetValue<T>(jsonObject[key]);
        }

        protected static IEnumerable<T> GetValues<T>(JArray jsonArray)
        {
            // Lazy: conversion, and any exception it raises, happens only when the sequence is
            // enumerated.
            return jsonArray.Select(jsonValue => GetValue<T>(jsonValue));
        }

        protected static object GetValueAsObject(JObject jsonObject, string key)
        {
            return GetValueAsObject(GetValue<JValue>(jsonObject, key));
        }

        protected static object GetValueAsObject(JValue jsonValue)
        {
            // Integers always come back as long and floats as double, so callers get one CLR type
            // per JSON kind; null and other kinds are rejected. Under Newtonsoft's default date
            // handling, a string that looks like an ISO date is typed Date and reaches the default
            // branch.
            switch (jsonValue.Type)
            {
                case JTokenType.Integer:
                    return GetValue<long>(jsonValue);
                case JTokenType.Float:
                    return GetValue<double>(jsonValue);
                case JTokenType.String:
                    return GetValue<string>(jsonValue)!;
                case JTokenType.Boolean:
                    return GetValue<bool>(jsonValue);
                default:
                    throw new JsonReaderException($@"Value ""{jsonValue}"" has unsupported type {jsonValue.Type} at {GetLocation(jsonValue)}");
            }
        }

        protected static string GetLocation(JToken jsonValue)
        {
            var tokens = new List<string>();
            if (!string.IsNullOrEmpty(jsonValue.Path))
            {
                tokens.Add($@"path ""{jsonValue.Path}""");
            }

            if (jsonValue is IJsonLineInfo lineInfo && lineInfo.HasLineInfo())
            {
                tokens.Add($@"line {lineInfo.LineNumber}");
                tokens.Add($@"position {lineInfo.LinePosition}");
            }

            return tokens.Count > 0 ? string.Join(", ", tokens) : "unknown location";
        }

        private void ParseDriverFormatVersions()
        {
            // Value<int?> yields null when the key is missing, which the following check treats as
            // incompatible.
            _driverFormatVersion = _document!.Value<int?>(FormatVersionKey);
            _driverOldestCompatibleFormatVersion = _document!.Value<int?>(OldestCompatibleFormatVersionKey);
        }

        private void VerifyDriverConfigurationJsonIsCompatible()
        {
            // Example: with current version 2, a document whose oldest compatible version is 3 is
            // rejected, while one with formatVersion 5 and oldest compatible version 2 is
            // accepted.
            if (!_driverFormatVersion.HasValue || !_driverOldestCompatibleFormatVersion.HasValue || _driverOldestCompatibleFormatVersion > _currentFormatVersion)
            {
                var driverName = Strings.DriverConfigurationJsonParser_UnknownErrorDetail;
                var driverVersion = Strings.DriverConfigurationJsonParser_UnknownErrorDetail;
                // generatedBy is optional and used only for the message; each missing part keeps
                // the unknown-detail placeholder.
                var generatedByToken = _document!.Value<JObject>(GeneratedByKey);
                if (generatedByToken != null)
                {
                    driverName = generatedByToken.Value<string>(GeneratedByNameKey) ?? driverName;
                    driverVersion = generatedByToken.Value<string>(GeneratedByVersionKey) ?? driverVersion;
                }

                throw new UserVisibleException(string.Format(CultureInfo.CurrentCulture, Strings.DriverConfigurationJsonParser_ParsedVersionIsNotCompatibleError, driverName, driverVersion));
            }
        }
    }
}
