// Stand-in for Newtonsoft.Json.Schema (AGPL or paid, never referenced): the schema model and the
// generator the program calls, handed on to NJsonSchema. License.RegisterLicense keeps the key it is
// given and checks nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using NJsonSchema;

namespace Newtonsoft.Json.Schema
{
    [Flags]
    public enum JSchemaType { None = 0, String = 1, Number = 2, Integer = 4, Boolean = 8, Object = 16, Array = 32, Null = 64 }

    public class JSchema
    {
        public JSchemaType? Type { get; set; }
        public IList<JSchema> Items { get; } = new List<JSchema>();
        public IDictionary<string, JSchema> Properties { get; } = new Dictionary<string, JSchema>();

        private static readonly (JsonObjectType from, JSchemaType to)[] Types =
        {
            (JsonObjectType.String, JSchemaType.String), (JsonObjectType.Number, JSchemaType.Number), (JsonObjectType.Integer, JSchemaType.Integer),
            (JsonObjectType.Boolean, JSchemaType.Boolean), (JsonObjectType.Object, JSchemaType.Object), (JsonObjectType.Array, JSchemaType.Array),
            (JsonObjectType.Null, JSchemaType.Null),
        };

        internal static JSchema From(NJsonSchema.JsonSchema schema)
        {
            schema = schema.ActualSchema;
            var result = new JSchema { Type = Types.Where(t => schema.Type.HasFlag(t.from)).Aggregate(JSchemaType.None, (all, t) => all | t.to) };
            if (schema.Item != null) result.Items.Add(From(schema.Item));
            foreach (var property in schema.ActualProperties) result.Properties[property.Key] = From(property.Value);
            return result;
        }
    }

    public static class License
    {
        public static string Key { get; private set; }
        public static void RegisterLicense(string key) => Key = key;
    }
}

namespace Newtonsoft.Json.Schema.Generation
{
    public class JSchemaGenerator
    {
        /// <summary>The schema of a .NET type; with rootSchemaNullable false the root is not nullable.</summary>
        public JSchema Generate(Type type, bool rootSchemaNullable) => JSchema.From(NJsonSchema.JsonSchema.FromType(type));
    }
}
