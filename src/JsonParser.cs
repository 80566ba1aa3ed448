using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.InstrumentFramework.MICapabilities.Common.Internal
{
    internal sealed class JsonParser : IJsonParser
    {
        private const char KeyPathSeparator = '.';
        private const string OpenSquareBracket = "[";
        private const string ClosingSquareBracket = "]";

        private readonly JObject _parsedJson;

        /// <summary>
        /// Attempts to parse the given string as JSON.
        /// </summary>
        public JsonParser(string jsonString)
        {
            // Leading and trailing whitespace is removed first; JObject.Parse throws if the text
            // is not a JSON object.
            jsonString = jsonString.Trim();
            _parsedJson = JObject.Parse(jsonString);
        }

        /// <summary>
        /// This is a helper method that converts the index and the input string into a qualified string usable by this class.
        /// </summary>
        public static string CreateQualifiedStringForJson(string input, int index)
        {
            // For example ("channels", 2) gives "channels[2]", the array form GetTokenFromPath
            // accepts.
            return input + OpenSquareBracket + index + ClosingSquareBracket;
        }

        /// <summary>
        /// This is a helper method that converts the input string into a qualified string usable by this class.
        /// </summary>
        public static string CreateQualifiedString(string property, string jsonKey)
        {
            // No separator is inserted, so jsonKey must already end with "." to form a nested
            // path.
            return jsonKey + property;
        }

        /// <summary>
        /// Verifies the key path is valid.
        /// </summary>
        /// <param name="keyPath">The key path to verify.</param>
        public bool IsKeyPathValid(string keyPath)
        {
            return GetTokenFromPath(keyPath) != null;
        }

        /// <summary>
        /// Returns the value of the provided <paramref name="keyPath"/>.
        /// </summary> 
        /// <typeparam name="T">The type of property to return</typeparam>
        /// <param name="keyPath">The JSON property name to search the object for.</param>
        /// <returns>The value of the property that has been provided.</returns>
        public T GetValueForKey<T>(string keyPath)
        {
            // Throws NullReferenceException when the path is not found, unlike
            // TryGetValueForKeyOrDefault.
            return GetTokenFromPath(keyPath).ToObject<T>();
        }

        /// <summary>
        /// Returns the value of the provided <paramref name="keyPath"/> if it exists, otherwise returns a provided
        /// default value.
        /// </summary> 
        public T TryGetValueForKeyOrDefault<T>(string keyPath, T defaultValue)
        {
            JToken? token = GetTokenFromPath(keyPath);
            if (token is null)
            {
                return defaultValue;
            }

            return token.ToObject<T>();
        }

        /// <summary>
        /// Gets the length of the array that has the given path.
        /// </summary>
        /// <param name="arrayPath">The array path to query</param>
        /// <returns>The length of the array</returns>
        public int GetArrayLength(string arrayPath)
        {
            // The cast throws if the path names a non-array, and a missing path causes a
            // NullReferenceException.
            JArray jarray = (JArray)GetTokenFromPath(arrayPath);
            return jarray.Count;
        }

        /// <summary>
        /// Determines whether or not the key path refers to an object is empty or not
        /// </summary>
        public bool IsObjectEmpty(string keyPath)
        {
            return !GetTokenFromPath(keyPath).HasValues;
        }

        /// <summary>
        /// Traverses the tree of keys to get the token held by the leaf key. If middle tokens in the tree
        /// are null, this function can return null.
        /// </summary>
        /// <param name="keyPath">Full path of the keys to reach the value</param>
        /// <returns>The token for the given keyPath; It can be null if the key was not found.</returns>
        private JToken? GetTokenFromPath(string keyPath)
        {
            // Paths use "." between keys and "[n]" for one array index per key, for example
            // "a.b[1].c".
            string[] keyTree = keyPath.Split(KeyPathSeparator);
            JToken json = _parsedJson;
            JObject jObject = _parsedJson;
            for (int index = 0; index < keyTree.Length; index++)
            {
                // Parse the current key and set up variables to track values so we can check
                // to see if it exists in the JSON file, or if it exists at all (could be malformed).
                string currentKey = keyTree[index];
                string currentJsonKey = currentKey;
                int openBracketIdx = currentKey.IndexOf(OpenSquareBracket[0]);
                int closedBracketIdx = currentKey.IndexOf(ClosingSquareBracket[0]);
                int arrayIndex = -1;
                if (openBracketIdx >= 0)
                {
                    // Only one bracket pair per key is read; an index such as "[]" or "[x]" throws
                    // FormatException rather than returning null.
                    string index_str = currentKey.Substring(openBracketIdx + 1, closedBracketIdx - openBracketIdx - 1);
                    if (string.IsNullOrEmpty(index_str))
                    {
                        throw new System.FormatException("Key path contains invalid array accessor characters.");
                    }
                    if (!int.TryParse(index_str, out arrayIndex))
                    {
                        throw new System.FormatException("Array access index is not a number.");
                    }
                    currentJsonKey = currentKey.Substring(0, openBracketIdx);
                }
                // Check to make sure the key exists in the JSON file.
                bool keyFound = false;
                // Key lookup is exact and case sensitive, and a missing key gives null rather than
                // an exception.
                foreach (JProperty properties in jObject.Properties())
                {
                    if (properties.Name == currentJsonKey)
                    {
                        keyFound = true;
                        break;
                    }
                }
                if (!keyFound)
                {
                    return null;
                }
                // Store the value corresponding to the key and check for other root tokens.
                if (openBracketIdx >= 0)
                {
                    json = json[currentJsonKey];
                    // An index outside the array throws instead of returning null.
                    json = json[arrayIndex];
                }
                else
                {
                    json = json[currentKey];
                }
                if (index < keyTree.Length - 1)
                {
                    // A primitive or empty container cannot have further keys, so the path is
                    // treated as not found; a non-empty array here throws on the JObject cast.
                    if (json.HasValues)
                    {
                        // If more keys are expected, then the second-to-last token needs to be an object.
                        jObject = (JObject)json;
                    }
                    else
                    {
                        // If the token is a value or null, and there are more keys to search for,
                        // the key path is incorrect. Not all values are valid for a given key path.
                        return null;
                    }
                }
            }
            return json;
        }
    }
}
