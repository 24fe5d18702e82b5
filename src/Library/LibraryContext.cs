/*
 * Scraper context for library code that adds the lock state ILibraryContext needs. Locker and
 * IsLocked are read and flipped by SwitchLocked. Sub-contexts created here reuse this Locker, so a
 * context and all its sub-contexts lock on one object.
 */
using CefSharpScraper.Data;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using LambdaGUI.Forms;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Library
{
    public class LibraryContext : ScraperContext, ILibraryContext
    {
        public object Locker { get; } = new object();

        /// <summary>
        /// Starts false, unlike LibrarySubContext, which starts locked.
        /// </summary>
        public bool IsLocked { get; set; }

        public LibraryContext(IConverter converter, ScraperProject project, ITopElementEditor editor, ICountable<CefSharpShared.States.FullRecordingBrowser> browsers, int maxBrowsers, SavedState.SavedElements savedElements, TemporaryDatabase temporaryData, bool readOnly = false)
            : base(converter, project, editor, browsers, maxBrowsers, savedElements, temporaryData, readOnly)
        {
        }

        public override SubContext CreateSubContext(SemaphoreQueueItem<CefSharpShared.States.FullRecordingBrowser> queueItem)
        {
            // Each queued browser gets a LibrarySubContext that points back here for its Locker.
            return new LibrarySubContext(this, queueItem);
        }

        public override string ToString()
        {
            return string.Format("LibraryContext: {0}, Browser: {1}", ContextId, Browser.ReadOnlyBrowser.Id);
        }

        public TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILiteralValue<string>> Stringify(TreeLanguage.Core.Runtime.StringifyOptions options)
        {
            return TreeLanguage.Utils.StackMonad.Complete<TreeLanguage.Core.Runtime.ILiteralValue<string>>(TreeLanguage.Core.Runtime.StringValue.Create(this.ToString()));
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the base class's Disposed flag.
        /// </summary>
        bool IScraperContext.Disposed { get { return base.Disposed; } }
    }
}
