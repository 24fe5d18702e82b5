/*
 * Wraps a kind's name and its JSON text, and reads or rewrites a tolerance stored in that JSON
 * under _tolerance.val. The JSON is parsed again on every call, so Tolerance, ContainsKey and
 * SortJSON always reflect Json as it is. SetTolerance returns a new NamedKind instead of changing
 * this one.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project
{
    public class NamedKind : INamed
    {
        public string Name { get; }
        public string Json { get; }
        public double Tolerance => GetTolerance();

        public NamedKind(string name, string json)
        {
            Name = name;
            Json = json;
        }

        public NamedKind SetTolerance(double value)
        {
            var token = JSONDataReader.ParseJToken(Json);
            if (!(token is JObject o))
                throw new InvalidOperationException("This is not a JSON object.");

            // Any old tolerance is removed first. A value of 0 stores nothing, which GetTolerance
            // reads back as 0. SetTolerance(0.5) adds {"_tolerance":{"val":0.5}}.
            o.Remove("_tolerance");
            if (value != 0)
                o.Add(new JProperty("_tolerance", new JObject(new JProperty("val", new JValue(value)))));

            return new NamedKind(Name, token.ToString());
        }

        /// <summary>
        /// Returns 0 when the JSON is not an object, or when _tolerance, val or its value is
        /// missing.
        /// </summary>
        private double GetTolerance()
        {
            if (JSONDataReader.ParseJToken(Json) is JObject o)
            {
                if (o["_tolerance"] is JObject t)
                {
                    if (t["val"] is JValue v)
                    {
                        if (v.Value != null)
                            return Convert.ToDouble(v.Value);
                    }
                }
            }
            return 0;
        }

        public bool ContainsKey(string name)
        {
            // Only top-level keys count, and JSON that is not an object gives false.
            return JSONDataReader.ParseJToken(Json) is JObject o && o[name] != null;
        }

        /// <summary>
        /// Rebuilds objects recursively with property names in culture-sensitive order. Arrays and
        /// plain values are returned as they are, so objects inside arrays are not reordered.
        /// </summary>
        static JToken SortToken(JToken token)
        {
            if (token is JObject o)
            {
                var newObject = new JObject();
                var properties = o.Properties();
                foreach (var prop in properties.OrderBy(p => p.Name))
                {
                    newObject.Add(prop.Name, SortToken(prop.Value));
                }
                return newObject;
            }
            return token;
        }

        public string SortJSON()
        {
            var token = JSONDataReader.ParseJToken(Json);
            token = SortToken(token);
            return token.ToString();
        }
    }
}
