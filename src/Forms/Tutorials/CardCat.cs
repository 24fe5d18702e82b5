using System;
namespace CefSharpScraper.Forms.Tutorials
{
    /// <summary>
    /// The different types of cards.
    /// </summary>
    public enum CardCat
    {
        /// <summary>
        /// The kinds of tutorial card.
        /// </summary>
        Action = 0,
        Edit = 1,
        Click = 2,
        Warning = 3,
        Error = 4,
        Info = 5
    }
}
