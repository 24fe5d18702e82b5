// Stand-in for the maker's Utilities library (not available): XML serialization that never leaves
// a half-written file behind.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Utilities
{
    public static class SafeXmlSerializer
    {
        /// <summary>
        /// The root element is named after the value's own type, so it reads back as that type;
        /// line breaks in values are written as character references, so they read back the same.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                    new XmlSerializer(value.GetType()).Serialize(xml, value);
                return writer.ToString();
            }
        }

        /// <summary>Writes to a temporary file first, then moves it over the target.</summary>
        public static void Serialize<T>(T value, string path)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, Serialize(value));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        public static T DeserializeXML<T>(string xml)
        {
            using (var reader = new StringReader(xml)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static T Deserialize<T>(string path) => DeserializeXML<T>(File.ReadAllText(path));
    }
}
