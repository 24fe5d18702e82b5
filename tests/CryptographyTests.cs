/*
 * Checks the credential store and text signing: credentials saved to Credentials.bin load back
 * without the password showing in the file's text, and their names match ignoring case and outer
 * spaces. A signature verifies only for the same text after trimming, and signing the same text
 * again gives the same signature.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CefSharpScraper.Cryptography;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class CryptographyTests
    {
        [Fact]
        public void CredentialsAreStoredFoundAndReloaded()
        {
            Isolated.Run(() =>
            {
                var data = Credentials.Load();
                data["Shop"] = new Credential("me", "secret");
                Credentials.Save(data);

                var loaded = Credentials.Load();
                // "  shop " finds the entry saved as "Shop".
                Assert.Equal("secret", loaded["  shop "].Password);
                Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(Globals.AppDataDir, "Credentials.bin")));
                Assert.True(Credentials.Remove("SHOP"));
                // The first removal succeeded, so a second finds nothing and returns false.
                Assert.False(Credentials.Remove("shop"));
                Assert.Empty(Credentials.Load());
            });
        }

        [Fact]
        public void CredentialsNeedTheTrimmedInsensitiveComparer()
        {
            // A dictionary with the default comparer is refused when saved.
            Isolated.Run(() => Assert.Throws<Exception>(() => Credentials.Save(new System.Collections.Generic.Dictionary<string, Credential>())));
        }

        [Fact]
        public void SignedTextVerifiesAndChangedTextDoesNot()
        {
            var cert = Certificate.LoadFromFile(Path.Combine("Data", "signing.pfx"), "test");
            var signature = Certificate.Sign("  the project \n", cert);
            var key = cert.ExportPublicKey();
            // Signing trimmed the leading spaces and trailing newline, so the bare text verifies.
            Assert.True(Certificate.Verify("the project", signature, key));
            Assert.False(Certificate.Verify("the projects", signature, key));
            Assert.Throws<ArgumentException>(() => Certificate.Sign(" ", cert));
            // The certificate signs again.
            Assert.Equal(signature, Certificate.Sign("the project", cert));
        }
    }
}
