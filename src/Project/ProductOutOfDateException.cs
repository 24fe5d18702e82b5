using System;

namespace CefSharpScraper.Project
{
    /// <summary>
    /// Thrown when a project was made by a newer version of the program than this one.
    /// </summary>
    public class ProductOutOfDateException : Exception
    {
        public ProductOutOfDateException(string message) : base(message) { }
    }
}
