/*
 * Serializes a JSON token to indented text with a caller-chosen indent character and count per
 * level; '\t' with 1 gives one tab per nesting level.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json;

namespace CefSharpScraper.Utils
{
    public static class JTokenExtensions
    {
        public static string ToString(this JToken token, char indentChar, int indentation)
        {
            using (var stringWriter = new StringWriter())
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                // These settings apply because the token is written through this JsonTextWriter by
                // the serializer.
                jsonWriter.Formatting = Formatting.Indented;
                jsonWriter.Indentation = indentation;
                jsonWriter.IndentChar = indentChar;
                var serializer = new JsonSerializer();
                serializer.Serialize(jsonWriter, token);
                return stringWriter.ToString();
            }
        }
    }
}
