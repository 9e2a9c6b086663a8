/*
 * JsonDecode parses the text with System.Text.Json, and ToObject walks the parsed tree
 * recursively, turning each element into a dictionary, list, double, string, bool or null, so
 * callers never handle JsonDocument types.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Rds.Utilities
{
    /// <summary>
    /// Reads JSON text into plain objects.
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// The value of the JSON text: objects as Dictionary&lt;string, object&gt;, arrays as
        /// List&lt;object&gt;, numbers as double, strings, bools and null. Null when the text is not JSON.
        /// </summary>
        public static object JsonDecode(string sJson)
        {
            // Only a parse failure is turned into null; any other exception reaches the caller.
            try
            {
                using (JsonDocument jdDocument = JsonDocument.Parse(sJson))
                {
                    // The tree is copied out inside the using block, because elements of a
                    // disposed JsonDocument can no longer be read.
                    return ToObject(jdDocument.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object ToObject(JsonElement jeValue)
        {
            switch (jeValue.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> dicObject = new Dictionary<string, object>();
                    foreach (JsonProperty jpMember in jeValue.EnumerateObject())
                    {
                        // A repeated member name keeps its last value, since the indexer
                        // overwrites: {"a":1,"a":2} gives a = 2.0.
                        dicObject[jpMember.Name] = ToObject(jpMember.Value);
                    }
                    return dicObject;

                case JsonValueKind.Array:
                    List<object> lArray = new List<object>();
                    foreach (JsonElement jeItem in jeValue.EnumerateArray())
                    {
                        lArray.Add(ToObject(jeItem));
                    }
                    return lArray;

                case JsonValueKind.String:
                    return jeValue.GetString();

                case JsonValueKind.Number:
                    // Every number becomes a double, so 3 comes back as 3.0.
                    return jeValue.GetDouble();

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                // JSON null lands here.
                default:
                    return null;
            }
        }
    }
}
