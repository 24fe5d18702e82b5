/*
 * Main window services: progress operations, showing queries and logs, and selecting items.
 */
using CefSharpShared;
namespace CefSharpScraper
{
    public interface IMainForm
    {
        IProgressOperation StartProgressOperation(bool changesPercentage = false, string text = null);
        void ShowQuery(string query);
        void ShowLog(bool scrollToBottom);
        void SelectItem(object dataSource);
    }
}
