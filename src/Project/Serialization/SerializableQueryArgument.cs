/*
 * Stores a query argument as its name, simple type kind and raw user text. Loading recompiles it
 * through QueryArgument.Compile instead of storing a compiled value.
 */
using CefSharpScraper.Project.Inputs;
using System;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableQueryArgument
    {
        public string Name { get; set; }

        public UniversalSimpleTypeKind Type { get; set; }

        /// <summary>
        /// The raw text is kept so the argument can be compiled again on load.
        /// </summary>
        public string UserText { get; set; }

        public static SerializableQueryArgument Serialize(SampleQueryArgument arg) => new SerializableQueryArgument
        {
            Name = arg.Name,
            Type = arg.Type,
            UserText = arg.UserText
        };

        public SampleQueryArgument Deserialize() => QueryArgument.Compile(this.Name, this.Type, this.UserText);
    }
}
