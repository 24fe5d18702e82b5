/*
 * Checks the trial, activation and license-file rules and the AES helper. Most bodies run under
 * Isolated.Run, which gives new user folders and static state. When one home is passed to several
 * runs, what a run stores carries into the next. The registry is cleared only when no home is
 * given, so stored values survive as well.
 */
using System;
using System.IO;
using System.Reflection;
using CefSharpScraper.Licensing;
using Activator = CefSharpScraper.Licensing.Activator;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class LicensingTests
    {
        [Fact]
        public void FreshInstallationHasNoTrialUntilItIsStarted()
        {
            var home = Isolated.NewHome();
            Isolated.Run(() =>
            {
                Assert.Equal(TrialInfo.TrialStatus.Inactive, Authenticator.TrialInfo.Status);
                Assert.False(Authenticator.CanContinue());
                TrialManager.StartTrial();
            }, home);
            // Same home, so the trial started above is read back in a new domain.
            Isolated.Run(() =>
            {
                Assert.Equal(TrialInfo.TrialStatus.Active, Authenticator.TrialInfo.Status);
                Assert.True(Authenticator.TrialInfo.TimeLeft > TimeSpan.FromDays(9));
                Assert.True(Authenticator.CanContinue());
            }, home);
        }

        static void SetStoredDate(string key, DateTime date)
        {
            // Reflection reaches the private Encrypt so the date is stored under the key in the
            // same form the trial code writes.
            var encrypt = typeof(TrialManager).GetMethod("Encrypt", BindingFlags.NonPublic | BindingFlags.Static);
            PersistentData.Save(key, (string)encrypt.Invoke(null, new object[] { date.ToString() }));
        }

        /// <summary>
        /// Start, change and check each run in their own domain over one home, so state is reloaded
        /// between them.
        /// </summary>
        static void StartThenCheck(Action change, Action check)
        {
            var home = Isolated.NewHome();
            Isolated.Run(() => TrialManager.StartTrial(), home);
            Isolated.Run(change, home);
            Isolated.Run(check, home);
        }

        [Fact]
        public void RolledBackClockOrMissingDateExpiresTheTrial()
        {
            // A stored date two days ahead of the clock makes the clock look rolled back, which
            // expires the trial.
            StartThenCheck(() => SetStoredDate("ludk", DateTime.Now.AddDays(2)),
                () => Assert.Equal(TrialInfo.TrialStatus.Expired, Authenticator.TrialInfo.Status));
            // Eleven days back is more than the trial had left when it started.
            StartThenCheck(() => SetStoredDate("idk", DateTime.Now.AddDays(-11)),
                () => Assert.False(Authenticator.CanContinue()));
            // Removing the value from both the registry and the file expires the trial rather than
            // starting a new one.
            StartThenCheck(() =>
            {
                System.Windows.Forms.Application.UserAppDataRegistry.DeleteValue("idk");
                File.Delete(Path.Combine(Globals.AppDataDir, "idk"));
            }, () => Assert.Equal(TrialInfo.TrialStatus.Expired, Authenticator.TrialInfo.Status));
        }

        [Fact]
        public void ActivationIsRefusedByTheServer()
        {
            Isolated.Run(() =>
            {
                // The license server runs inside the isolated domain at the activator's URL and
                // answers one request.
                var server = LicenseServer.Program.Start(Globals.ActivatorURL);
                server.BeginGetContext(r => LicenseServer.Program.Answer(server.EndGetContext(r)), null);
                try
                {
                    // A refused code gives null, an error holding both the general text and the
                    // server's text, and no license file.
                    Assert.Null(Activator.TryToActivate("ABC-123"));
                    Assert.Contains("Failed to authenticate.", Activator.ErrorMsg);
                    Assert.Contains("'ABC-123' is not valid", Activator.ErrorMsg);
                    Assert.False(File.Exists(Authenticator.LicenseFileName));
                    Assert.False(Authenticator.CanContinue());
                }
                finally { server.Close(); }
            });
        }

        [Fact]
        public void ActivationFailsWithoutTheServer()
        {
            Isolated.Run(() =>
            {
                // With nothing listening at the URL, the error is a connection failure.
                Assert.Null(Activator.TryToActivate("ABC-123"));
                Assert.StartsWith("Failed to connect to the server.", Activator.ErrorMsg);
            });
        }

        [Fact]
        public void LicenseFileThatDoesNotMatchThisSystemIsNotALicense()
        {
            Isolated.Run(() =>
            {
                // A license file whose product id does not match this system leaves the program on
                // trial and unable to continue.
                File.WriteAllText(Globals.AppDataDir + @"\License.xml",
                    "<License><ActivationCode>ABC-123</ActivationCode><ProductId>0123456789abcdef</ProductId></License>");
                Assert.False(Authenticator.CanContinue());
                Assert.Equal(LicenseStatus.OnTrial, Authenticator.Status);
                Assert.False(Authenticator.TryGetProductId(out _));
            });
        }

        [Fact]
        public void DecryptingNeedsTheSamePassword()
        {
            var secret = Crypto.EncryptStringAES("2026-12-13", "one");
            Assert.NotEqual("2026-12-13", secret);
            Assert.Equal("2026-12-13", Crypto.DecryptStringAES(secret, "one"));
            // A wrong password fails with a CryptographicException or a subtype of it, which
            // ThrowsAny allows.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Crypto.DecryptStringAES(secret, "two"));
        }
    }
}
