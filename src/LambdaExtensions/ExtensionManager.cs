using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CefSharpScraper.Project.Serialization;
using HeliumExtensionsCore;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.LambdaExtensions
{
    /// <summary>
    /// Thrown when a project needs extensions that are not installed, or only in older versions.
    /// </summary>
    public class MissingExtensionsException : Exception
    {
        public readonly IReadOnlyList<RequiredExtension> Extensions;

        public MissingExtensionsException(IReadOnlyList<RequiredExtension> extensions)
            : base("Missing extensions: " + string.Join(", ", extensions.Select(e => e.Name + " " + e.Version)))
        {
            Extensions = extensions;
        }
    }

    /// <summary>
    /// The installed extensions: every extension class of the assemblies in the extensions folder,
    /// by its id, with its methods as built-ins of the language.
    /// </summary>
    public static class ExtensionManager
    {
        public static string ExtensionsFolder => Path.Combine(Globals.HeliumFolder, "Extensions");

        private static IReadOnlyDictionary<string, LambdaExtension> _LambdaExtensions;

        public static IReadOnlyDictionary<string, LambdaExtension> LambdaExtensions => _LambdaExtensions ?? (_LambdaExtensions = Load(ExtensionsFolder));

        /// <summary>
        /// Loads the extensions of a folder; calls into one extension are serialised by its own lock.
        /// </summary>
        public static IReadOnlyDictionary<string, LambdaExtension> Load(string folder) =>
            HeliumExtension.LoadFolder(folder).ToDictionary(extension => extension.Context.Manifest.Guid, extension =>
            {
                var locker = new object();
                return new LambdaExtension(extension,
                    extension.GetMethods().Select(m => (IBuiltInElement)new LambdaExtensionMethod(extension.Context.Manifest.Module, m, locker)).ToCountable(),
                    null);
            });
    }
}
