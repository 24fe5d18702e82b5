/*
 * Holds an extension's guid, name, updates, module and version as settable strings, either copied
 * from a manifest or, through the empty constructor, left for the property setters to fill.
 */
using HeliumExtensionsCore;

namespace CefSharpScraper.Project.Serialization
{
    public class RequiredExtension
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Updates { get; set; }
        public string Module { get; set; }
        public string Version { get; set; }

        public RequiredExtension()
        { }

        public RequiredExtension(IExtensionManifest manifest)
        {
            this.Guid = manifest.Guid;
            this.Name = manifest.Name;
            this.Updates = manifest.Updates;
            this.Module = manifest.Module;
            this.Version = manifest.Version;
        }
    }
}
