/*
 * XML form of ParameterizedUniversalType. The result type goes through SerializableUniversalType,
 * and each parameter is stored as a named pair of a simple type kind. Parameters are converted to
 * NamedPair in the same order in both directions.
 */
using CefSharpScraper.Project.Inputs;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableParameterizedType
    {
        public SerializableUniversalType ResultType { get; set; }
        public List<SerializableNamedPair<UniversalSimpleTypeKind>> Parameters { get; set; }

        /// <summary>
        /// Requires ResultType and Parameters to be non-null.
        /// </summary>
        public ParameterizedUniversalType Deserialize() =>
            new ParameterizedUniversalType(ResultType.Deserialize(), Parameters.Select(p => NamedPair.Create(p.Name, p.Value)).ToCountable());

        public static SerializableParameterizedType Serialize(ParameterizedUniversalType value) => new SerializableParameterizedType()
        {
            ResultType = SerializableUniversalType.Serialize(value.ResultType),
            Parameters = value.Parameters.SelectLazy(p => SerializableNamedPair.Create(p.Name, p.Value)).ToList()
        };
    }
}
