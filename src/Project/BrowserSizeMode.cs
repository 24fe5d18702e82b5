namespace CefSharpScraper.Project
{
    /// <summary>
    /// If default mode is on. Then CustomWidth is unused.
    /// Otherwise it is used.
    /// </summary>
    public enum BrowserSizeMode
    {
        /// <summary>
        /// Default is the zero value.
        /// </summary>
        Default = 0,
        Synchronize = 1,
        Custom = 2
    }
}
