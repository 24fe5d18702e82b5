/*
 * The output is Base64 of salt, IV, cipher text and an HMAC-SHA256 over the first three. Both
 * methods derive the AES key and the MAC key from the password and salt with PBKDF2. Decryption
 * checks the MAC before it decrypts anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CefSharpScraper.Licensing
{
    /// <summary>
    /// AES encryption of strings with a key derived from a password. The output holds the salt, the
    /// IV, the cipher text and a MAC, so a wrong password is detected rather than giving garbage.
    /// </summary>
    static class Crypto
    {
        const int SaltSize = 16;
        const int MacSize = 32;

        static (byte[] key, byte[] macKey) DeriveKeys(string password, byte[] salt)
        {
            // Both keys come from one PBKDF2 stream of 10000 iterations. The first 32 bytes key
            // AES-256 and the next 32 key the HMAC, so a password and salt always give the same
            // pair.
            using (var derive = new Rfc2898DeriveBytes(password, salt, 10000))
                return (derive.GetBytes(32), derive.GetBytes(32));
        }

        public static string EncryptStringAES(string text, string password)
        {
            var salt = new byte[SaltSize];
            // Each call uses a fresh random salt, so encrypting the same text twice gives
            // different output.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            var (key, macKey) = DeriveKeys(password, salt);
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = key;
                output.Write(salt, 0, salt.Length);
                // The IV is the one Aes.Create generated, 16 bytes for AES, which makes the header
                // 32 bytes.
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(cipher, 0, cipher.Length);
                }
                var body = output.ToArray();
                using (var hmac = new HMACSHA256(macKey)) return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        public static string DecryptStringAES(string text, string password)
        {
            var data = Convert.FromBase64String(text);
            // The last 32 bytes are the MAC, and everything before them is what the MAC covers.
            var body = data.Take(data.Length - MacSize).ToArray();
            var salt = body.Take(SaltSize).ToArray();
            var (key, macKey) = DeriveKeys(password, salt);
            using (var hmac = new HMACSHA256(macKey))
                if (!hmac.ComputeHash(body).SequenceEqual(data.Skip(body.Length)))
                    throw new CryptographicException("The text was not encrypted with this password.");
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // The IV length comes from the block size, 128 / 8 = 16 bytes, read right after
                // the salt.
                aes.IV = body.Skip(SaltSize).Take(aes.BlockSize / 8).ToArray();
                var start = SaltSize + aes.IV.Length;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, start, body.Length - start));
            }
        }
    }
}
