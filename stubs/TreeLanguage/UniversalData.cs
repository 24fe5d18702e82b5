// Stand-in for the maker's TreeLanguage library (not available): writers and readers of universal
// data, and the databases that keep it. Written for real from how the program uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;
using TreeLanguage;

namespace TreeLanguage.Core.Cache
{
    /// <summary>Writes one value of a universal type, token by token.</summary>
    public interface IUniversalDataWriter : IDisposable
    {
        void StartObject();
        void EndObject();
        void StartArray();
        void EndArray();
        void PropertyName(string name);
        /// <summary>Names the member at this position of the open object.</summary>
        void PropertyIndex(int index);
        void Value(string value);
        void Value(double value);
        void Value(bool value);
        void Null();
    }

    /// <summary>Reads one value of a universal type; the caller knows the type.</summary>
    public interface IUniversalDataReader
    {
        UniversalType Type { get; }
        string ReadString();
        double ReadNumber();
        bool ReadBoolean();
        IUniversalDataReader ReadProperty(string name);
        ILinkedList<IUniversalDataReader> ReadArray();
    }

    /// <summary>
    /// Writes through a JSON item factory: it follows the type to make the root, objects, lists and
    /// members, and hands each value to the factory.
    /// </summary>
    public class JSONItemWriter : IUniversalDataWriter
    {
        private readonly JSONItemFactory Factory;
        private readonly Stack<JSONContainer> Containers = new Stack<JSONContainer>();
        private JSONMember Current;

        public JSONItemWriter(JSONItemFactory factory, UniversalType type, string name)
        {
            Factory = factory;
            Current = factory.CreateRoot(type, name);
        }

        private static UniversalType Shape(UniversalType type) => type is UniversalTreeType tree ? tree.NodeType : type;

        /// <summary>The member the next token goes to: the current one, or a new member of the open list.</summary>
        private JSONMember NextMember()
        {
            if (Containers.Count > 0 && Containers.Peek() is JSONArray array) return array.AddMember();
            var member = Current ?? throw new InvalidOperationException("A value needs a property name first.");
            Current = null;
            return member;
        }

        public void StartObject()
        {
            var member = NextMember();
            Containers.Push(Factory.CreateObject((UniversalObjectType)Shape(member.Type), member));
        }

        public void EndObject() => Factory.EndObject((JSONObject)Containers.Pop());

        public void StartArray()
        {
            var member = NextMember();
            Containers.Push(Factory.CreateArray((UniversalListType)member.Type, member));
        }

        public void EndArray() => Factory.EndArray((JSONArray)Containers.Pop());

        public void PropertyName(string name)
        {
            var obj = (JSONObject)Containers.Peek();
            var member = obj.Type.Members.FirstOrDefault(m => m.Name == name) ?? throw new ArgumentException($"The object has no member '{name}'.");
            Current = new JSONObjectMember(Factory, member.Type, obj, name);
        }

        public void PropertyIndex(int index) => PropertyName(((JSONObject)Containers.Peek()).Type.Members[index].Name);

        public void Value(string value) => Factory.WriteValue(NextMember(), value);
        public void Value(double value) => Factory.WriteValue(NextMember(), value);
        public void Value(bool value) => Factory.WriteValue(NextMember(), value);
        public void Null() => Factory.WriteNull(NextMember());
        public void Dispose() { }
    }

    /// <summary>
    /// Reads through a JSON item factory, starting at its root or at a given member; a member of an
    /// explicit tree is read through its own definition.
    /// </summary>
    public class JSONItemReader : IUniversalDataReader
    {
        private readonly JSONMember Member;
        private JSONObject Object;

        public JSONItemReader(JSONMember member) { Member = member; }
        public JSONItemReader(JSONItemFactory factory, UniversalType type, string name) : this(factory.CreateRoot(type, name)) { }

        private ExpDefinition Explicit => (Member as IExpMember)?.Definition;

        public UniversalType Type => Member.Type;
        public string ReadString() => Explicit != null ? Explicit.String() : Member.Factory.ReadString(Member);
        public double ReadNumber() => Explicit != null ? Explicit.Number() : Member.Factory.ReadNumber(Member);
        public bool ReadBoolean() => Explicit != null ? Explicit.Boolean() : Member.Factory.ReadBoolean(Member);

        public IUniversalDataReader ReadProperty(string name)
        {
            var type = Member.Type is UniversalTreeType tree ? tree.NodeType : (UniversalObjectType)Member.Type;
            Object = Object ?? (Explicit != null ? Explicit.CreateObject(type) : Member.Factory.CreateObject(type, Member));
            var member = Object.Type.Members.FirstOrDefault(m => m.Name == name) ?? throw new ArgumentException($"The object has no member '{name}'.");
            return new JSONItemReader(Object is ExpJSONObject exp ? exp.CreateMember(name, member.Type) : new JSONObjectMember(Member.Factory, member.Type, Object, name));
        }

        public ILinkedList<IUniversalDataReader> ReadArray()
        {
            var type = (UniversalListType)Member.Type;
            var array = Explicit != null ? Explicit.CreateArray(type) : Member.Factory.CreateArray(type, Member);
            return array.Members.Select(m => (IUniversalDataReader)new JSONItemReader(m));
        }
    }

    public interface IUniversalDatabaseItem : INamed
    {
        UniversalType UniversalType { get; }
        IUniversalDataWriter CreateWriter();
        IUniversalDataReader CreateReader();
    }

    public interface IUniversalDatabase<out T> : IEnumerable<INamedPair<T>>, IDisposable
    {
        bool ContainsName(string name);
        IMaybe<T> TryGetValue(string name);
        T Add(string name, UniversalType type);
        bool Remove(string name);
    }

    public static class UniversalDataReader
    {
        /// <summary>Writes the value that the reader reads, following the reader's type.</summary>
        public static void WriteTo(IUniversalDataReader reader, IUniversalDataWriter writer) => Write(reader, reader.Type, writer);

        private static void Write(IUniversalDataReader reader, UniversalType type, IUniversalDataWriter writer)
        {
            if (reader == null)
            {
                writer.Null();
                return;
            }
            switch (type is UniversalTreeType tree ? tree.NodeType : type)
            {
                case UniversalListType list:
                    writer.StartArray();
                    foreach (var item in reader.ReadArray()) Write(item, list.ItemType, writer);
                    writer.EndArray();
                    break;
                case UniversalObjectType obj:
                    writer.StartObject();
                    foreach (var member in obj.Members)
                    {
                        writer.PropertyName(member.Name);
                        Write(reader.ReadProperty(member.Name), member.Type, writer);
                    }
                    writer.EndObject();
                    break;
                case UniversalSimpleType simple when simple.Kind == UniversalTypeKind.Number:
                    writer.Value(reader.ReadNumber());
                    break;
                case UniversalSimpleType simple when simple.Kind == UniversalTypeKind.Bool:
                    writer.Value(reader.ReadBoolean());
                    break;
                default:
                    var text = reader.ReadString();
                    if (text == null) writer.Null();
                    else writer.Value(text);
                    break;
            }
        }
    }

    /// <summary>A database item as an element of the language's environment.</summary>
    public abstract class DatabaseElement : INamed
    {
        public readonly string ItemName;
        public virtual string Name => ItemName;
        public abstract UniversalType UniversalType { get; }
        public abstract IUniversalDatabaseItem Item { get; }
        protected DatabaseElement(string itemName) { ItemName = itemName; }
    }

    public class DatabaseElement<T> : DatabaseElement where T : IUniversalDatabaseItem
    {
        public readonly T DatabaseItem;
        public DatabaseElement(string itemName, T databaseItem) : base(itemName) { DatabaseItem = databaseItem; }
        public IUniversalDataReader CreateReader() => DatabaseItem.CreateReader();
        public override UniversalType UniversalType => DatabaseItem.UniversalType;
        public override IUniversalDatabaseItem Item => DatabaseItem;
    }
}
