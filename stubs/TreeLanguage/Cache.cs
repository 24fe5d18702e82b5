// Stand-in for the maker's TreeLanguage library (not available): the universal data layer
// (TreeLanguage.Core.Cache), written for real from how the program uses it.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TreeLanguage.Core.Cache
{
    public static class JSONDataReader
    {
        /// <summary>Parses JSON text, keeping dates as the strings they are written as.</summary>
        public static JToken ParseJToken(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                while (reader.Read()) if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Unexpected text after the JSON value.");
                return token;
            }
        }
    }
}
