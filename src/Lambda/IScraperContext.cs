/*
 * Contract for a scraping context. It joins console, context, stack-monad and disposal contracts
 * and exposes the project, browser, saved elements, temporary database, found selectors and
 * extension data. Only GeneratorData is settable; WaitForFactory takes a cancellation token and
 * returns a maybe-valued factory.
 */
using System;
using System.Threading;
using CefSharpScraper.Data;
using CefSharpScraper.KindGeneration;
using CefSharpScraper.Project;
using CefSharpShared.States;
using LambdaGUI.Lambda;
using TreeLanguage.Core;
using TreeLanguage.Utils;
using Utilities;
namespace CefSharpScraper.Lambda
{
    public interface IScraperContext : IConsoleContext, IContext, IStackMonadContext, IDisposable
    {
        bool Disposed { get; }
        ScraperProject Project { get; }
        RecordingBrowser Browser { get; }
        SavedState.SavedElements SavedElements { get; }
        GeneratorData GeneratorData { get; set; }
        FullAutoParallelMode AutoParallelMode { get; }
        bool CanCreateSubcontext { get; }
        TemporaryDatabase TemporaryData { get; }
        FoundSelectors FoundSelectors { get; }
        IMaybe<ScraperContext.ContextFactory> WaitForFactory(CancellationToken ct);
        ExtensionData ExtensionData { get; }
    }
}
