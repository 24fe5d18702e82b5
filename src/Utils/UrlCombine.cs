using System;
using System.Linq;

namespace CefSharpScraper.Utils
{
    public static class UrlCombine
    {
        public static string Combine(string baseUrl, string relativeUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) { throw new ArgumentNullException(nameof(baseUrl)); }
            // Blank segments are skipped, so no doubled slash appears.
            if (string.IsNullOrWhiteSpace(relativeUrl)) { return baseUrl; }

            baseUrl = baseUrl.TrimEnd('/');
            relativeUrl = relativeUrl.TrimStart('/');
            return $"{baseUrl}/{relativeUrl}";
        }

        public static string Combine(string baseUrl, params string[] relativePaths)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) { throw new ArgumentNullException(nameof(baseUrl)); }
            if (relativePaths.Length == 0) { return baseUrl; }

            // Recurses one segment at a time until none remain.
            return Combine(Combine(baseUrl, relativePaths[0]), relativePaths.Skip(1).ToArray());
        }
    }
}
