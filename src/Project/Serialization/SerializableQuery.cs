/*
 * XML form of a query input item: its name, parameterized result type, template text and argument
 * list. Deserialize rebuilds a QueryInputItem around a SampleParameterizedQuery made from the
 * template and the compiled arguments.
 */
using CefSharpScraper.Project.Inputs;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableQuery : INamed
    {
        public string Name { get; set; }
        public SerializableParameterizedType UniversalType { get; set; }
        public string QueryTemplate { get; set; }
        public List<SerializableQueryArgument> QueryArguments { get; set; }

        /// <summary>
        /// Arguments are rebuilt in saved order. UniversalType and QueryArguments must be non-null.
        /// </summary>
        public QueryInputItem Deserialize() =>
            new QueryInputItem(this.Name, UniversalType.Deserialize(),
                                new SampleParameterizedQuery(QueryTemplate, QueryArguments.Select(a => a.Deserialize()).ToCountable()));

        /// <summary>
        /// ToList materializes the argument sequence so the XML list holds concrete items.
        /// </summary>
        public static SerializableQuery Serialize(QueryInputItem value) => new SerializableQuery
        {
            Name = value.Name,
            UniversalType = SerializableParameterizedType.Serialize(value.UniversalType),
            QueryTemplate = value.Query.Template,
            QueryArguments = value.Query.Arguments.SelectLazy(SerializableQueryArgument.Serialize).ToList()
        };
    }
}
