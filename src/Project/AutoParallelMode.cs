using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.KindGeneration;
using CefSharpScraper.Library;
using CefSharpScraper.Lambda;
using CefSharpScraper.Utils;
using LambdaGUI.Lambda;
using CefSharpShared.States;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using CefSharpScraper.Data;
namespace CefSharpScraper.Project
{
    /// <summary>
    /// Determines which scripts get automatically run in parallel.
    /// Top level scripts are not run in parallel by default because of the inherent amount of overhead involved in initialization.
    /// </summary>
    public enum AutoParallelMode
    {
        /// <summary>
        /// TopLevel is the zero default, so by default only nested scripts run in parallel.
        /// </summary>
        TopLevel = 0,
        /// <summary>
        /// All also runs top-level scripts in parallel, with their setup overhead.
        /// </summary>
        All = 1
    }
}
