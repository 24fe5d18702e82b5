namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
    }
}
