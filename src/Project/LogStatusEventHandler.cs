/*
 * Declares the event handler signature that takes a sender and LogStatusEventArgs.
 */
namespace CefSharpScraper.Project
{
    public delegate void LogStatusEventHandler(object s, LogStatusEventArgs e);
}
