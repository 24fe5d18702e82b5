/*
 * Extends the universal function item with a schema string, and supplies a default JSON Schema
 * whose only rule is that the value is a string.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    public interface IJsonSchemaItem : IUniversalFunctionItem, INamed
    {
        string Schema { get; }
    }

    public static class JsonSchemaItem
    {
        public const string DEFAULT_JSON =
@"{ ""type"": ""string"" }";
    }
}
