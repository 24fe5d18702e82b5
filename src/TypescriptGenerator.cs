using System.Linq;
using CefSharpScraper.Project;
using Utilities;

namespace CefSharpScraper
{
    /// <summary>Writes the TypeScript declarations of a project's globals, for code written outside the program.</summary>
    public static class TypescriptGenerator
    {
        /// <summary>The project resource that names the folder of the TypeScript sources.</summary>
        public const string heliumFolders = "heliumFolders";

        public static string Generate(ScraperProject project, IThreadLogger logger) =>
            string.Join("\n", project.Assignments.Select(global => $"declare const {global.Name}: unknown;")) + "\n";
    }
}
