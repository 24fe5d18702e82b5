/*
 * Stores objects as DPAPI-protected bytes. Values are serialized with BinaryFormatter, then
 * encrypted with ProtectedData in the current user's scope, with the salt as extra entropy.
 * Reading reverses these steps, so the bytes can be unprotected only under the same Windows user
 * and with the same salt.
 */
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace CefSharpScraper.Utils
{
    public class ProtectedSerializer
    {
        /// <summary>
        /// Passed as entropy to every Protect and Unprotect call; a different salt makes Unprotect
        /// throw CryptographicException.
        /// </summary>
        readonly byte[] Salt;
        public ProtectedSerializer(byte[] salt) { Salt = salt; }

        static byte[] ObjectToByteArray(object obj)
        {
            BinaryFormatter bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                // Throws SerializationException if any object in the graph is not marked
                // serializable.
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public static object ByteArrayToObject(byte[] arrBytes)
        {
            using (var memStream = new MemoryStream())
            {
                var binForm = new BinaryFormatter();
                memStream.Write(arrBytes, 0, arrBytes.Length);
                memStream.Seek(0, SeekOrigin.Begin);
                return binForm.Deserialize(memStream);
            }
        }

        public byte[] Serialize<T>(T value)
        {
            return ProtectedData.Protect(ObjectToByteArray(value), Salt, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the stored object is not a T.
        /// </summary>
        public T Deserialize<T>(byte[] encrypted)
        {
            var bytes = ProtectedData.Unprotect(encrypted, Salt, DataProtectionScope.CurrentUser);
            return (T)ByteArrayToObject(bytes);
        }

        public void Serialize<T>(T value, string path)
        {
            var bytes = Serialize(value);
            File.WriteAllBytes(path, bytes);
        }

        public T Deserialize<T>(string path)
        {
            var encrypted = File.ReadAllBytes(path);
            return Deserialize<T>(encrypted);
        }
    }
}
