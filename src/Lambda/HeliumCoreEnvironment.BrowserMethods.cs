/*
 * Supplies the scripting language's browser and project functions. Most of them are built through
 * BrowserMethod. That helper casts the context to IScraperContext and refuses writing operations
 * on a read-only project. It then defers the work until a cancellation token is available, casts
 * the first argument to a RecordedElement, and passes the rest of the arguments on. Each function
 * reads its literal arguments one after another through nested continuations, so an argument is
 * evaluated only after the one before it. The final action runs on the element with the shared
 * Browser and the scraper context.
 */
using CefSharpScraper.KindGeneration;
using CefSharpShared;
using System;
using System.Linq;
using System.Threading;
using TreeLanguage.Core;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using static TreeLanguage.Utils.StackMonad;
using static TreeLanguage.Core.LambdaStackMonad;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// Produces a list of strings, one per global in the type environment, shaped as the
        /// global's name, a colon and its type after Independize.
        /// </summary>
        private static IStackAction<ILambdaValue> All(IContext context)
        {
            // Sorting by name gives a repeatable order no matter how Globals stores its entries.
            return Replace(Complete(ListValue.ToLambda(TypeEnvironment.GetTypes(Instance).Globals.OrderBy(g => g.Name).Select(g => StringValue.Create(g.Name + " : " + GlobalType.Independize(g.Value))))));
        }

        /// <summary>
        /// Returns the code text of the project assignment whose name equals the first argument.
        /// </summary>
        private static IStackAction<ILambdaValue> Code(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var scraper = (IScraperContext)context;
            return SelectAsLiteral(args[0], (string name) =>
            {
                // FirstOrDefault means that when names repeat, the first match in
                // AssignmentElements wins.
                var found = scraper.Project.AssignmentElements.FirstOrDefault(a => a.Name == name);
                if (found != null)
                    return StringValue.Create(found.Code);
                // A missing name yields the text "Not found." as an ordinary string result instead
                // of a failure, so callers cannot tell it apart from code with that exact text.
                return StringValue.Create("Not found.");
            });
        }

        /// <summary>
        /// Passing true marks this as a writing operation, so a read-only project fails before the
        /// browser is touched or the name argument is evaluated.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> Screenshot()
        {
            return BrowserMethod(true, (scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string name) =>
                {
                    return elem.NowTakeScreenshot(scraper.Browser, ct, scraper.SavedElements, name);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> GetCookie()
        {
            return BrowserMethod(false, (scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string name) =>
                {
                    return elem.NowGetCookie(scraper.Browser, ct, name);
                });
            });
        }

        /// <summary>
        /// The four string arguments after the element are read in the order address, port, user,
        /// pass; the port stays a string until ProxyInfo.Parse handles it.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> SetProxy()
        {
            return BrowserMethod(true, (scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string address) =>
                {
                    return ContinueAsLiteral(args[1], (string port) =>
                    {
                        return ContinueAsLiteral(args[2], (string user) =>
                        {
                            return ContinueAsLiteral(args[3], (string pass) =>
                            {
                                return elem.ThenSetProxy(scraper.Browser, ct, ProxyInfo.Parse(address, port, user, pass));
                            });
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Pulls generator data out of the page for the element and appends it to the scraper's
        /// GeneratorData collection.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> SaveGeneratorData()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                var genData = scraper.GeneratorData;
                // Without an active collection the call fails at once, before any browser work.
                if (genData == null)
                    return Fail<RecordedElement>(new Exception("No generation data is being populated."));
                return Continue(elem.NowExtractGeneratorData(scraper.Browser, scraper, ct), (string json) =>
                {
                    // Add returning false is treated as the collection being full and reported
                    // with the shared GeneratorDataFullException instance.
                    if (!genData.Add(json))
                        return Fail<RecordedElement>(GeneratorDataFullException.Instance);
                    // Completing with the element lets scripts chain further calls on it.
                    return Complete(elem);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserWaitForBrowser()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return CastContinue(args[0], (ILiteralValue<double> value) =>
                {
                    // The numeric argument is cast to int, which truncates toward zero, so 2.9
                    // becomes 2.
                    return elem.ThenWaitForBrowser(scraper.Browser, ct, (int)value.Value);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserNameState()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string name) =>
                {
                    return elem.ThenNameState(scraper.Browser, ct, name);
                });
            });
        }

        /// <summary>
        /// Wait blocks the calling thread until every blank-out finishes; a failure in the task
        /// surfaces as an AggregateException from Wait.
        /// </summary>
        private static IStackAction<ILambdaValue> MakeAllBlank(ScraperContext context)
        {
            return LambdaAction.Complete(() =>
            {
                context.MakeAllBlank().Wait();
                return LambdaStackMonad.Void;
            });
        }

        /// <summary>
        /// Turns a deferred list value into a deferred linked list of per-element thunks by
        /// continuing with LambdaStackMonad.ToThunks.
        /// </summary>
        private static IStackAction<ILinkedList<IStackAction<T>>> ToThunks<T>(IStackAction<IListValue<T>> listThunk) where T : ILambdaValue
        {
            return Continue(listThunk, LambdaStackMonad.ToThunks);
        }

        /// <summary>
        /// Wraps an element operation as a callable function; writes decides whether a read-only
        /// project rejects the call.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserMethod(bool writes, Func<IScraperContext, CancellationToken, RecordedElement, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> run)
        {
            return (context, args) =>
            {
                var scraper = (IScraperContext)context;
                // This check runs when the function is called, before the element or any other
                // argument is evaluated.
                if (writes && scraper.Project.ReadOnly)
                    return ReadonlyFail();
                // Replace hands the work a cancellation token, which then reaches run and every
                // browser call it makes.
                return Replace(ct =>
                {
                    return CastContinue(args[0], (RecordedElement elem) =>
                    {
                        // Segment(1) drops the element argument, so inside run args[0] is the
                        // first argument after the element.
                        return run(scraper, ct, elem, args.Segment(1));
                    });
                });
            };
        }

        /// <summary>
        /// The overload without a flag treats the operation as not writing, so it still runs on
        /// read-only projects.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserMethod(Func<IScraperContext, CancellationToken, RecordedElement, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> run)
        {
            return BrowserMethod(false, run);
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserLog()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string msg) =>
                {
                    // ThenDoQuietly runs the callback within the element's browser sequence, so
                    // the message is logged at that point in the chain.
                    return elem.ThenDoQuietly(scraper.Browser, ct, (_ct) =>
                    {
                        scraper.Logger.Log(LogType.Default, null, msg);
                    });
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectPath()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string path) =>
                {
                    // NowSelectPath may match several elements; only the first is returned.
                    return Continue(elem.NowSelectPath(scraper.Browser, scraper, ct, path), (IListValue<RecordedElement> results) =>
                    {
                        // IsNil is itself a deferred value, so it has to be continued before it
                        // can be tested.
                        return Continue(results.IsNil, (ILiteralValue<bool> isNil) =>
                        {
                            // An empty selection is a failure rather than a nil result. For
                            // example, a path that matches nothing stops the script with an
                            // IndexOutOfRangeException.
                            if (isNil.Value)
                                return Fail<ILambdaValue>(new IndexOutOfRangeException("Select path did not select any element."));
                            return results.First;
                        });
                    });
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectDocument()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                // Takes no arguments beyond the element and selects its document.
                return elem.NowSelectDocument(scraper.Browser, scraper, ct);
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectKind()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string kindCode) =>
                {
                    // The kind code string is passed to NowSelectKind unchanged.
                    return elem.NowSelectKind(scraper.Browser, scraper, ct, kindCode);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectNamed()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string name) =>
                {
                    // Selects by a name given as a string, through NowSelectNamed.
                    return elem.NowSelectNamed(scraper.Browser, scraper, ct, name);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectXPath()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string xPath) =>
                {
                    // The XPath expression is passed to NowSelectXPath as given.
                    return elem.NowSelectXPath(scraper.Browser, scraper, ct, xPath);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectScript()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string script) =>
                {
                    // The script text is passed to NowSelectScript as given.
                    return elem.NowSelectScript(scraper.Browser, scraper, ct, script);
                });
            });
        }

        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSelectCss()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string cssSelector) =>
                {
                    // The CSS selector string is passed to NowSelectCss unchanged.
                    return elem.NowSelectCss(scraper.Browser, scraper, ct, cssSelector);
                });
            });
        }

        /// <summary>
        /// The first argument is the JavaScript code and the second the argument text handed to it;
        /// both are read as strings and go to NowRunJavaScript.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> RunScript()
        {
            return BrowserMethod((scraper, ct, elem, args) =>
            {
                return ContinueAsLiteral(args[0], (string script) =>
                {
                    // Leave takes a success and a failure branch. On success the result is a pair
                    // of the element reported by the run and the script's result as a string, and
                    // a failure becomes a Fail action.
                    return ContinueAsLiteral(args[1], (string argument) => Continue(elem.NowRunJavaScript(scraper.Browser, scraper, ct, script, argument),
                        run => run.result.Leave(result => Complete<ILambdaValue>(LambdaPair.Create(run.element, StringValue.Create(result))), Fail<ILambdaValue>)));
                });
            });
        }
    }
}
