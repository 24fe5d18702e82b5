/*
 * Registers each NamedKind as a KindElement in an element database, so every kind becomes a
 * Select.<name> entry.
 */
using System.Collections.Generic;
using TreeLanguage.Core;

namespace CefSharpScraper.Project
{
    public class KindDatabase : ElementDatabase<KindElement, NamedKind>
    {
        public const string MODULE_NAME = "Select";

        public KindDatabase(
            EnvironmentManager envManager,
            IEnumerable<NamedKind> kinds) : base(
            InternalTermSource.Instance,
            envManager,
            nk => new KindElement(nk),
            kinds)
        {
            
        }
    }
}
