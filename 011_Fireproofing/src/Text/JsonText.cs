/*
 * Turns the add-in's records and settings into indented JSON and reads them back through one
 * shared option set. It also checks whether a JSON object holds a literal true in a named
 * property, and only that check turns a parse failure into a FormatException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fireproofing.Text
{
    /// <summary>JSON for the add-in's records and settings, with enums kept as their names.</summary>
    public static class JsonText
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Gives false when the root is not an object, when the property is absent, or when its
        /// value is anything other than the JSON literal true, so the string "true" also gives
        /// false.
        /// </summary>
        public static bool IsTrue(string json, string property)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement value;
                    return document.RootElement.ValueKind == JsonValueKind.Object &&
                           document.RootElement.TryGetProperty(property, out value) &&
                           value.ValueKind == JsonValueKind.True;
                }
            }
            catch (JsonException exception)
            {
                throw new FormatException("The response is not valid JSON.", exception);
            }
        }

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

        public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
