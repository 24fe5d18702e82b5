using System.IO;
using Utilities;

namespace CefSharpScraper
{
    /// <summary>
    /// The user's settings of the program, kept in a file under <see cref="Globals.AppDataDir"/>.
    /// </summary>
    public class UserSettings
    {
        public int BrowserCreationDelay { get; set; }
        public string OverrideChromeVersion { get; set; }
        public bool SplitCache { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
        public int BrowserCount { get; set; } = 4;
        public bool LogLoadStart { get; set; }
        public bool LogLoadEnd { get; set; }
        /// <summary>
        /// Requests that take longer than this many milliseconds are logged.
        /// </summary>
        public int LongRequests { get; set; } = 10000;
        public bool DetectDataType { get; set; } = true;
        public bool AddHeaders { get; set; } = true;
        public bool LogReusedStates { get; set; }
        public WizardGenerationMode WizardGenerationMode { get; set; }

        public static string FilePath => Path.Combine(Globals.AppDataDir, "UserSettings.xml");

        private static UserSettings _Current;

        /// <summary>
        /// Read from the file on first use; a missing file gives the defaults.
        /// </summary>
        public static UserSettings Current => _Current ?? (_Current = File.Exists(FilePath) ? SafeXmlSerializer.Deserialize<UserSettings>(FilePath) : new UserSettings());

        public void Save() => SafeXmlSerializer.Serialize(this, FilePath);
    }
}
