/*
 * Produces one self-invoking JavaScript snippet that assigns each kind's JSON to
 * window.___namedKinds under the kind's name.
 */
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Project
{
    public static class KindExtensions
    {
        public static string GetCode(this IEnumerable<NamedKind> kinds)
        {
            var kindCodes = kinds.Select(k => $"window.___namedKinds['{k.Name}'] = {k.Json};");
            var joinedCode = Strings.Join(kindCodes, " ");
            return $"(function(){{ {joinedCode} }})();";
        }
    }
}
