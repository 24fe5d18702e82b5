/*
 * Receiver for a file picked from a recently used list.
 */
namespace CefSharpScraper.Forms
{
    public interface IMRUClient
    {
        void OpenMRUFile(string fileName);
    }
}
