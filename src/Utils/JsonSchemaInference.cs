/*
 * Infers a schema-like description from a sample JSON value. GetJsonType walks the token into a
 * tree of IJsonType nodes, and MergeTypes folds the element types of each array into one type.
 * ToToken then renders the tree as JObjects with 'type', 'items' and 'properties' keys.
 * Optionally, objects that are not directly inside an array are wrapped as arrays of that object.
 * Conflicting element types widen to string, and no list of required members is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TreeLanguage.Core.Cache;

namespace CefSharpScraper.Utils
{
    public static class JsonSchemaInference
    {
        /// <summary>
        /// An inferred type node that renders itself as a schema object.
        /// </summary>
        interface IJsonType
        {
            JObject ToToken();
        }

        static class JsonType
        {
            public static JProperty MakeTypeProperty(string typeName)
            {
                return new JProperty("type", new JValue(typeName));
            }

            public static JObject MakeTypeToken(string typeName)
            {
                return new JObject(MakeTypeProperty(typeName));
            }
        }

        class JsonNullType : IJsonType
        {
            public JObject ToToken()
            {
                return JsonType.MakeTypeToken("null");
            }
        }

        /// <summary>
        /// Base for leaf types whose schema is just a 'type' key with the type name.
        /// </summary>
        abstract class JsonSimpleType : IJsonType
        {
            readonly string TypeName;
            public JsonSimpleType(string typeName) { TypeName = typeName; }
            public JObject ToToken() { return JsonType.MakeTypeToken(TypeName); }
        }

        class JsonStringType : JsonSimpleType
        {
            public JsonStringType() : base("string") { }
        }

        class JsonNumberType : JsonSimpleType
        {
            public JsonNumberType() : base("number") { }
        }

        class JsonBooleanType : JsonSimpleType
        {
            public JsonBooleanType() : base("boolean") { }
        }

        class JsonArrayType : IJsonType
        {
            public IJsonType ItemType { get; }
            public JsonArrayType(IJsonType itemType) { ItemType = itemType; }
            public JObject ToToken()
            {
                return new JObject(JsonType.MakeTypeProperty("array"), new JProperty("items", ItemType.ToToken()));
            }
        }

        class JsonObjectType : IJsonType
        {
            public Dictionary<string, IJsonType> Members { get; }
            public JsonObjectType(Dictionary<string, IJsonType> members) { Members = members; }
            public JObject ToToken()
            {
                return new JObject(
                    JsonType.MakeTypeProperty("object"),
                    new JProperty("properties",
                        new JObject(Members.Select(kvp => new JProperty(kvp.Key, kvp.Value.ToToken())).ToList())
                    )
                );
            }
        }

        /// <summary>
        /// Combines the types seen for two values at the same position. Null yields the other side
        /// and matching kinds are kept. Arrays merge their item types, objects take the union of
        /// members and merge shared keys, and any other pairing becomes string.
        /// </summary>
        static IJsonType MergeTypes(IJsonType left, IJsonType right)
        {
            switch (left)
            {
                case JsonNullType _:
                    return right;
                case JsonStringType l:
                    // String absorbs whatever is on the right, null included.
                    return l;
                case JsonNumberType l:
                    // For [1, true], null and number give number, then number and boolean give
                    // string.
                    if (right is JsonNullType || right is JsonNumberType) return l;
                    else return new JsonStringType();
                case JsonBooleanType l:
                    if (right is JsonNullType || right is JsonBooleanType) return l;
                    else return new JsonStringType();
                case JsonArrayType l:
                    if (right is JsonArrayType r) return (new JsonArrayType(MergeTypes(l.ItemType, r.ItemType)));
                    if (right is JsonNullType) return l;
                    else return new JsonStringType();
                case JsonObjectType l:
                    if (right is JsonObjectType ro)
                    {
                        // Copied so that the left object's member dictionary is not changed.
                        var members = l.Members.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                        // Members seen in only one of the objects are kept unchanged, so the union
                        // covers every key seen.
                        foreach (var kvp in ro.Members)
                            if (members.TryGetValue(kvp.Key, out var otherType))
                            {
                                members[kvp.Key] = MergeTypes(otherType, kvp.Value);
                            }
                            else { members[kvp.Key] = kvp.Value; }
                        return new JsonObjectType(members);
                    }
                    if (right is JsonNullType) return l;
                    else return new JsonStringType();
                default:
                    throw new Exception($"Unexpected IJsonType '${left}'.");
            }
        }

        static IJsonType GetJsonType(JToken token, bool wrapObjects, bool parentIsArray = false)
        {
            // A C# null is treated the same as a JSON null.
            if (token == null) return new JsonNullType();
            switch (token.Type)
            {
                case JTokenType.Object:
                    // Property values are inferred with parentIsArray left false, so with wrapping
                    // on, nested object values get wrapped too.
                    var obj = new JsonObjectType(((JObject)token).Properties().ToDictionary(prop => prop.Name, prop => GetJsonType(prop.Value, wrapObjects)));
                    // With wrapping on, {"a":{"b":1}} becomes an array of an object whose 'a' is
                    // an array of {b: number}; objects that are array elements stay plain.
                    if (wrapObjects && !parentIsArray) return new JsonArrayType(obj);
                    return obj;
                case JTokenType.Array:
                    var jarr = (JArray)token;
                    // Starting from null lets the first element's type win; an empty array ends
                    // with items of type null.
                    IJsonType type = new JsonNullType();
                    foreach (var tkn in jarr)
                    {
                        var next = GetJsonType(tkn, wrapObjects, true);
                        type = MergeTypes(type, next);
                    }
                    return new JsonArrayType(type);
                case JTokenType.None:
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return new JsonNullType();
                case JTokenType.Float:
                case JTokenType.Integer:
                    return new JsonNumberType();
                case JTokenType.Boolean:
                    return new JsonBooleanType();
                case JTokenType.Constructor:
                case JTokenType.Bytes:
                case JTokenType.Comment:
                case JTokenType.Date:
                case JTokenType.String:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.Property:
                case JTokenType.Raw:
                case JTokenType.TimeSpan:
                // Dates, GUIDs, URIs and every other non-primitive token kind are described as
                // string.
                default:
                    return new JsonStringType();
            }
        }

        public static JToken InferSchema(JToken token, bool wrapObject)
        {
            return GetJsonType(token, wrapObject).ToToken();
        }

        public static JToken InferSchema(string json, JsonSchemaInferenceSettings options = null)
        {
            // Without settings, objects are not wrapped, even though a new
            // JsonSchemaInferenceSettings has WrapObjects true.
            return InferSchema(JSONDataReader.ParseJToken(json), options == null ? false : options.WrapObjects);
        }
    }
}
