// Stand-in for the maker's Utilities library (not available): string helpers.
using System.Collections.Generic;

namespace Utilities
{
    public static class Strings
    {
        public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);
    }
}
