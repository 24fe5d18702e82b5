using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CefSharpScraper
{
    /// <summary>
    /// Reads a project link: a path to an .hss file (or a file: URL, or a project's bare name) with
    /// the user's arguments as a query string, such as "shop.hss?page=2&amp;lang=en".
    /// </summary>
    public static class UrlParams
    {
        /// <summary>
        /// The full path of the linked file. A bare name is the project of that name in the
        /// projects folder.
        /// </summary>
        public static string GetFullFileName(string link)
        {
            var path = Uri.UnescapeDataString(link.Split('?')[0]);
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile) path = uri.LocalPath;
            if (!Path.HasExtension(path)) path = Path.Combine(Globals.ProjectsFolder, path, path + ".hss");
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The query string's values by name; a later duplicate wins, and a name without "=" has
        /// the value "true", as a bare switch on the command line has.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetParams(string link)
        {
            var result = new Dictionary<string, string>();
            var index = link.IndexOf('?');
            if (index < 0) return result;
            foreach (var part in link.Substring(index + 1).Split('&').Where(p => p.Length > 0))
            {
                var pair = part.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "true";
            }
            return result;
        }
    }
}
