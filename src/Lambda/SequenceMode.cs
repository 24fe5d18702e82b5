using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
namespace CefSharpScraper.Lambda
{
    /// <summary>
    /// A mode of execution for a ExecutionUnit.
    /// </summary>
    public enum SequenceMode
    {
        /// <summary>
        /// Means that the execution unit is continued in the same browser context.
        /// </summary>
        Sync = 0,
        /// <summary>
        /// Means that the execution unit is continued in the same browser with it's own private context.
        /// </summary>
        Async = 1,
        /// <summary>
        /// Means that the execution unit is continued in the same first available context.
        /// </summary>
        First = 2,
        /// <summary>
        /// Means that the execution unit is continued in the same parent context.
        /// </summary>
        Auto = 3
    }
}
