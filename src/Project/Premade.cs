using Newtonsoft.Json.Linq;

namespace CefSharpScraper.Project
{
    /// <summary>What a premade global declares about itself: its JSON attributes.</summary>
    public class PremadeAttributes
    {
        /// <summary>True when the premade has variables that the user can edit.</summary>
        public bool HasVariables { get; }
        public PremadeAttributes(bool hasVariables) { HasVariables = hasVariables; }
    }

    public static class Premade
    {
        public static PremadeAttributes DeserializeAttributes(string json) =>
            new PremadeAttributes(JObject.Parse(json)["variables"] is JArray variables && variables.Count > 0);
    }
}
