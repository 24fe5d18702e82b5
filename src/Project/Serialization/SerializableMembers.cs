/*
 * XML-serializable mirrors of gatherers and universal types. Serialize walks a UniversalType
 * recursively, switching over its four kinds and recursing into item and member types. Each
 * subclass's Deserialize rebuilds its own node and recurses down the same way. The XmlInclude
 * attributes let XmlSerializer write and read the concrete subclass behind an abstract-typed
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    /// <summary>
    /// Generic name/value pair with public setters for XmlSerializer. Deconstruct allows writing
    /// var (name, value) = pair.
    /// </summary>
    public class SerializableNamedPair<T> : INamed
    {
        public string Name { get; set; }
        public T Value { get; set; }

        public void Deconstruct(out string name, out T value) { name = this.Name; value = this.Value; }
    }

    public static class SerializableNamedPair
    {
        /// <summary>
        /// Lets the compiler infer T from the value argument.
        /// </summary>
        public static SerializableNamedPair<T> Create<T>(string name, T value) =>
            new SerializableNamedPair<T>() { Name = name, Value = value };
    }

    /// <summary>
    /// Value carries the gatherer's Code, alongside its visibility and lock flags.
    /// </summary>
    public class SerializableGatherer : SerializableNamedPair<string>
    {
        public bool Visible { get; set; }
        public bool Locked { get; set; }

        public Gatherer Deserialize() => new Gatherer(Name, Value, Visible, Locked);
        public static SerializableGatherer Serialize(Gatherer g) =>
            new SerializableGatherer() { Name = g.Name, Value = g.Code, Visible = g.Visible, Locked = g.Locked };
    }

    [XmlInclude(typeof(SerializableSimpleType))]
    [XmlInclude(typeof(SerializableListType))]
    [XmlInclude(typeof(SerializableObjectType))]
    [XmlInclude(typeof(SerializableTreeType))]
    public abstract class SerializableUniversalType
    {
        public abstract UniversalType Deserialize();

        /// <summary>
        /// For example, a list of a simple kind becomes a SerializableListType whose ItemType is a
        /// SerializableSimpleType. Object members are copied in their existing order.
        /// </summary>
        public static SerializableUniversalType Serialize(UniversalType source) =>
            source.Switch<SerializableUniversalType>(
                (simple) => new SerializableSimpleType { Kind = simple.Kind },
                (list) => new SerializableListType { ItemType = Serialize(list.ItemType) },
                (obj) => new SerializableObjectType { Members = new List<SerializableObjectMember>(obj.Members.SelectLazy(m =>
                    new SerializableObjectMember { Name = m.Name, Type = Serialize(m.Type) })) },
                (tree) => new SerializableTreeType { ItemType = Serialize(tree.ItemType) }
            );
    }

    public class SerializableSimpleType : SerializableUniversalType
    {
        public UniversalTypeKind Kind { get; set; }

        public override UniversalType Deserialize() => new UniversalSimpleType(Kind);
    }

    public class SerializableListType : SerializableUniversalType
    {
        public SerializableUniversalType ItemType { get; set; }

        /// <summary>
        /// ItemType must be set, or the recursive call fails.
        /// </summary>
        public override UniversalType Deserialize() => new UniversalListType(ItemType.Deserialize());
    }

    public class SerializableObjectMember : INamed
    {
        public string Name { get; set; }
        public SerializableUniversalType Type { get; set; }

        public UniversalObjectMember Deserialize() => new UniversalObjectMember(Name, Type.Deserialize());
    }

    public class SerializableObjectType : SerializableUniversalType
    {
        /// <summary>
        /// A concrete List so XmlSerializer can populate it. Deserialize requires it to be
        /// non-null.
        /// </summary>
        public List<SerializableObjectMember>  Members { get; set; }

        public override UniversalType Deserialize() => new UniversalObjectType(
            Members.Select(m => m.Deserialize()).ToCountable()
        );
    }

    public class SerializableTreeType : SerializableUniversalType
    {
        public SerializableUniversalType ItemType { get; set; }

        public override UniversalType Deserialize() => new UniversalTreeType(ItemType.Deserialize());
    }
    
}
