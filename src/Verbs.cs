/*
 * Command-line switches, each a double-dash string constant. Constants are compiled into their
 * callers, so changing one requires rebuilding those callers.
 */
namespace CefSharpScraper
{
    public static class Verbs
    {
        public const string Help = "--help";
        public const string Version = "--version";
        public const string CefVersion = "--cef-version";
        public const string CefSharpVersion = "--cefsharp-version";
        public const string ChromiumVersion = "--chromium-version";
        public const string HeliumVersion = "--helium-version";
    }
}
