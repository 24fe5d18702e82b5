/*
 * Turns gatherers into one self-invoking JavaScript snippet that stores each gatherer's result
 * under window[propertyName][name] and sets its visible flag.
 */
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Project
{
    public static class GatherersExtensions
    {
        public static string GetCode(this IEnumerable<Gatherer> gatherers, string propertyName)
        {
            // Each Code runs as a function body, so its return value is what gets stored.
            var codes = gatherers.Select(e => $"window.{propertyName}['{e.Name}'] = (function(){{ {e.Code} }})(); window.{propertyName}['{e.Name}'].visible = {(e.Visible ? "true" : "false")};");
            var joinedCode = Strings.Join(codes, " ");
            return $"(function(){{ {joinedCode} }})();";
        }
    }
}
