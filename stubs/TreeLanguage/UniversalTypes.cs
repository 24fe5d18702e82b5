// Stand-in for the maker's TreeLanguage library (not available): the universal types that describe
// data kept outside the language (tables, JSON), written for real from how the program uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace TreeLanguage.Core.Cache
{
    public enum UniversalTypeKind { String, Number, Bool, List, MemberObject, Tree }

    public enum UniversalSimpleTypeKind { STRING, NUMBER, BOOLEAN }

    public abstract class UniversalType
    {
        public abstract UniversalTypeKind Kind { get; }

        public abstract R Switch<R>(Func<UniversalSimpleType, R> simple, Func<UniversalListType, R> list, Func<UniversalObjectType, R> obj, Func<UniversalTreeType, R> tree);

        public void Switch(Action<UniversalSimpleType> simple, Action<UniversalListType> list, Action<UniversalObjectType> obj, Action<UniversalTreeType> tree) =>
            Switch<Utilities.Void>(s => { simple(s); return null; }, l => { list(l); return null; }, o => { obj(o); return null; }, t => { tree(t); return null; });

        /// <summary>
        /// Whether both types have the same shape; member names compare case-insensitively unless
        /// caseSensitive is set.
        /// </summary>
        public bool IsSameAs(UniversalType other, bool caseSensitive)
        {
            if (other == null || other.Kind != Kind) return false;
            return Switch(
                simple => true,
                list => list.ItemType.IsSameAs(((UniversalListType)other).ItemType, caseSensitive),
                obj =>
                {
                    var members = ((UniversalObjectType)other).Members;
                    var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    return obj.Members.Count == members.Count && obj.Members.Zip(members, (a, b) =>
                        string.Equals(a.Name, b.Name, comparison) && a.Type.IsSameAs(b.Type, caseSensitive)).All(same => same);
                },
                tree => tree.ItemType.IsSameAs(((UniversalTreeType)other).ItemType, caseSensitive));
        }

        /// <summary>The type a JSON schema describes: strings, numbers, booleans, arrays and objects.</summary>
        public static UniversalType FromJsonSchema(string schema) => FromJsonSchema(Newtonsoft.Json.Linq.JObject.Parse(schema));

        private static UniversalType FromJsonSchema(Newtonsoft.Json.Linq.JObject schema)
        {
            var type = schema["type"];
            var name = type is Newtonsoft.Json.Linq.JArray types ? types.Select(t => (string)t).FirstOrDefault(t => t != "null") : (string)type;
            switch (name)
            {
                case "null":
                case "string": return UniversalSimpleType.String;
                case "number":
                case "integer": return UniversalSimpleType.Number;
                case "boolean": return UniversalSimpleType.Bool;
                case "array": return new UniversalListType(FromJsonSchema((Newtonsoft.Json.Linq.JObject)schema["items"] ?? new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("type", "string"))));
                case "object": return new UniversalObjectType(((Newtonsoft.Json.Linq.JObject)schema["properties"] ?? new Newtonsoft.Json.Linq.JObject()).Properties()
                    .Select(p => new UniversalObjectMember(p.Name, FromJsonSchema((Newtonsoft.Json.Linq.JObject)p.Value))));
                default: throw new NotSupportedException($"A schema of type '{name}' has no universal type.");
            }
        }

        public static UniversalType FromJsonSchema(Newtonsoft.Json.Schema.JSchema schema)
        {
            var type = schema.Type ?? Newtonsoft.Json.Schema.JSchemaType.None;
            if (type.HasFlag(Newtonsoft.Json.Schema.JSchemaType.Array)) return new UniversalListType(schema.Items.Count > 0 ? FromJsonSchema(schema.Items[0]) : UniversalSimpleType.String);
            if (type.HasFlag(Newtonsoft.Json.Schema.JSchemaType.Object)) return new UniversalObjectType(schema.Properties.Select(p => new UniversalObjectMember(p.Key, FromJsonSchema(p.Value))).ToCountable());
            if (type.HasFlag(Newtonsoft.Json.Schema.JSchemaType.Boolean)) return UniversalSimpleType.Bool;
            if (type.HasFlag(Newtonsoft.Json.Schema.JSchemaType.Number) || type.HasFlag(Newtonsoft.Json.Schema.JSchemaType.Integer)) return UniversalSimpleType.Number;
            return UniversalSimpleType.String;
        }

        public override string ToString() => Switch(
            simple => simple.Kind.ToString().ToUpperInvariant(),
            list => "[" + list.ItemType + "]",
            obj => "{" + string.Join(", ", obj.Members.Select(m => m.Name + ": " + m.Type)) + "}",
            tree => "<TREE " + tree.ItemType + ">");
    }

    public class UniversalSimpleType : UniversalType
    {
        public static readonly UniversalSimpleType String = new UniversalSimpleType(UniversalTypeKind.String);
        public static readonly UniversalSimpleType Number = new UniversalSimpleType(UniversalTypeKind.Number);
        public static readonly UniversalSimpleType Bool = new UniversalSimpleType(UniversalTypeKind.Bool);

        public override UniversalTypeKind Kind { get; }

        public UniversalSimpleType(UniversalTypeKind kind)
        {
            if (kind != UniversalTypeKind.String && kind != UniversalTypeKind.Number && kind != UniversalTypeKind.Bool)
                throw new ArgumentException("A simple type is a string, a number or a bool.");
            Kind = kind;
        }

        public override R Switch<R>(Func<UniversalSimpleType, R> simple, Func<UniversalListType, R> list, Func<UniversalObjectType, R> obj, Func<UniversalTreeType, R> tree) => simple(this);

        public R Switch<R>(Func<R> onString, Func<R> onNumber, Func<R> onBool) =>
            Kind == UniversalTypeKind.String ? onString() : Kind == UniversalTypeKind.Number ? onNumber() : onBool();

        public void Switch(Action onString, Action onNumber, Action onBool) =>
            (Kind == UniversalTypeKind.String ? onString : Kind == UniversalTypeKind.Number ? onNumber : onBool)();
    }

    public class UniversalListType : UniversalType
    {
        public readonly UniversalType ItemType;
        public UniversalListType(UniversalType itemType) { ItemType = itemType; }
        public override UniversalTypeKind Kind => UniversalTypeKind.List;
        public override R Switch<R>(Func<UniversalSimpleType, R> simple, Func<UniversalListType, R> list, Func<UniversalObjectType, R> obj, Func<UniversalTreeType, R> tree) => list(this);
    }

    public class UniversalObjectMember : INamed
    {
        public string Name { get; }
        public UniversalType Type { get; }
        public UniversalObjectMember(string name, UniversalType type) { Name = name; Type = type; }
    }

    public class UniversalObjectType : UniversalType
    {
        public readonly ICountable<UniversalObjectMember> Members;
        /// <summary>The position of each member by its name.</summary>
        public readonly IReadOnlyDictionary<string, int> MemberIndexes;

        public UniversalObjectType(IEnumerable<UniversalObjectMember> members)
        {
            Members = members.ToCountable();
            MemberIndexes = members.Select((m, i) => (m.Name, i)).ToDictionary(p => p.Name, p => p.i);
        }

        public override UniversalTypeKind Kind => UniversalTypeKind.MemberObject;
        public override R Switch<R>(Func<UniversalSimpleType, R> simple, Func<UniversalListType, R> list, Func<UniversalObjectType, R> obj, Func<UniversalTreeType, R> tree) => obj(this);
    }

    /// <summary>A tree: a value and a list of child trees.</summary>
    public class UniversalTreeType : UniversalType
    {
        public readonly UniversalType ItemType;
        public UniversalTreeType(UniversalType itemType) { ItemType = itemType; }
        public override UniversalTypeKind Kind => UniversalTypeKind.Tree;
        public override R Switch<R>(Func<UniversalSimpleType, R> simple, Func<UniversalListType, R> list, Func<UniversalObjectType, R> obj, Func<UniversalTreeType, R> tree) => tree(this);

        /// <summary>The object a tree is written as: its value and its children.</summary>
        public UniversalObjectType NodeType => new UniversalObjectType(Countable.Units(
            new UniversalObjectMember("value", ItemType), new UniversalObjectMember("children", new UniversalListType(this))));
    }
}
