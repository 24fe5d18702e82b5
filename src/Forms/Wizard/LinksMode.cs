/*
 * Internal modes for how links are handled, numbered from zero.
 */
using System;
namespace CefSharpScraper.Forms.Wizard
{
    internal enum LinksMode
    {
        Single = 0,
        ManyLinks = 1,
        Many = 2
    }
}
