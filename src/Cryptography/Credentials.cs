/*
 * Keeps a name-to-credential dictionary in a file under the application data folder, read and
 * written through a ProtectedSerializer. Keys match case-insensitively and without regard to
 * surrounding whitespace. Load returns a dictionary that uses the shared comparer, Save refuses a
 * dictionary with any other comparer, and Remove loads, deletes and saves in one step.
 */
using CefSharpScraper.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
namespace CefSharpScraper.Cryptography
{
    [Serializable]
    public class TrimmedInsensitiveComparer : IEqualityComparer<string>
    {
        /// <summary>
        /// Single shared instance; Save compares the dictionary's comparer against it by reference.
        /// </summary>
        public static readonly TrimmedInsensitiveComparer Instance = new TrimmedInsensitiveComparer();

        private TrimmedInsensitiveComparer() { }

        /// <summary>
        /// Null equals only null; otherwise " Site " and "site" are equal.
        /// </summary>
        public bool Equals(string x, string y)
        {
            if (x == null)
            {
                return y == null;
            }
            if (y == null)
            {
                return false;
            }
            return string.Equals(x.Trim(), y.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Trims and lowercases before hashing, so keys that Equals matches land in the same
        /// bucket.
        /// </summary>
        public int GetHashCode(string obj)
        {
            if (obj == null) return 0;
            return obj.Trim().ToLowerInvariant().GetHashCode();
        }
    }
    [Serializable]
    public class Credential
    {
        public readonly string Username;
        public readonly string Password;
        public Credential(string username, string password)
        {
            Username = username ?? throw new ArgumentNullException(nameof(username));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }
    }

    [Serializable]
    public static class Credentials
    {
        private static string DataFilePath => System.IO.Path.Combine(Globals.AppDataDir, "Credentials.bin");
        private static readonly ProtectedSerializer Serializer = new ProtectedSerializer(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        public static Dictionary<string, Credential> Load()
        {
            if (System.IO.File.Exists(DataFilePath))
            {
                // The stored dictionary is rebuilt with the shared comparer; ToDictionary throws
                // if two stored keys collide under that comparer.
                var deserialized = Serializer.Deserialize<Dictionary<string, Credential>>(DataFilePath);
                return deserialized.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, TrimmedInsensitiveComparer.Instance);
            }
            else
            {
                return new Dictionary<string, Credential>(TrimmedInsensitiveComparer.Instance);
            }
        }
        public static void Save(Dictionary<string, Credential> data)
        {
            if (data.Comparer != TrimmedInsensitiveComparer.Instance) throw new Exception("Dictionary comparer must be trimmed insensitive.");
            Serializer.Serialize(data, DataFilePath);
        }
        public static bool Remove(string name)
        {
            var data = Load();
            // The file is rewritten only when the key was present.
            if (data.Remove(name))
            {
                Save(data);
                return true;
            }
            return false;
        }
    }
}
