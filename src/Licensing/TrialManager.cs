/*
 * Tracks a time-limited trial through PersistentData by storing encrypted installation and
 * last-used timestamps plus a trial-length marker. GetTrialInfo reads them back and classifies the
 * trial as inactive, active with time left, or expired. StartTrial writes fresh values and
 * recomputes the result. The encryption password depends on Authenticator.SystemID, so it changes
 * whenever that id changes.
 */
using System;

namespace CefSharpScraper.Licensing
{
    class TrialManager
    {    
        static string InstallationDateKey = "idk";
        static string LastUsedDateKey = "ludk";
        static string TrialDaysKey = "tdk";

        static string AppPassword = "APP_PASSWORD_PLACEHOLDER";

        internal static TrialInfo TrialInfo { get; private set; }

        /// <summary>
        /// Trial state is computed on first use of the class, and again when the trial starts.
        /// SaveLastUsed does not refresh TrialInfo.
        /// </summary>
        static TrialManager()
        {
            TrialInfo = GetTrialInfo();
        }

        /// <summary>
        /// Only whether the stored text is blank matters: missing or blank gives 30 days and
        /// anything else gives 10; the text is neither decrypted nor parsed.
        /// </summary>
        static TimeSpan ReadCodedTrialDays(string codedTrialDays)
        {
            /* Free trial */
            if (String.IsNullOrWhiteSpace(codedTrialDays)) return TimeSpan.FromDays(30);

            /* Pro trial */
            return TimeSpan.FromDays(10);
        }

        static TrialInfo GetTrialInfo()
        {
            try
            {
                // StartTrial stores a non-blank marker here, so a started trial reads back as 10
                // days.
                TimeSpan trialDays = ReadCodedTrialDays(PersistentData.Load(TrialDaysKey));
                
                string lastUsed = PersistentData.Load(LastUsedDateKey);
                string installation = PersistentData.Load(InstallationDateKey);

                /* Trial is inactive */
                if (installation == null && lastUsed == null) return new TrialInfo(false);

                /* Trial has expired or data is corrupt */
                if (installation == null || lastUsed == null) return new TrialInfo(true);

                /* Trial is active or corrupted license */
                DateTime installationDate = Convert.ToDateTime(Decrypt(installation));
                // Dates round-trip through DateTime.ToString and Convert.ToDateTime in the current
                // culture, and a decrypt or parse failure falls into the catch below as expired.
                DateTime lastUsedDate = Convert.ToDateTime(Decrypt(lastUsed));
                
                /* Warning about rolling clocks back */
                if (lastUsedDate < installationDate || DateTime.Now < lastUsedDate || installationDate + trialDays < DateTime.Now)
                {
                    // Expired if last use precedes installation, the clock is behind the last use,
                    // or the window has passed. For example, installed on day 0 with 10 days and
                    // now on day 12 is expired; on day 3, about 7 days remain.
                    return new TrialInfo(true);
                }

                /* Trial is active */
                return new TrialInfo(installationDate + trialDays - DateTime.Now);
            }
            catch(Exception)
            {
                /* Trial has expired or data is corrupt */
                return new TrialInfo(true);
            }
        }

        internal static void StartTrial()
        {
            try
            {
                PersistentData.Save(InstallationDateKey, Encrypt(DateTime.Now.ToString()));
                PersistentData.Save(LastUsedDateKey, Encrypt(DateTime.Now.ToString()));
                PersistentData.Save(TrialDaysKey, Encrypt("10"));
                // Copies the fresh result to Authenticator.TrialInfo as well, so both see the
                // started trial.
                TrialInfo = Authenticator.TrialInfo = GetTrialInfo();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Unknown error. Could not start trial.");
            }
        }
        
        internal static void SaveLastUsed()
        {
            try
            {
                string lastUsedDate = Encrypt(DateTime.Now.ToString());
                // Moving last-used forward lets GetTrialInfo notice a clock later set back before
                // this moment.
                PersistentData.Save(LastUsedDateKey, lastUsedDate);
            }
            catch(Exception)
            {
                /* Could not save value */
            }
        }

        static string Encrypt(string value)
        {
            return Crypto.EncryptStringAES(value, GetPassword());
        }
        
        static string Decrypt(string value)
        {
            return Crypto.DecryptStringAES(value, GetPassword());
        }

        static string GetPassword()
        {
            return Authenticator.CalculateMD5Hash(Authenticator.SystemID + AppPassword);
        }
    }

    /// <summary>
    /// Result of GetTrialInfo; TimeLeft is set only for Active and stays zero otherwise.
    /// </summary>
    class TrialInfo
    {
        internal enum TrialStatus { Inactive, Active, Expired }
        
        internal readonly TrialStatus Status;
        internal readonly TimeSpan TimeLeft;

        internal TrialInfo(TimeSpan timeLeft)
        {
            Status = TrialStatus.Active;
            TimeLeft = timeLeft;
        }

        internal TrialInfo(bool hasExpired)
        {
            // False means no trial data was found; true covers both an expired trial and
            // unreadable data.
            Status = hasExpired ? TrialStatus.Expired : TrialStatus.Inactive;
        }
    }
}
