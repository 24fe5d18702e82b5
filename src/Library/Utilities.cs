/*
 * Joins name/value pairs into JSON object text: names are escaped and quoted, values inserted as
 * given, so they must already be JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Utilities;

namespace CefSharpScraper.Library
{
    public static class LibraryUtilities
    {
        public static string ToJSON(this IEnumerable<INamedPair<string>> pairs)
        {
            return "{" +
                Strings.Join(pairs.Select(pair => HttpUtility.JavaScriptStringEncode(pair.Name, true) + ":" + pair.Value), ",") +
                "}";
        }
    }
}
