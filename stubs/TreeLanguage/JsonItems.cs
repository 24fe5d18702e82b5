// Stand-in for the maker's TreeLanguage library (not available): the JSON item model that data
// writers and readers walk, and the factory that decides where each item's data is kept. Written for
// real from how the program's factories (Data/JSONItemFactories.cs) derive from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Utilities;

namespace TreeLanguage
{
    using TreeLanguage.Core.Cache;

    /// <summary>The root and object members share the RootOrObjectMember flag: both have a name.</summary>
    [Flags]
    public enum JSONItemKind
    {
        RootOrObjectMember = 1,
        Root = RootOrObjectMember | 2,
        ObjectMember = RootOrObjectMember | 4,
        /// <summary>A member of a list.</summary>
        List = 8,
        Object = 16,
        Array = 32,
    }

    public abstract class JSONItem
    {
        public readonly JSONItemFactory Factory;
        public UniversalType Type { get; }
        public abstract JSONItemKind Kind { get; }
        protected JSONItem(JSONItemFactory factory, UniversalType type) { Factory = factory; Type = type; }
    }

    /// <summary>A place that holds a value: the root, an object's member or a list's member.</summary>
    public abstract class JSONMember : JSONItem
    {
        public readonly JSONContainer ParentContainer;
        protected JSONMember(JSONItemFactory factory, UniversalType type, JSONContainer parent) : base(factory, type) { ParentContainer = parent; }
    }

    public abstract class JSONNamedMember : JSONMember
    {
        public readonly string Name;
        protected JSONNamedMember(JSONItemFactory factory, UniversalType type, JSONContainer parent, string name) : base(factory, type, parent) { Name = name; }
    }

    public class JSONRoot : JSONNamedMember
    {
        public JSONRoot(JSONItemFactory factory, UniversalType type, string name) : base(factory, type, null, name) { }
        public override JSONItemKind Kind => JSONItemKind.Root;
    }

    public class JSONObjectMember : JSONNamedMember
    {
        public JSONObjectMember(JSONItemFactory factory, UniversalType type, JSONObject parent, string name) : base(factory, type, parent, name) { }
        public override JSONItemKind Kind => JSONItemKind.ObjectMember;
    }

    public class JSONArrayMember : JSONMember
    {
        public JSONArrayMember(JSONItemFactory factory, UniversalType type, JSONArray parent) : base(factory, type, parent) { }
        public override JSONItemKind Kind => JSONItemKind.List;
    }

    /// <summary>An object or a list, held by a member.</summary>
    public abstract class JSONContainer : JSONItem
    {
        public readonly JSONMember ParentMember;
        protected JSONContainer(JSONItemFactory factory, UniversalType type, JSONMember parent) : base(factory, type) { ParentMember = parent; }
    }

    public class JSONObject : JSONContainer
    {
        public new UniversalObjectType Type => (UniversalObjectType)base.Type;
        public JSONObject(JSONItemFactory factory, UniversalObjectType type, JSONMember parent) : base(factory, type, parent) { }
        public override JSONItemKind Kind => JSONItemKind.Object;
    }

    public class JSONArray : JSONContainer
    {
        private readonly List<JSONArrayMember> Added = new List<JSONArrayMember>();
        public new UniversalListType Type => (UniversalListType)base.Type;
        public JSONArray(JSONItemFactory factory, UniversalListType type, JSONMember parent) : base(factory, type, parent) { }
        public override JSONItemKind Kind => JSONItemKind.Array;

        /// <summary>The members written so far; readers of stored lists override this.</summary>
        public virtual ILinkedList<JSONArrayMember> Members => Added.AsLinkedList();

        public JSONArrayMember AddMember()
        {
            var member = new JSONArrayMember(Factory, Type.ItemType, this);
            Added.Add(member);
            return member;
        }
    }

    /// <summary>
    /// Makes the items of a JSON tree and stores or fetches their values. This base keeps nothing:
    /// derived factories decide where values go.
    /// </summary>
    public class JSONItemFactory
    {
        public static readonly JSONItemFactory Default = new JSONItemFactory();

        public virtual JSONRoot CreateRoot(UniversalType type, string name) => new JSONRoot(this, type, name);
        public virtual JSONObject CreateObject(UniversalObjectType type, JSONMember parent) => new JSONObject(this, type, parent);
        public virtual JSONArray CreateArray(UniversalListType type, JSONMember parent) => new JSONArray(this, type, parent);
        public virtual void EndObject(JSONObject jsonObject) { }
        public virtual void EndArray(JSONArray jsonArray) { }

        public virtual void WriteValue(JSONMember member, string value) => throw new NotSupportedException("This factory keeps no values.");
        public virtual void WriteValue(JSONMember member, double value) => throw new NotSupportedException("This factory keeps no values.");
        public virtual void WriteValue(JSONMember member, bool value) => throw new NotSupportedException("This factory keeps no values.");
        public virtual void WriteNull(JSONMember member) => throw new NotSupportedException("This factory keeps no values.");

        public virtual string ReadString(JSONMember member) => throw new NotSupportedException("This factory keeps no values.");
        public virtual double ReadNumber(JSONMember member) => throw new NotSupportedException("This factory keeps no values.");
        public virtual bool ReadBoolean(JSONMember member) => throw new NotSupportedException("This factory keeps no values.");
    }

    /// <summary>Conversions of stored values (database cells) to the universal simple types.</summary>
    public static class DataConverter
    {
        static bool IsNull(object value) => value == null || value == DBNull.Value;

        public static string ToString(object value) => IsNull(value) ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static double ToDouble(object value) =>
            IsNull(value) ? 0 : value is string s ? double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);

        public static bool ToBoolean(object value) =>
            !IsNull(value) && (value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0);
    }
}

namespace TreeLanguage
{
    using TreeLanguage.Core.Cache;

    /// <summary>
    /// What a member of an explicit JSON tree is: given by the functions its builder set, read only
    /// when a reader asks.
    /// </summary>
    public class ExpDefinition
    {
        private readonly JSONMember Member;
        private Action<ExpJSONArray> ArrayDefinition;
        private Action<ExpJSONObject> ObjectDefinition;
        private Func<string> StringValue;
        private Func<double> NumberValue;
        private Func<bool> BooleanValue;

        public ExpDefinition(JSONMember member) { Member = member; }

        public void StartArray(Action<ExpJSONArray> define) => ArrayDefinition = define;
        public void StartObject(Action<ExpJSONObject> define) => ObjectDefinition = define;
        public void ReadString(Func<string> read) => StringValue = read;
        public void ReadNumber(Func<double> read) => NumberValue = read;
        public void ReadBoolean(Func<bool> read) => BooleanValue = read;

        private static T Defined<T>(T value) where T : class => value ?? throw new InvalidOperationException("The explicit JSON member does not define this kind of value.");

        public string String() => Defined(StringValue)();
        public double Number() => Defined(NumberValue)();
        public bool Boolean() => Defined(BooleanValue)();

        public JSONArray CreateArray(UniversalListType type)
        {
            var array = new ExpJSONArray(Member.Factory, type, Member);
            Defined(ArrayDefinition)(array);
            return array;
        }

        public JSONObject CreateObject(UniversalObjectType type)
        {
            var obj = new ExpJSONObject(Member.Factory, type, Member);
            Defined(ObjectDefinition)(obj);
            return obj;
        }
    }

    public interface IExpMember
    {
        ExpDefinition Definition { get; }
    }

    public class ExpJSONRoot : JSONRoot, IExpMember
    {
        public ExpDefinition Definition { get; }
        public ExpJSONRoot(JSONItemFactory factory, UniversalType type, string name) : base(factory, type, name) { Definition = new ExpDefinition(this); }
        public void ExpStartArray(Action<ExpJSONArray> define) => Definition.StartArray(define);
        public void ExpStartObject(Action<ExpJSONObject> define) => Definition.StartObject(define);
    }

    public class ExpJSONArrayMember : JSONArrayMember, IExpMember
    {
        public ExpDefinition Definition { get; }
        public ExpJSONArrayMember(JSONItemFactory factory, UniversalType type, JSONArray parent) : base(factory, type, parent) { Definition = new ExpDefinition(this); }
        public void ExpStartArray(Action<ExpJSONArray> define) => Definition.StartArray(define);
        public void ExpStartObject(Action<ExpJSONObject> define) => Definition.StartObject(define);
        public void ExpReadString(Func<string> read) => Definition.ReadString(read);
        public void ExpReadNumber(Func<double> read) => Definition.ReadNumber(read);
        public void ExpReadBoolean(Func<bool> read) => Definition.ReadBoolean(read);
    }

    public class ExpJSONObjectMember : JSONObjectMember, IExpMember
    {
        public ExpDefinition Definition { get; }
        public ExpJSONObjectMember(JSONItemFactory factory, UniversalType type, JSONObject parent, string name) : base(factory, type, parent, name) { Definition = new ExpDefinition(this); }
        public void ExpStartArray(Action<ExpJSONArray> define) => Definition.StartArray(define);
        public void ExpStartObject(Action<ExpJSONObject> define) => Definition.StartObject(define);
        public void ExpReadString(Func<string> read) => Definition.ReadString(read);
        public void ExpReadNumber(Func<double> read) => Definition.ReadNumber(read);
        public void ExpReadBoolean(Func<bool> read) => Definition.ReadBoolean(read);
    }

    /// <summary>A list whose members are defined one per key.</summary>
    public class ExpJSONArray : JSONArray
    {
        private ILinkedList<JSONArrayMember> Defined = LinkedList.Empty<JSONArrayMember>();
        public ExpJSONArray(JSONItemFactory factory, UniversalListType type, JSONMember parent) : base(factory, type, parent) { }
        public override ILinkedList<JSONArrayMember> Members => Defined;

        public void ExpMembers<K>(ILinkedList<K> keys, Action<K, ExpJSONArrayMember> define) =>
            Defined = keys.Select(key =>
            {
                var member = new ExpJSONArrayMember(Factory, Type.ItemType, this);
                define(key, member);
                return (JSONArrayMember)member;
            }).ToList().AsLinkedList();
    }

    /// <summary>An object whose members are defined when they are read.</summary>
    public class ExpJSONObject : JSONObject
    {
        private Action<ExpJSONObjectMember> Define;
        public ExpJSONObject(JSONItemFactory factory, UniversalObjectType type, JSONMember parent) : base(factory, type, parent) { }
        public void ExpPropertyName(Action<ExpJSONObjectMember> define) => Define = define;

        public JSONObjectMember CreateMember(string name, UniversalType type)
        {
            var member = new ExpJSONObjectMember(Factory, type, this, name);
            Define?.Invoke(member);
            return member;
        }
    }
}
