/*
 * Implements ITopElementEditor with no synchronization context and an Edit that ignores the
 * element it is given.
 */
using LambdaGUI.Forms;
using LambdaGUI.Utils;
using TreeLanguage.Core;

namespace CefSharpScraper.Server
{
    public class DummyTopElementEditor : ITopElementEditor
    {
        public ISyncContext SyncContext { get { return NoSyncContext.Instance; } }

        public void Edit(ITopElement element)
        {

        }
    }
}
