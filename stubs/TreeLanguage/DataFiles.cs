// Stand-in for the maker's TreeLanguage library (not available): universal data written to and read
// from JSON and XML text, written for real from how the program uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json.Linq;
using Utilities;

namespace TreeLanguage.Core.Cache
{
    /// <summary>A writer that follows the type, so it knows each member's name and type.</summary>
    public abstract class TypedDataWriter : IUniversalDataWriter
    {
        private class Frame
        {
            public UniversalType Type;
            public UniversalType Pending;
        }

        private readonly UniversalType RootType;
        private readonly Stack<Frame> Frames = new Stack<Frame>();
        protected TypedDataWriter(UniversalType type) { RootType = type; }

        private static UniversalType Shape(UniversalType type) => type is UniversalTreeType tree ? tree.NodeType : type;

        /// <summary>The type of the value written next.</summary>
        protected UniversalType CurrentType => Frames.Count == 0 ? RootType
            : Frames.Peek().Type is UniversalListType list ? list.ItemType : Frames.Peek().Pending;

        protected int Depth => Frames.Count;

        public void StartObject()
        {
            var type = Shape(CurrentType) as UniversalObjectType ?? throw new InvalidOperationException("An object is not expected here.");
            WriteStartObject(type);
            Frames.Push(new Frame { Type = type });
        }

        public void EndObject()
        {
            Frames.Pop();
            WriteEndObject();
        }

        public void StartArray()
        {
            var type = CurrentType as UniversalListType ?? throw new InvalidOperationException("A list is not expected here.");
            WriteStartArray(type);
            Frames.Push(new Frame { Type = type });
        }

        public void EndArray()
        {
            Frames.Pop();
            WriteEndArray();
        }

        public void PropertyName(string name)
        {
            var obj = (UniversalObjectType)Frames.Peek().Type;
            Frames.Peek().Pending = obj.Members.FirstOrDefault(m => m.Name == name)?.Type ?? throw new ArgumentException($"The object has no member '{name}'.");
            WritePropertyName(name);
        }

        public void PropertyIndex(int index) => PropertyName(((UniversalObjectType)Frames.Peek().Type).Members[index].Name);

        public void Value(string value) => WriteValue(value);
        public void Value(double value) => WriteValue(value);
        public void Value(bool value) => WriteValue(value);
        public void Null() => WriteValue(null);

        protected abstract void WriteStartObject(UniversalObjectType type);
        protected abstract void WriteEndObject();
        protected abstract void WriteStartArray(UniversalListType type);
        protected abstract void WriteEndArray();
        protected abstract void WritePropertyName(string name);
        protected abstract void WriteValue(object value);
        public virtual void Dispose() { }
    }

    /// <summary>Writes JSON text.</summary>
    public class JSONDataWriter : TypedDataWriter
    {
        private readonly JsonTextWriter Writer;
        public Formatting Formatting { get => Writer.Formatting; set => Writer.Formatting = value; }

        public JSONDataWriter(TextWriter output, UniversalType type) : base(type)
        {
            Writer = new JsonTextWriter(output) { CloseOutput = false };
        }

        protected override void WriteStartObject(UniversalObjectType type) => Writer.WriteStartObject();
        protected override void WriteEndObject() => Writer.WriteEndObject();
        protected override void WriteStartArray(UniversalListType type) => Writer.WriteStartArray();
        protected override void WriteEndArray() => Writer.WriteEndArray();
        protected override void WritePropertyName(string name) => Writer.WritePropertyName(name);
        protected override void WriteValue(object value)
        {
            Writer.WriteValue(value);
            Writer.Flush();
        }
        public override void Dispose() => Writer.Flush();
    }

    /// <summary>Writes nothing; it only walks the value.</summary>
    public class DummyDataWriter : TypedDataWriter
    {
        public DummyDataWriter(UniversalType type) : base(type) { }
        protected override void WriteStartObject(UniversalObjectType type) { }
        protected override void WriteEndObject() { }
        protected override void WriteStartArray(UniversalListType type) { }
        protected override void WriteEndArray() { }
        protected override void WritePropertyName(string name) { }
        protected override void WriteValue(object value) { }
    }

    /// <summary>
    /// Writes an XML file: the document element is rootName, each item of a list is an itemName
    /// element, and each member of an object is an element of its name.
    /// </summary>
    public class XmlDataWriter : TypedDataWriter
    {
        private readonly XmlWriter Writer;
        private readonly string ItemName;
        private readonly Stack<bool> InList = new Stack<bool>();
        private bool NamedValue;

        public XmlDataWriter(UniversalType type, string path, string rootName, string itemName) : base(type)
        {
            ItemName = itemName;
            Writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });
            Writer.WriteStartElement(XmlConvert.EncodeLocalName(rootName));
            InList.Push(false);
        }

        /// <summary>A list item gets its own element; a member's element is already open.</summary>
        private void StartValue()
        {
            if (InList.Peek()) Writer.WriteStartElement(ItemName);
        }

        private void EndValue()
        {
            if (InList.Peek()) Writer.WriteEndElement();
            else if (NamedValue) Writer.WriteEndElement();
            NamedValue = false;
        }

        protected override void WriteStartObject(UniversalObjectType type)
        {
            StartValue();
            InList.Push(false);
        }

        protected override void WriteEndObject()
        {
            InList.Pop();
            EndValue();
        }

        protected override void WriteStartArray(UniversalListType type) => InList.Push(true);

        protected override void WriteEndArray()
        {
            InList.Pop();
            if (Depth > 0) EndValue();
        }

        protected override void WritePropertyName(string name)
        {
            Writer.WriteStartElement(XmlConvert.EncodeLocalName(name));
            NamedValue = true;
        }

        protected override void WriteValue(object value)
        {
            StartValue();
            if (value != null) Writer.WriteString(Convert.ToString(value is bool b ? (b ? "true" : "false") : value, CultureInfo.InvariantCulture));
            EndValue();
        }

        public override void Dispose()
        {
            Writer.WriteEndElement();
            Writer.Dispose();
        }
    }

    public static class JsonText
    {
        public static JToken ParseJToken(this string json) => JSONDataReader.ParseJToken(json);
    }

    /// <summary>Reads JSON text as a value of the given type; a value of another kind fails.</summary>
    public class JSONDataReader : IUniversalDataReader
    {
        protected readonly JToken Token;
        public UniversalType Type { get; }

        public JSONDataReader(string json, UniversalType type) : this(ParseJToken(json), type) { }
        protected JSONDataReader(JToken token, UniversalType type) { Token = token; Type = type; }

        /// <summary>Parses JSON text, keeping dates as the strings they are written as.</summary>
        public static JToken ParseJToken(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                while (reader.Read()) if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Unexpected text after the JSON value.");
                return token;
            }
        }

        protected virtual JSONDataReader Create(JToken token, UniversalType type) => new JSONDataReader(token, type);

        protected bool IsNull => Token == null || Token.Type == JTokenType.Null || Token.Type == JTokenType.Undefined;

        public virtual string ReadString() => IsNull ? null : Token.Type == JTokenType.String ? (string)Token : throw Mismatch("a string");
        public virtual double ReadNumber() => Token?.Type == JTokenType.Integer || Token?.Type == JTokenType.Float ? (double)Token : throw Mismatch("a number");
        public virtual bool ReadBoolean() => Token?.Type == JTokenType.Boolean ? (bool)Token : throw Mismatch("a boolean");

        public IUniversalDataReader ReadProperty(string name)
        {
            var type = (Type is UniversalTreeType tree ? tree.NodeType : (UniversalObjectType)Type).Members.FirstOrDefault(m => m.Name == name)?.Type
                ?? throw new ArgumentException($"The object has no member '{name}'.");
            return Create(ReadObject()?[name], type);
        }

        public ILinkedList<IUniversalDataReader> ReadArray() =>
            ReadList().Select(item => (IUniversalDataReader)Create(item, ((UniversalListType)Type).ItemType)).AsLinkedList();

        protected virtual JObject ReadObject() => Token as JObject ?? throw Mismatch("an object");
        protected virtual IEnumerable<JToken> ReadList() => Token as JArray ?? throw Mismatch("a list");

        protected Exception Mismatch(string expected) => new JsonException($"Expected {expected} at '{Token?.Path}' but found {Token?.Type.ToString() ?? "nothing"}.");
    }

    /// <summary>
    /// Reads JSON text leniently: a missing or null value reads as empty, numbers and booleans read
    /// from their text, and a single value reads as a list of one.
    /// </summary>
    public class ForgivingJsonDataReader : JSONDataReader
    {
        public ForgivingJsonDataReader(string json, UniversalType type) : base(ParseJToken(json), type) { }
        private ForgivingJsonDataReader(JToken token, UniversalType type) : base(token, type) { }

        protected override JSONDataReader Create(JToken token, UniversalType type) => new ForgivingJsonDataReader(token, type);

        public override string ReadString() => IsNull ? null : Token is JValue value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : Token.ToString(Formatting.None);

        public override double ReadNumber() =>
            IsNull ? 0 : double.TryParse(ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : Token.Type == JTokenType.Boolean && (bool)Token ? 1 : 0;

        public override bool ReadBoolean()
        {
            if (IsNull) return false;
            if (Token.Type == JTokenType.Boolean) return (bool)Token;
            var text = ReadString();
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n != 0);
        }

        protected override JObject ReadObject() => Token as JObject ?? new JObject();
        protected override IEnumerable<JToken> ReadList() => IsNull ? new JToken[0] : Token as JArray ?? (IEnumerable<JToken>)new[] { Token };
    }
}
