/*
 * Builds native functions for a script environment: mouse actions on a recording browser, project
 * saving, downloads, credentials, Common Crawl lookups, frame and state handling, and
 * parallel-mode queries. Each function takes an evaluation context and a countable list of
 * deferred argument actions, and returns a stack action that evaluates the arguments in order and
 * chains the work after them. Functions tied to the browser are wrapped by BrowserMethod, whose
 * lambdas receive the context, a cancellation token and a RecordedElement. Several functions cast
 * the plain context to IScraperContext, so they work only when called with a scraper context.
 */
using CefSharp;
using CefSharpScraper.Cryptography;
using CefSharpScraper.Project;
using CefSharpShared.Crawling.CommonCrawl;
using CefSharpShared.States;
using System;
using System.Linq;
using System.Threading;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Parsing;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {

        /// <summary>
        /// Evaluates the first two arguments as numbers x and y, then lets getFun choose the
        /// operation for the current element and runs it. The coordinates go through
        /// Convert.ToInt32, which rounds to the nearest even integer (2.5 gives 2, 3.5 gives 4) and
        /// throws OverflowException for values outside the int range.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> MouseAt(Func<RecordedElement, Func<RecordingBrowser, IContext, CancellationToken, int, int, IStackAction<RecordedElement>>> getFun)
        {
            return BrowserMethod((context, ct, elem, args) => args[0].ContinueAsLiteral<double>(x => args[1].ContinueAsLiteral<double>(y =>
                            getFun.Invoke(elem).Invoke(context.Browser, context, ct, Convert.ToInt32(x), Convert.ToInt32(y)))));

        }
        /// <summary>
        /// Same as MouseAt, except that the mouse button is fixed when the function is built rather
        /// than read from the script.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> MouseButtonAt(MouseButtonType mouseButton, Func<RecordedElement, Func<RecordingBrowser, IContext, CancellationToken, int, int, MouseButtonType, IStackAction<RecordedElement>>> getFun)
        {
            return BrowserMethod((context, ct, elem, args) => args[0].ContinueAsLiteral<double>(x => args[1].ContinueAsLiteral<double>(y =>
                            getFun.Invoke(elem).Invoke(context.Browser, context, ct, Convert.ToInt32(x), Convert.ToInt32(y), mouseButton))));

        }
        /// <summary>
        /// Reads the button as the first argument, then x and y. The button is truncated by the
        /// (int) cast before the enum conversion, so 1.9 becomes 1, and an integer with no matching
        /// MouseButtonType member is passed on unchanged.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> ChooseMouseButtonAt(Func<RecordedElement, Func<RecordingBrowser, IContext, CancellationToken, int, int, MouseButtonType, IStackAction<RecordedElement>>> getFun)
        {
            return BrowserMethod((context, ct, elem, args) =>
                        args[0].ContinueAsLiteral<double>(button =>
                            args[1].ContinueAsLiteral<double>(x =>
                                args[2].ContinueAsLiteral<double>(y =>
                                     getFun.Invoke(elem).Invoke(context.Browser, context, ct, Convert.ToInt32(x), Convert.ToInt32(y), (MouseButtonType)(int)button)))));

        }

        /// <summary>
        /// The cast runs as soon as the function is called, so a context that is not a scraper
        /// context throws before any action is built. The save itself sits inside the nested
        /// lambdas and yields LambdaVoid once it completes.
        /// </summary>
        private static IStackAction<ILambdaValue> SaveProject(IContext arg)
        {
            var context = (IScraperContext)arg;
            return StackMonad.Complete(new SimpleAction(() =>
            {
                return StackMonad.CompleteOrFail(() =>
                {
                    context.Project.Save(null);
                    return LambdaVoid.Value;
                });
            }));
        }

        /// <summary>
        /// Reads the script and then the file name. In each resulting pair the first item is passed
        /// through and the second is wrapped as a string value.
        /// </summary>
        private static IStackAction<ILambdaValue> HandleDownload(IScraperContext context, CancellationToken ct, RecordedElement elem, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].ContinueAsLiteral<string>(script => args[1].ContinueAsLiteral<string>(fileName =>
                        elem.ThenHandleDownload(context.Browser, context, ct, script, fileName)
                            .Select(pair => LambdaPair.Create(pair.Item1, StringValue.Create(pair.Item2)))));
        }
        /// <summary>
        /// Produces a failed action carrying a LambdaEvaluationException. The generic form serves
        /// typed results, and the overload below fixes the type to ILambdaValue.
        /// </summary>
        public static IStackAction<T> ReadonlyFail<T>()
        {
            return new LambdaEvaluationException("Write operations are not supported.").Fail<T>();
        }
        public static IStackAction<ILambdaValue> ReadonlyFail()
        {
            return ReadonlyFail<ILambdaValue>();
        }
        /// <summary>
        /// The credential store is loaded on every call, before the name argument is evaluated. An
        /// unknown name fails with an exception that quotes the name, and a found credential is
        /// wrapped together with its name as its label.
        /// </summary>
        private static IStackAction<ILambdaValue> LoadCredential(ICountable<IStackAction<ILambdaValue>> args)
        {
            var creds = Credentials.Load();
            return args[0].ContinueAsLiteral<string>(name =>
            {
                if (!creds.TryGetValue(name, out var cred))
                    return new LambdaEvaluationException("Coulud not find credential '" + name + "'.")
                        .Fail<InternalValue<Credential>>();

                return StackMonad.Complete(new InternalValue<Credential>(cred, name));
            });
        }
        /// <summary>
        /// Evaluates the user and then the password. The result is labelled "Explicit Credentials"
        /// instead of a stored name, so it cannot be told apart from other explicit credentials by
        /// its label.
        /// </summary>
        private static IStackAction<ILambdaValue> ExplicitCredential(ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].ContinueAsLiteral<string>(user => args[1].SelectAsLiteral<string>(pass =>
            {
                return new InternalValue<Credential>(new Credential(user, pass), "Explicit Credentials");

            }));
        }

        /// <summary>
        /// Expects the argument to evaluate to the wrapped credential produced by LoadCredential or
        /// ExplicitCredential.
        /// </summary>
        private static IStackAction<ILambdaValue> GetCredentialUsername(ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].CastSelect<InternalValue<Credential>>(cred => StringValue.Create(cred.Value.Username));
        }
        private static IStackAction<ILambdaValue> GetCredentialPassword(ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].CastSelect<InternalValue<Credential>>(cred => StringValue.Create(cred.Value.Password));
        }
        /// <summary>
        /// Ignores the context and only creates an element for the URL. Nothing here touches the
        /// browser.
        /// </summary>
        private static IStackAction<ILambdaValue> BrowserJustLoad(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].SelectAsLiteral<string>(url => RecordedElement.JustLoad(url));
        }


        /// <summary>
        /// Returns one struct for each Common Crawl result, so scripts read each block's fields by
        /// position.
        /// </summary>
        private static IStackAction<ILambdaValue> CrawlGetBlocks(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var context = (IScraperContext)_context;
            return args[0].ContinueAsLiteral<string>(query =>
            {
                context.Logger.Log(LogType.Info, "Getting blocks: " + query);
                // .Result blocks the calling thread until the query finishes, and a failed request
                // surfaces here as an exception.
                var results = CommonCrawlRequest.GetResults(query).Result;
                context.Logger.Log(LogType.Info, $"Got blocks ({results.Count}): " + query);
                // Each struct has 11 members in this fixed order: digest, file name, length, mime,
                // detected mime, offset, status, timestamp, url, url key, crawl url. A null string
                // field becomes "", and reordering the list would break every script that indexes
                // these members.
                return StackMonad.Complete(ListValue.ToCountableLambda(Countable.AsCountable(results.Select(res =>

                    Countable.ToCountable(
                        Enumerables.Units(new ILambdaValue[]
                        {
                            StringValue.Create(res.Digest??""),
                            StringValue.Create(res.FileName??""),
                            NumberValue.Create(res.Length),
                            StringValue.Create(res.Mime??""),
                            StringValue.Create(res.MimeDetected??""),
                            NumberValue.Create(res.Offset),
                            StringValue.Create(res.Status??""),
                            StringValue.Create(res.Timestamp??""),
                            StringValue.Create(res.Url??""),
                            StringValue.Create(res.UrlKey??""),
                            StringValue.Create(res.CrawlUrl??"")
                        }).Select(StackMonad.Complete)
                    )
                ).Select(members => new StructValue(members)).ToList())));
            });

        }
        /// <summary>
        /// Looks up whatever is bound to "Download" at call time and calls it with the URL as its
        /// only argument, so rebinding that name changes what this function does.
        /// </summary>
        private static IStackAction<ILambdaValue> StringDownload(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].ContinueAsLiteral<string>(url =>
        _context.Environment.Get("Download").AsFunction().Call(_context, Countable.AsCountable( StringValue.Create(url)).ToCountable()));
        }
        /// <summary>
        /// A missing project argument (null) is returned as an empty string rather than as a
        /// failure.
        /// </summary>
        private static IStackAction<ILambdaValue> GetArgument(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var scrapingContext = (IScraperContext)context;
            return args[0].SelectAsLiteral<string>(name => StringValue.Create(scrapingContext.Project.Settings.GetArgument(name) ?? ""));
        }
        /// <summary>
        /// Takes no script arguments and only switches the current element into its frame.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> EnterFrame()
        {
            return BrowserMethod((context, ct, elem, args) => elem.EnterFrame() );
        }
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> SequenceIsReset()
        {
            return BrowserMethod((context, ct, elem, args) => LambdaStackMonad.Complete(elem.IsReset));
        }

        /// <summary>
        /// Asks the live browser whether the element exists and turns the answer into a boolean
        /// value.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> SequenceElementExists()
        {
            return BrowserMethod((context, ct, elem, args) =>
                elem.Exists(context.Browser, ct).Select(BooleanValue.Create)
            );
        }
        /// <summary>
        /// Always fails. The failure carries the script's message and the browser's current
        /// address.
        /// </summary>
        private static IStackAction<ILambdaValue> SequenceThrow(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var scrapingContext = (IScraperContext)context;
            return args[0].ContinueAsLiteral<string>(message => new SequenceException(message, scrapingContext.Browser.ReadOnlyBrowser.Address).Fail<ILambdaValue>());
        }
        /// <summary>
        /// The argument must evaluate to a lambda function, which is handed to the element to build
        /// a meta element.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> MetaState()
        {
            return BrowserMethod((context, ct, elem, args) => args[0].CastSelect<ILambdaFunction>(function => elem.MetaElement(function)));
        }
        /// <summary>
        /// Only the parent's state identity is passed on, and it is applied to the child element
        /// through the browser.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> SetParentState()
        {
            return BrowserMethod((context, ct, childElement, args) => args[0].CastContinue<RecordedElement>(parentElement => childElement.SetParentState(parentElement.State.Identity, context.Browser, ct)));
        }
        private static IStackAction<ILambdaValue> CanUseParallel(IContext context)
        {
            var scraperContext = (IScraperContext)context;
            return LambdaStackMonad.Complete(scraperContext.CanCreateSubcontext);
        }
        /// <summary>
        /// Returns false without evaluating the argument when auto-parallel is Off or no subcontext
        /// can be created. Otherwise mode All gives true for any element, and the remaining mode
        /// follows the element's own AutoParallel flag; for example, a non-All, non-Off mode with
        /// AutoParallel false gives false.
        /// </summary>
        private static IStackAction<ILambdaValue> BrowserGetAutoParallel(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var scraperContext = (IScraperContext)context;
            if (scraperContext.AutoParallelMode == FullAutoParallelMode.Off ||
                !scraperContext.CanCreateSubcontext)
                return StackMonad.Complete(BooleanValue.Create(false));

            return args[0].CastSelect<RecordedElement>(elem =>
            BooleanValue.Create(
                scraperContext.AutoParallelMode == FullAutoParallelMode.All ||
                elem.AutoParallel));
        }


    }
}
