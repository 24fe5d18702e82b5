/*
 * Holds module names; Step prefixes STEP_MODULE to its type, giving function names like
 * Transform.Slice.
 */
namespace CefSharpScraper.TextManipulation
{
    public static class Consts
    {
        public const string STEP_MODULE = "Transform";
        public const string USER_MODULE = "Text";
    }
}
