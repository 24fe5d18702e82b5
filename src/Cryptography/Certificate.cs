/*
 * Picks, loads and uses X.509 certificates for RSA signing. A certificate comes from an
 * interactive store picker or from a password-protected file. Text is trimmed, UTF-8 encoded,
 * hashed with SHA-512 and signed with PKCS#1 v1.5 padding. Verification repeats the same trimming
 * and hashing and tries each given public key in XML form, so a signature made by Sign(string)
 * checks only through Verify(string). ExportPublicKey produces the XML form that Verify expects.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace CefSharpScraper.Cryptography
{
    public static class Certificate
    {
        /// <summary>
        /// Opens the store read-only and shows a single-selection dialog; returns null when the
        /// user picks nothing.
        /// </summary>
        public static X509Certificate2 SelectFromStore(StoreName store = StoreName.My, StoreLocation location = StoreLocation.CurrentUser)
        {
            X509Certificate2 certificate = null;
            var x509Store = new X509Store(store, location);
            x509Store.Open(OpenFlags.ReadOnly);
            var selected = X509Certificate2UI.SelectFromCollection(x509Store.Certificates, "Select Certificate", "", X509SelectionFlag.SingleSelection);
            if (selected.Count > 0)
            {
                // SelectFromCollection returns a collection, so the chosen certificate is read as
                // the first item of its enumerator.
                var enumerator = selected.GetEnumerator();
                enumerator.MoveNext();
                certificate = enumerator.Current;
            }
            x509Store.Close();
            return certificate;
        }
        public static X509Certificate2 LoadFromFile(string path, string password) => new X509Certificate2(path, password);
        /// <summary>
        /// ToXmlString(false) writes only the public parameters, which is the form the Verify
        /// overloads parse.
        /// </summary>
        public static string ExportPublicKey(this X509Certificate2 cert) => cert.PublicKey.Key.ToXmlString(false);
        /// <summary>
        /// Signs a SHA-512 hash with PKCS#1 v1.5 padding, with the certificate's RSA private key,
        /// which need not be exportable.
        /// </summary>
        public static byte[] Sign(byte[] data, X509Certificate2 cert)
        {
            // GetRSAPrivateKey gives a key object of the caller's own, so disposing it leaves the
            // certificate able to sign again.
            using var privKey = cert.GetRSAPrivateKey();
            if (privKey == null) throw new Exception("No valid cert was found");
            using var sha512 = SHA512.Create();
            var hash = sha512.ComputeHash(data);
            return privKey.SignHash(hash, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }
        public static byte[] Sign(string text, X509Certificate2 cert)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Cannot sign blank text.");
            // Because of the trim, " abc " and "abc" give the same signature; Verify(string) trims
            // the same way, so both sides hash the same bytes.
            return Sign(new UTF8Encoding().GetBytes(text.Trim()), cert);
        }
        private static bool Verify(byte[] data, byte[] signature, params string[] publicKeysXML)
        {

            // One provider is reused for every key: each FromXmlString call replaces the key
            // before the next check.
            using var csp = new RSACryptoServiceProvider();
            using var sha512 = SHA512.Create();
            var hash = sha512.ComputeHash(data);
            // Returns true at the first key that verifies; an empty key list returns false.
            foreach (var publicKeyXML in publicKeysXML)
            {
                csp.FromXmlString(publicKeyXML);
                if (csp.VerifyHash(hash, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1)) return true;
            }
            return false;
        }
        public static bool Verify(string text, byte[] signature, params string[] publicKeysXML)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Cannot verify blank text.");
            return Verify(new UTF8Encoding().GetBytes(text.Trim()), signature, publicKeysXML);
        }
    }
}
