/*
 * Empty class whose instances serve only as Monitor lock targets.
 */
namespace CefSharpScraper.Data
{
    public class TransactionLock { }
}
