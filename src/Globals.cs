using System;
using System.IO;

namespace CefSharpScraper
{
    /// <summary>
    /// The program's per-user folders and installation-wide values.
    /// </summary>
    public static class Globals
    {
        private const string FolderName = "CefSharpScraper";

        /// <summary>
        /// Program data of the current user (license, trial, credentials, settings).
        /// </summary>
        public static string AppDataDir => CreateFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName));

        /// <summary>
        /// The user's visible folder of the program, holding its logs and projects.
        /// </summary>
        public static string HeliumFolder => CreateFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), FolderName));

        public static string ProjectsFolder => CreateFolder(Path.Combine(HeliumFolder, "Projects"));

        /// <summary>
        /// One id per installation, made on first use and kept in <see cref="AppDataDir"/>.
        /// </summary>
        public static string InstallationID
        {
            get
            {
                var path = Path.Combine(AppDataDir, "InstallationID");
                if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
                return File.ReadAllText(path).Trim();
            }
        }

        public static string ActivatorURL => Properties.Settings.Default.ActivatorURL;

        private static string CreateFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
