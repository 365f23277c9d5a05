/*
 * Reports whether a JSON text is an object whose named property is literally true; a string
 * "true", the number 1, a missing property or a non-object root all give false.
 */
using System.Text.Json;

namespace SELTELOR.ViewSheetManager.Core.Text
{
    public static class JsonText
    {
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
                // Malformed input becomes a FormatException, with the parser's exception kept as
                // the inner one.
                throw new FormatException("The response is not valid JSON.", exception);
            }
        }
    }
}
