/*
 * Per-browser sub-context of a LibraryContext that meets ILibraryContext by borrowing the parent's
 * Locker while keeping its own IsLocked flag.
 */
using CefSharpScraper.Lambda;
using TreeLanguage.Core;

namespace CefSharpScraper.Library
{
    public class LibrarySubContext : ScraperContext.SubContext, ILibraryContext
    {
        /// <summary>
        /// Casts Parent, so a parent that is not a LibraryContext makes this getter throw
        /// InvalidCastException.
        /// </summary>
        public object Locker { get { return ((LibraryContext)Parent).Locker; } }

        /// <summary>
        /// Starts locked, so the first SwitchLocked on a sub-context must unlock it; asking to lock
        /// first throws.
        /// </summary>
        bool _IsLocked = true;
        public bool IsLocked
        {
            get { return _IsLocked; }
            set { SetIsLocked(value); }
        }

        public LibrarySubContext(ScraperContext parent, Utilities.SemaphoreQueueItem<CefSharpShared.States.FullRecordingBrowser> queueItem):base(parent, queueItem)
        {
        }

        void SetIsLocked(bool locked)
        {
            _IsLocked = locked;
        }

        public override string ToString()
        {
            return string.Format("LibrarySubContext: {0}, Browser: {1}", ContextId, Browser.ReadOnlyBrowser.Id);
        }

        public TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILiteralValue<string>> Stringify(TreeLanguage.Core.Runtime.StringifyOptions options)
        {
            return TreeLanguage.Utils.StackMonad.Complete<TreeLanguage.Core.Runtime.ILiteralValue<string>>(TreeLanguage.Core.Runtime.StringValue.Create(this.ToString()));
        }
    }
}
