/*
 * Writes a JToken through an IUniversalDataWriter and reads one back from an IUniversalDataReader,
 * choosing each branch from the UniversalType. Both recurse into list item types and object
 * members, and tree types write nothing and read as null, so Write and Read mirror each other for
 * round trips.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using TreeLanguage.Core.Cache;

namespace CefSharpScraper.UnitTests
{
    /// <summary>Writes JSON through a universal data writer and reads it back, following the type.</summary>
    static class UniversalJson
    {
        public static void Write(IUniversalDataWriter writer, UniversalType type, JToken value) => type.Switch(
            simple =>
            {
                // A JSON null is written as Null for any simple type. Otherwise the token is cast
                // to the string, number or boolean that the simple type selects, and a token of
                // another kind fails in that cast.
                if (value.Type == JTokenType.Null) writer.Null();
                else simple.Switch(() => writer.Value((string)value), () => writer.Value((double)value), () => writer.Value((bool)value));
            },
            list =>
            {
                writer.StartArray();
                foreach (var item in value) Write(writer, list.ItemType, item);
                writer.EndArray();
            },
            obj =>
            {
                writer.StartObject();
                // Members are written in the type's member order, not in the order they appear in
                // the JSON object.
                foreach (var member in obj.Members)
                {
                    writer.PropertyName(member.Name);
                    Write(writer, member.Type, value[member.Name]);
                }
                writer.EndObject();
            },
            tree => { });

        public static JToken Read(IUniversalDataReader reader, UniversalType type) => type.Switch<JToken>(
            simple => simple.Switch<JToken>(() => reader.ReadString(), () => reader.ReadNumber(), () => reader.ReadBoolean()),
            list => new JArray(reader.ReadArray().Select(item => Read(item, list.ItemType))),
            obj => new JObject(obj.Members.Select(m => new JProperty(m.Name, Read(reader.ReadProperty(m.Name), m.Type)))),
            tree => null);
    }
}
