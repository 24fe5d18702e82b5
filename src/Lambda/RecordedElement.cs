/*
 * Wraps a recorded browser state plus an element selector into an immutable value that scripts can
 * act on. Calls prefixed Then record a new step through the state and yield a fresh element for
 * the resulting state. Calls prefixed Now replay the state into a browser, read something from it
 * and leave the recording unchanged. Most browser-facing work first replays the state through
 * Restore or RestoreInfo, then locates the element in the resulting browser. CachedValues lets
 * extractions skip the browser when a value was captured at selection time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using Ookii.Dialogs.WinForms;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using static Utilities.ErrorMonad;
using static Utilities.Maybe;
using Void = Utilities.Void;

namespace CefSharpScraper.Lambda
{
    using CefSharpShared;
    using CefSharpShared.States;

    public class RecordedElement :
        CefSharpShared.States.ILambdaElement,
        ILambdaValue
    {
        /// <summary>
        /// Recorded browser state this element lives in; every replay and every Then step starts
        /// from it.
        /// </summary>
        public RecordingBrowser.IState State { get; }
        /// <summary>
        /// Passed as the timeout argument to both JavaScript evaluation calls below.
        /// </summary>
        public const int SCRIPT_TIMEOUT = 900000;
        /// <summary>
        /// Values keyed by extractor name; NowExtract returns from here without touching the
        /// browser, and HasValidLink reads the link and URL entries.
        /// </summary>
        public readonly IImmutableDictionary<string, string> CachedValues;
        /// <summary>
        /// Cookies captured when the element was selected; null for elements built by Action, which
        /// also makes HasValidLink return false.
        /// </summary>
        public readonly List<Cookie> Cookies;
        /// <summary>
        /// Path from the top document to this element, including frame steps and the index among
        /// matches.
        /// </summary>
        public readonly ElementSelector ElementSelector;
        public readonly bool AutoParallel;

        public bool IsReset { get { return GetIsReset(); } }


        /* Constructors */

        private RecordedElement(RecordingBrowser.IState state, IImmutableDictionary<string, string> cachedValues, List<Cookie> cookies, ElementSelector elementSelector, bool autoParallel = false)
        {
            AutoParallel = autoParallel;
            // Every other member dereferences State, so a null state fails here at construction.
            this.State = state ?? throw new ArgumentNullException("state");
            CachedValues = cachedValues;
            Cookies = cookies;
            ElementSelector = elementSelector;
        }

        bool GetIsReset()
        {
            // Reset only counts when the selector also points at the top document; an element
            // inside a reset state but below the top document is not reset.
            return State.IsReset() && ElementSelector.IsTopDocument;
        }

        public IStackAction<RecordedElement> SetParentState(ILinkedList<StateIdentifier> baseIdentity, RecordingBrowser recorder, CancellationToken cancellationToken)
        {
            // Only the state changes; the cache, cookies, selector and AutoParallel flag are
            // carried over to the new element.
            return State.ThenSetParent(baseIdentity, recorder, cancellationToken).Select(state => new RecordedElement(state, CachedValues, Cookies, ElementSelector, AutoParallel));
        }

        public RecordedElement SetAutoParallel(bool autoParallel)
        {
            // Returns the same instance when nothing changes, so callers can compare by reference.
            if (AutoParallel == autoParallel)
                return this;

            return new RecordedElement(State, CachedValues, Cookies, ElementSelector, autoParallel);
        }

        public RecordedElement ClearCache() {
            // The constructor default applies here, so the copy has AutoParallel set to false.
            return new RecordedElement(State, EmptyCachedValues, Cookies, ElementSelector);
        }

        public IStackAction<IReadOnlyBrowser> Restore(RecordingBrowser recorder, CancellationToken cancellationToken)
        {
            // Replays the recorded state into the recorder and exposes only the read-only view of
            // the browser.
            return State.Play(recorder, cancellationToken).Select(b => b.ReadOnlyBrowser);
        }

        public IStackAction<(IReadOnlyBrowser browser, long Frame, IndexedSelector indexed)> RestoreInfo(String action, RecordingBrowser recorder, IContext context, CancellationToken cancellationToken)
        {
            // Replays the state, then locates this element, yielding the frame id and indexed
            // selector that the element-level browser calls need.
            return Restore(recorder, cancellationToken).Continue<IReadOnlyBrowser, (IReadOnlyBrowser browser, long Frame, IndexedSelector indexed)>((browser) =>
            {
                // A cancelled token yields an empty action rather than a failure, so callers see
                // no result instead of an error.
                if (cancellationToken.IsCancellationRequested)
                {
                    return StackMonad.Empty<(IReadOnlyBrowser browser, long Frame, IndexedSelector indexed)>();
                }

                // Blocks on the element lookup inside the continuation; the action name is handed
                // to the lookup along with the state.
                var info = States.FindElement(action, State, browser, context, ElementSelector, cancellationToken).Result;
                return StackMonad.Complete((browser, info.Frame, info.Indexed));
            });
        }


        public RecordedElement InSameState(IImmutableDictionary<string, string> cachedValues, List<Cookie> cookies, ElementSelector elementSelector)
        {
            // Keeps the state but takes a new cache, cookies and selector; AutoParallel is reset
            // to false by the constructor default.
            return new RecordedElement(State, cachedValues, cookies, elementSelector);
        }

        static readonly IImmutableDictionary<string, string> EmptyCachedValues = ImmutableDictionary.Create<string, string>();

        public static RecordedElement Action(RecordingBrowser.IState state)
        {
            // Elements built from a state alone point at the top document, with an empty cache and
            // null cookies.
            return new RecordedElement(state, EmptyCachedValues, null, ElementSelector.TopDocument);
        }

        public static RecordedElement Action(RecordingBrowser.IState state, ElementSelector elementSelector)
        {
            return new RecordedElement(state, EmptyCachedValues, null, elementSelector);
        }

        /// <summary>
        /// Both tuple overloads let Select(Action) accept the state-and-message pairs some steps
        /// produce; the message is dropped.
        /// </summary>
        public static RecordedElement Action((RecordingBrowser.IState state, object message) pair) => Action(pair.state);
        public static RecordedElement Action((RecordingBrowser.State state, object message) pair) => Action(pair.state);



        /// <summary>
        /// Reports whether the selector matches anything in the replayed browser.
        /// </summary>
        public IStackAction<bool> Exists(RecordingBrowser recorder, CancellationToken cancellationToken)
        {
            return Restore(recorder, cancellationToken).Continue<IReadOnlyBrowser, bool>(browser =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return StackMonad.Empty<bool>();
                }

                // Any exception thrown by FindElement, not only a not-found one, is reported as
                // false.
                try {
                    browser.FindElement(ElementSelector, cancellationToken);

                    return StackMonad.Complete(true);
                }
                catch (Exception) {
                    return StackMonad.Complete(false);
                }
            });
        }

        public IStackAction<Void> AddToSelection(RecordingBrowser recorder, IContext context, CancellationToken cancellationToken)
        {
            // Locates the element, then blocks until the browser has added it to the current
            // selection.
            return RestoreInfo("SelectElements", recorder, context, cancellationToken).Select(info =>
            {
                info.browser.AddToSelection(info.Frame, info.indexed).Wait();
                return Void.Instance;
            });
        }

        public void SetAsCurrent(RecordingBrowser recorder)
        {
            // Points the recorder at this element's state identity.
            recorder.StateIdentity = State.Identity;
        }

        public RecordedElement MetaElement(ILambdaFunction returnFunction)
        {
            // Builds a meta state from the given function and wraps it as a top-document element.
            var state = State.MetaState(returnFunction);

            return RecordedElement.Action(state);
        }

        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options)
        {
            // Renders as the state and selector separated by " || ", without touching the browser.
            return StackMonad.Complete<ILiteralValue<string>>(StringValue.Create($"{State} || {ElementSelector}"));
        }

        /* Creation methods */

        public static RecordedElement Current()
        {
            var state = States.Current();
            // Uses the current state with a selector that has no parent and a single indexed step
            // over the document with index 0.
            return Action(state, new ElementSelector(Nothing<ElementSelector>(), new IndexedSelector(Just((new PartialSelector(IndexedSelector.Document, "top", "null"), 0)))));
        }

        public static RecordedElement Reset()
        {
            return Action(States.Reset());
        }

        public static RecordedElement JustLoad(string url)
        {
            // Seeds the cache with the loaded URL under the Url extractor name, so NowExtract for
            // Url and HasValidLink's current-URL comparison work without a browser.
            var newDict = new Dictionary<string, string>() {
                { BuiltInExtractorNames.Url.Name(), url }
            };

            return new RecordedElement(States.JustLoad(url), ImmutableDictionary.ToImmutableDictionary(newDict), null, ElementSelector.TopDocument);
        }

        /// <summary>
        /// Resets with an empty cookie list at the given URL and wraps the result as a top-document
        /// element.
        /// </summary>
        public static IStackAction<RecordedElement> Reset(RecordingBrowser recorder, CancellationToken ct, string url) => 
            States.Reset(recorder, ct, new List<Cookie>(), url).Select(Action);

        /* Actions under statement Do */

        public IStackAction<RecordedElement> ThenClearAllCookies(RecordingBrowser recorder, CancellationToken ct) =>
            State.ThenClearAllCookies(recorder, ct).Select(Action);

        /// <summary>
        /// Like every Then step below, Select(Action) wraps the new state as a top-document
        /// element, so the resulting element no longer carries this element's selector, cache or
        /// cookies.
        /// </summary>
        public IStackAction<RecordedElement> ThenClick(RecordingBrowser recorder, IContext context, CancellationToken ct, bool canWait = true) =>
            State.ThenClickElement(recorder, context, ct, ElementSelector, canWait).Select(Action);

        public IStackAction<RecordedElement> ThenClickAt(RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, MouseButtonType mouseButton) =>
            State.ThenClickAt(recorder, context, ct, x, y, mouseButton).Select(Action);

        public IStackAction<RecordedElement> ThenMouseMoveAt(RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y) =>
            State.ThenMouseMoveAt(recorder, context, ct, x, y).Select(Action);

        public IStackAction<RecordedElement> ThenMouseDownAt(RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, MouseButtonType mouseButton) =>
            State.ThenMouseDownAt(recorder, context, ct, x, y, mouseButton).Select(Action);

        public IStackAction<RecordedElement> ThenMouseUpAt(RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, MouseButtonType mouseButton) =>
            State.ThenMouseUpAt(recorder, context, ct, x, y, mouseButton).Select(Action);

        public IStackAction<RecordedElement> ThenTypeText(RecordingBrowser recorder, IContext context, CancellationToken ct, string text, int delay) =>
            State.ThenTypeText(recorder, context, ct, ElementSelector, text, delay).Select(Action);

        public IStackAction<RecordedElement> ThenPressKey(RecordingBrowser recorder, IContext context, CancellationToken ct, int key) =>
            State.ThenPressKey(recorder, context, ct, ElementSelector, key).Select(Action);

        public IStackAction<RecordedElement> ThenFocusFrame(RecordingBrowser recorder, IContext context, CancellationToken ct) =>
            State.ThenFocusFrame(recorder, context, ct, ElementSelector).Select(Action);

        public IStackAction<RecordedElement> ThenSetProxy(RecordingBrowser recorder, CancellationToken ct, ProxyInfo proxy) =>
            State.ThenSetProxy(recorder, ct, proxy).Select(Action);

        /// <summary>
        /// Loads from the States helper rather than from this element's State, so the load is not
        /// chained onto the current state.
        /// </summary>
        public IStackAction<RecordedElement> ThenLoad(RecordingBrowser recorder, CancellationToken ct, string url) =>
            States.Load(recorder, ct, url).Select(Action);

        public IStackAction<RecordedElement> ThenWaitForBrowser(RecordingBrowser recorder, CancellationToken ct, int delay) =>
            State.ThenWaitForBrowser(recorder, ct, delay).Select(Action);

        public IStackAction<RecordedElement> ThenNameState(RecordingBrowser recorder, CancellationToken ct, string name) =>
            State.ThenNameState(recorder, ct, name).Select(Action);


        /// <summary>
        /// True only when the element has captured cookies, a non-blank cached link that parses as
        /// a URI, and that link differs from the cached current URL.
        /// </summary>
        bool HasValidLink(out string url)
        {
            if (Cookies == null)
            {
                url = null;
                return false;
            }

            if (!CachedValues.TryGetValue(BuiltInExtractorNames.Link.Name(), out url))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                var uri = new Uri(url);

                // With no cached current URL, currentUri is null and any parsed link counts as
                // different; a cached URL that fails to parse throws and returns false below.
                var currentUri = CachedValues.TryGetValue(BuiltInExtractorNames.Url.Name(), out var current) ? new Uri(current) : null;
                if (uri == currentUri)
                {
                    return false;
                }
            }
            catch(Exception)
            {
                // A link that is not a valid absolute URI lands here, and navigation falls back to
                // clicking.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Navigates by loading the cached link directly when HasValidLink allows it, otherwise
        /// clicks the element and lets the page navigate.
        /// </summary>
        public IStackAction<RecordedElement> ThenNavigate(RecordingBrowser recorder, IContext context, CancellationToken ct)
        {
            if (HasValidLink(out var url))
            {
                return States.Load(recorder, ct, url).Select(Action);
            }

            else
            {
                return ThenClick(recorder, context, ct);
            }
        }

        public IStackAction<RecordedElement> ThenDoQuietly(RecordingBrowser recorder, CancellationToken ct, Action<CancellationToken> action)
        {
            // The false argument is forwarded unchanged to the state's ThenDoQuietly.
            return State.ThenDoQuietly(recorder, ct, false, action).Select(Action);
        }

        public IStackAction<RecordedElement> NowReset(RecordingBrowser recorder, CancellationToken ct)
        {
            // Replays the state, reads the browser's cookies, and starts a reset state that keeps
            // those cookies.
            return Restore(recorder, ct).Select(browser => Action(States.Reset(browser.GetCookies().Result)));
        }

        public IStackAction<RecordedElement> EnterFrame()
        {
            // Descends into this element as a frame document; the cache is emptied and the cookie
            // list is non-null but empty.
            return StackMonad.Complete(InSameState(EmptyCachedValues, new List<Cookie>(), ElementSelector.FrameDocument(ElementSelector)));
        }

        /* Converting to DOMElement */

        private IStackAction<RecordedElement> ValidateByElement(RecordingBrowser recorder, IContext context, CancellationToken ct, string selectorType, string selectorValue)
        {
            // Index 0 selects the first match of the added selector step.
            var elementSelector = ElementSelector.Add(selectorType, selectorValue).AddIndex(0);
            return State.ThenFindElement(recorder, context, ct, elementSelector).Select(Action);
        }

        public IStackAction<RecordedElement> ThenValidateByKindName(RecordingBrowser recorder, IContext context, CancellationToken ct, string name) => 
            ValidateByElement(recorder, context, ct, "named", "'" + name + "'");

       

        public IStackAction<RecordedElement> ThenValidateByScript(RecordingBrowser recorder, IContext context, CancellationToken ct, string functionBody)
        {
            // The script body becomes a selector step, and index 0 keeps only its first match.
            var elementSelector = ElementSelector.AddScript(functionBody).AddIndex(0);
            return State.ThenFindElement(recorder, context, ct, elementSelector).Select(Action);
        }

        /* Converting to DOM Elements List */

        public IStackAction<IListValue<RecordedElement>> NowSelect(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, ElementsSelector elementsSelector, string name = null)
        {
            // Replays the state, finds all matches of the given selector, and turns each match
            // into an element in the same state.
            return Restore(recorder, ct).Continue<IReadOnlyBrowser, IListValue<RecordedElement>>(browser =>
            {
                // Cookies are read once and the same list is shared by every element produced
                // below.
                var cookies = browser.GetCookies().Result;

                try
                {
                    var elementsInfo = States.FindElements("SelectElements", State, browser, context, elementsSelector, ct).Result;

                    var res = ListValue.ToLambda(
                        elementsInfo.Cache.Select((dict, index) => {
                            var newSelector = elementsSelector.AddIndex(index);
                            return InSameState(ImmutableDictionary.ToImmutableDictionary(dict), cookies, newSelector);
                            })
                        .ToList().AsCountable());

                    if (name != null)
                    {
                        // Only named selections are recorded, together with how many elements
                        // matched.
                        context.FoundSelectors.RecordSelection(name, elementsInfo.Cache.Count);
                    }

                    return StackMonad.Complete<IListValue<RecordedElement>>(res);
                }
                catch (Exception ex)
                {
                    // Lookup or conversion errors become a failed action; errors from reading
                    // cookies above are not caught here.
                    return StackMonad.Fail<IListValue<RecordedElement>>(ex);
                }
            });    
        }

        public IStackAction<IListValue<RecordedElement>> NowSelectDocument(RecordingBrowser recorder, IScraperContext context, CancellationToken ct) => 
            NowSelect(recorder, context, ct, ElementSelector.FrameSelector.ElementsSelector);

        public IStackAction<IListValue<RecordedElement>> NowSelectKind(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string kind) => 
            NowSelect(recorder, context, ct, ElementSelector.Add("kind", kind));

        public IStackAction<IListValue<RecordedElement>> NowSelectNamed(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string name) => 
            NowSelect(recorder, context, ct, ElementSelector.Add("named", "'" + name + "'"), name);

        public IStackAction<IListValue<RecordedElement>> NowSelectPath(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string path) => 
            NowSelect(recorder, context, ct, ElementSelector.AddToFrame("path", "'" + path + "'"));

        public IStackAction<IListValue<RecordedElement>> NowSelectCss(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string css) => 
            NowSelect(recorder, context, ct, ElementSelector.Css(css));

        public IStackAction<IListValue<RecordedElement>> NowSelectXPath(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string xpath) => 
            NowSelect(recorder, context, ct, ElementSelector.Add("xpath", System.Web.HttpUtility.JavaScriptStringEncode(xpath, true)));

        public IStackAction<IListValue<RecordedElement>> NowSelectScript(RecordingBrowser recorder, IScraperContext context, CancellationToken ct, string functionBody)  => 
            NowSelect(recorder, context, ct, ElementSelector.AddScript(functionBody));

        public IStackAction<string> NowExtractGeneratorData(RecordingBrowser recorder, IContext context, CancellationToken ct)
        {
            // Locates the element and blocks on the browser's generator-data extraction.
            return RestoreInfo("ExtractGeneratorData", recorder, context, ct).Select(info => 
                info.browser.ExtractGeneratorData(info.Frame, info.indexed).Result);
        }

        public IStackAction<string> NowExtractProperty(RecordingBrowser recorder, IContext context, CancellationToken ct, string propertyName)
        {
            return RestoreInfo("ExtractProperty", recorder, context, ct).Select(info => 
                info.browser.ExtractProperty(info.Frame, info.indexed, propertyName).Result);
        }

        public IStackAction<string> NowExtractAttribute(RecordingBrowser recorder, IContext context, CancellationToken ct, string propertyName)
        {
            return RestoreInfo("ExtractAttribute", recorder, context, ct).Select(info => 
                info.browser.ExtractAttribute(info.Frame, info.indexed, propertyName).Result);
        }

        public IStackAction<ILiteralValue<string>> NowExtract(RecordingBrowser recorder, IContext context, CancellationToken ct, string extractorName)
        {
            // A cached value short-circuits the browser; a cached null is returned as an empty
            // string.
            if (CachedValues.TryGetValue(extractorName, out var res))
            {
                return (res ?? "").Complete();
            }

            // The action name passed to the lookup is built from the extractor name; a null result
            // from the browser becomes an empty string.
            return RestoreInfo("Extract_" + extractorName, recorder, context, ct).Continue(info => (info.browser.Extract(info.Frame, info.indexed, extractorName).Result ?? "").Complete());
        }

        public IStackAction<ILiteralValue<string>> NowTakeScreenshot(RecordingBrowser recorder, CancellationToken ct, SavedState.SavedElements savedElements, string fileName)
        {
            return Restore(recorder, ct).Continue(browser =>
            {
                try
                {
                    // The screenshot call gets a ten-second limit; a null path becomes an empty
                    // string.
                    return StackMonad.Complete(StringValue.Create(browser.SaveScreenshot(fileName, TimeSpan.FromSeconds(10)) ?? ""));
                }
                catch (NotSupportedException ex)
                {
                    // Only NotSupportedException becomes a failed action; other exceptions from
                    // the screenshot call are not caught here.
                    return StackMonad.Fail<ILiteralValue<string>>(ex);
                }
            });
        }

        public IStackAction<ILiteralValue<string>> NowGetCookie(RecordingBrowser recorder, CancellationToken ct, string cookieName)
        {
            return Restore(recorder, ct).Continue(browser => {
                try
                {
                    // Reads only the cookies for the page's current address and takes the first
                    // one whose name matches.
                    var cookies = browser.GetCookies(browser.Address).Result;
                    var cookie = cookies.FirstOrDefault(c => c.Name == cookieName);

                    if (cookie == null)
                    {
                        // A missing cookie yields an empty string, not a failure.
                        return "".Complete();
                    }

                    return cookie.Value.Complete();
                }
                catch (Exception e)
                {
                    return StackMonad.Fail<ILiteralValue<string>>(e);
                }
            });
        }


        /* Converting to Downloads */
        public IStackAction<(RecordedElement element, string downloadPath)> ThenHandleDownload(RecordingBrowser recorder, IContext context, CancellationToken ct, string script, string fileName)
        {
            // Records a download step identified by selector, script and file name; when replayed,
            // it finds the element and runs the script against it inside the download handler.
            return State.Then(new HandleDownloadStateIdentifier(ElementSelector, script, fileName), recorder, ct, async (browser, _ct) =>
            {
                var elementInfo = await States.FindElement("HandleDownload", State, browser, context, ElementSelector, _ct);

                // The script is wrapped in a function and called with the found element, the
                // page's global object and a null argument.
                return await browser.HandleDownload(elementInfo.Frame, $"({MakeFunctionFromBody(script)})(window.___findElement({elementInfo.Indexed}), window.___global, null)", fileName, _ct);
            }).Select(res => (Action(res.state), res.message));
        }

        /* Converting to Text */

        public static string MakeFunctionFromBody(string body) {
            // Wraps a script body as a JavaScript function taking element, global and argument, so
            // scripts can use these names directly.
            return "function(element, global, argument) { " + body + " }";
        }

        public static string GetEvaluateCode(string body, IndexedSelector indexedSelector, string argumentCode, int promiseId)
        {
            // The argument code is inserted as raw JavaScript text, not quoted, together with the
            // promise id the page script can use.
            return $"window.___evaluate({indexedSelector}, {MakeFunctionFromBody(body)}, {argumentCode}, {promiseId})";
        }


        /// <summary>
        /// Recognizes results of the form promise:browserId:promiseId; for example, promise:3:7
        /// yields (3, 7).
        /// </summary>
        private static bool TryParsePromise(string code, out (long, long) result)
        {
            if (code != null && code.StartsWith("promise:"))
            {
                // Splitting on colons and skipping the prefix must leave exactly two parts, so
                // promise:3:7:9 or promise:3 return false with (0, 0).
                var parts = code.Split(':').Skip(1).ToList();
                if (parts.Count == 2 && long.TryParse(parts[0], out var browserId) && long.TryParse(parts[1], out var promiseId))
                {
                    result = (browserId, promiseId);
                    return true;
                }
            }

            result = (0, 0);
            return false;
        }

        /// <summary>
        /// Marks cancellations raised while running a script so the continuation can tell them
        /// apart from script errors.
        /// </summary>
        class RunScriptCancelledException : TaskCanceledException 
        {
            public RunScriptCancelledException() : base() 
            {
            }
        }

        /// <summary>
        /// Records a script step and returns the new element with the script's result or error; a
        /// cancelled run produces no result at all.
        /// </summary>
        public IStackAction<(RecordedElement element, IErrorMonad<string> result)> NowRunJavaScript(RecordingBrowser recorder, IContext context, CancellationToken ct, string script, string argument)
        {
            return State.Then(new RunScriptStateIdentifier(ElementSelector, script, argument), recorder, ct, async (browser, _ct) =>
            {
                // The leading space marks the value as an argument still to be passed; the
                // argument text itself is inserted as JavaScript code.
                var result = Unit(" " + argument);

                using (var promise = browser.CreatePromise()) 
                {
                    // The script runs again while its result starts with a space, each time
                    // receiving that result as its new argument; any other value or an error ends
                    // the loop.
                    while (result.HasValue && result.Value.StartsWith(" "))
                    {
                        if (_ct.IsCancellationRequested) 
                        {
                            result = Error<string>(new RunScriptCancelledException());
                            break;
                        }

                        // The element is located again on every pass, because the previous run may
                        // have changed the page.
                        var elementInfo = await States.FindElement("RunScript", State, browser, context, ElementSelector, _ct);

                        var javascriptCode = GetEvaluateCode(script, elementInfo.Indexed, result.Value, promise.Id);

                        var jsResult = await browser.EvaluateJavaScript(elementInfo.Frame, javascriptCode, SCRIPT_TIMEOUT);

                        result = jsResult.ReadJavaScriptResult();
                    }

                    // If the final value is a promise marker, blocks until the browser settles
                    // that promise and uses its outcome instead.
                    if (result.HasValue && TryParsePromise(result.Value, out var browserIdPromiseId))
                    {
                        try
                        {
                            result = browser.WaitForPromise(promise.Id, browserIdPromiseId.Item1, browserIdPromiseId.Item2, _ct).Result;
                        }
                        catch (Exception ex) when (ex.InnerException is TaskCanceledException)
                        {
                            result = Error<string>(new RunScriptCancelledException());
                        }
                    }
                }

                return result;
            }).Continue((pair) => {
                // Cancellation becomes an empty action; other errors are kept as the message next
                // to the new element, so script failures reach the caller as values.
                if (HasError(pair.message) && ((IUnionE<Exception>)pair.message).Error is RunScriptCancelledException)
                {
                    return StackMonad.Empty<(RecordedElement element, IErrorMonad<string> result)>();
                }
                else
                {
                    return StackMonad.Complete((Action(pair.state), pair.message));
                }
            });
        }

        /// <summary>
        /// Read-only counterpart of NowRunJavaScript: it uses the same argument loop and promise
        /// handling but records no step, and script errors become a failed action.
        /// </summary>
        public IStackAction<ILiteralValue<string>> NowEvaluateJavaScript(RecordingBrowser recorder, IContext context, CancellationToken ct, string script, string argument)
        {
            return RestoreInfo("EvaluateScript", recorder, context, ct).Continue(info =>
            {
                var result = Unit(" " + argument);
                using (var promise = info.browser.CreatePromise()) 
                {
                    while (result.HasValue && result.Value.StartsWith(" "))
                    {
                        if (ct.IsCancellationRequested)
                        {
                            // Cancellation between passes returns an empty action at once instead
                            // of an error.
                            return StackMonad.Empty<ILiteralValue<string>>();
                        }

                        var javascriptCode = GetEvaluateCode(script, info.indexed, result.Value, promise.Id);

                        // Blocks on each evaluation and parses the browser's reply into a value or
                        // an error.
                        result = info.browser.EvaluateReadOnlyScript(info.Frame, javascriptCode, SCRIPT_TIMEOUT).Result.ReadJavaScriptResult();
                    }

                    if (result.HasValue && TryParsePromise(result.Value, out var browserIdPromiseId))
                    {
                        try
                        {
                            result = info.browser.WaitForPromise(promise.Id, browserIdPromiseId.Item1, browserIdPromiseId.Item2, ct).Result;
                        }
                        catch (Exception ex) when (ex.InnerException is TaskCanceledException)
                        {
                            return StackMonad.Empty<ILiteralValue<string>>();
                        }
                    }
                }

                // A value becomes a completed string and an error becomes a failed action.
                return result.Select(res =>
                {
                    return StackMonad.Complete(StringValue.Create(res) as ILiteralValue<string>);
                }).Else(err =>
                {
                    return StackMonad.Fail<ILiteralValue<string>>(err);
                });
           });
        }

        /* Converting to memory */

        public IStackAction<ILiteralValue<string>> NowDownload(RecordingBrowser recorder, CancellationToken ct, string url, string fileName, bool overwrite)
        {
            // Replays the state only to obtain a browser, then downloads the given URL to the file
            // name.
            return Restore(recorder, ct).Continue(browser =>
            {
                if (ct.IsCancellationRequested)
                {
                    return StackMonad.Empty<ILiteralValue<string>>();
                }


                // The download runs on a thread-pool task and the continuation blocks on its
                // result; any exception it throws becomes a failed action.
                return Task.Run(async () => {
                    try
                    {
                        return StackMonad.Complete(StringValue.Create(await browser.Download(url, fileName, overwrite, ct)));
                    }
                    catch (Exception ex)
                    {
                        return StackMonad.Fail<ILiteralValue<string>>(ex);
                    }
                }).Result;
            });
        }
    }
}
