// Stand-in for CefSharp and the maker's browser layer CefSharpShared (not available): a browser is a
// renderer, so this plain stand-in loads no pages. Its states and selectors hold their values, and
// every step that needs a page ends in a failure saying that no browser engine is present; script
// evaluation answers a failed JavaScriptResult saying the same.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using CefSharpShared.Utils;
using CefSharpShared.States;

namespace CefSharp
{
    /// <summary>A frame of a page.</summary>
    public interface IFrame
    {
        /// <summary>
        /// This stub's frame offers only script evaluation. CefSharp's IFrame also has members such
        /// as Url, Name and LoadUrl.
        /// </summary>
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, TimeSpan? timeout = null);
    }

    /// <summary>
    /// Carries only the address here. CefSharp's AddressChangedEventArgs also carries the browser
    /// whose address changed.
    /// </summary>
    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; }
        public AddressChangedEventArgs(string address) { Address = address; }
    }

    public enum MouseButtonType { Left = 0, Middle = 1, Right = 2 }

    /// <summary>
    /// Keeps only the name, value, domain and path. CefSharp's Cookie also has Secure, HttpOnly and
    /// an expiry.
    /// </summary>
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
    }

    /// <summary>A JavaScript function handed to .NET code.</summary>
    public interface IJavascriptCallback : IDisposable
    {
        /// <summary>
        /// Offers only ExecuteAsync. CefSharp's IJavascriptCallback also has members such as
        /// CanExecute and IsDisposed.
        /// </summary>
        Task<JavascriptResponse> ExecuteAsync(params object[] parameters);
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }
}

namespace CefSharpShared
{
    /// <summary>The failure of every step that needs a page.</summary>
    public class NoBrowserEngineException : NotSupportedException
    {
        public const string Text = "No browser engine is present in this build: pages cannot be loaded or scripted.";
        public NoBrowserEngineException() : base(Text) { }
    }

    /// <summary>The answer of a script run in a page.</summary>
    public class JavaScriptResult
    {
        public bool Success { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }

        public static JavaScriptResult NoEngine() => new JavaScriptResult { Success = false, Message = NoBrowserEngineException.Text };

        public IErrorMonad<string> ReadJavaScriptResult() => Success ? ErrorMonad.Unit(Result) : ErrorMonad.Error<string>(new Exception(Message));
    }

    /// <summary>The values a page gives without a script, by name.</summary>
    public enum BuiltInExtractorNames { Text, Html, Url, Link, Src, Value, Outer }

    public static class ReadOnlyBrowserExtensions
    {
        public static string Name(this BuiltInExtractorNames name) => name.ToString();
    }

    /// <summary>A promise that a page resolves later.</summary>
    public class BrowserPromise : IDisposable
    {
        private static int LastId;
        public readonly int Id = Interlocked.Increment(ref LastId);
        public void Dispose() { }
    }

    /// <summary>A browser whose state can be read.</summary>
    public interface IReadOnlyBrowser : IThreadLogger
    {
        long Id { get; }
        string Address { get; }
        bool IsOffscreen { get; }
        event EventHandler<CefSharp.AddressChangedEventArgs> AddressChanged;
        event EventHandler<CefSharp.OffScreen.OnPaintEventArgs> NewBitmap;
        Task<List<CefSharp.Cookie>> GetCookies(string url = null);
        Task ClearElementCache();
        /// <summary>Throws at once when the element is not there.</summary>
        Task<ElementInfo> FindElement(ElementSelector selector, CancellationToken ct);
        Task<JavaScriptResult> EvaluateReadOnlyScript(long frame, string code, int timeout);
        BrowserPromise CreatePromise();
        Task<IErrorMonad<string>> WaitForPromise(long promiseId, long browserId, long pagePromiseId, CancellationToken ct);
        /// <summary>Waits until the browser can run scripts.</summary>
        Task PrepareToRunInBrowser();
        Task<string> Extract(long frame, IndexedSelector indexed, string extractorName);
        Task<string> ExtractProperty(long frame, IndexedSelector indexed, string name);
        Task<string> ExtractAttribute(long frame, IndexedSelector indexed, string name);
        Task<string> ExtractGeneratorData(long frame, IndexedSelector indexed);
        Task AddToSelection(long frame, IndexedSelector indexed);
        string SaveScreenshot(string fileName, TimeSpan timeout);
        Task<string> Download(string url, string fileName, bool overwrite, CancellationToken ct);
        Task<BrowserRuntimeSettings> GetRuntimeSettings();
        ICountable<UrlPattern> GetBlockList();
        Screenshot ScreenshotOrNull(TimeSpan timeout);
    }

    /// <summary>A browser that can be driven.</summary>
    public interface IScrapingBrowser : IReadOnlyBrowser
    {
        Task<JavaScriptResult> EvaluateJavaScript(long frame, string code, int timeout = -1);
        Task<JavaScriptResult[]> EvaluateJavaScriptOnAllFrames(string code);
        Task SetRuntimeSettings(BrowserRuntimeSettings settings);
        Task SetBlockList(ICountable<UrlPattern> list);
        Task SetDynamicInject(string code);
        Task ClickElement(long frame, IndexedSelector indexed);
        Task PressKey(long frame, int keyCode);
        Task TypeText(long frame, string text, int delay, CancellationToken ct);
        Task StopLoading();
        /// <summary>Selects the elements of a selector (its JSON) in the page.</summary>
        Task SelectKind(string json, bool all);
        /// <summary>The selector with the elements selected in the page added to its samples.</summary>
        Task<string> AddSelectionToKind(string json);
        Task<string> CreateKindFromSelection();
        Task<string> HandleDownload(long frame, string code, string fileName, CancellationToken ct);
        Task Load(string url);
        Task ClearAllCookies();
    }

    /// <summary>The browser stand-in: it logs and keeps its address, and has no page.</summary>
    public class ScrapingBrowser : IScrapingBrowser
    {
        /// <summary>Starts the browser engine: with none present, only its settings are kept.</summary>
        public static void InitializeCef(InitCefSettings settings) => InitSettings = settings;
        public static InitCefSettings InitSettings { get; private set; }

        private static long LastId;
        public long Id { get; } = Interlocked.Increment(ref LastId);
        public string Address { get; private set; } = "about:blank";
        public bool IsOffscreen { get; }
        public event Action<LogType, string, string> Logged;
        public event EventHandler<CefSharp.AddressChangedEventArgs> AddressChanged;
        public event EventHandler<CefSharp.OffScreen.OnPaintEventArgs> NewBitmap;
        private readonly BrowserRuntimeSettings Settings = new BrowserRuntimeSettings();

        public ScrapingBrowser(bool isOffscreen = false) { IsOffscreen = isOffscreen; }

        public void Log(LogType type, string status, string message) => Logged?.Invoke(type, status, message);
        public Task<List<CefSharp.Cookie>> GetCookies(string url = null) => Task.FromResult(new List<CefSharp.Cookie>());
        public Task ClearElementCache() => Task.CompletedTask;
        public Task PrepareToRunInBrowser() => Task.CompletedTask;
        public Task ClearAllCookies() => Task.CompletedTask;
        public Task<ElementInfo> FindElement(ElementSelector selector, CancellationToken ct) => throw new NoBrowserEngineException();
        public Task<JavaScriptResult> EvaluateReadOnlyScript(long frame, string code, int timeout) => Task.FromResult(JavaScriptResult.NoEngine());
        public Task<JavaScriptResult> EvaluateJavaScript(long frame, string code, int timeout = -1) => Task.FromResult(JavaScriptResult.NoEngine());
        public Task<JavaScriptResult[]> EvaluateJavaScriptOnAllFrames(string code) => Task.FromResult(new[] { JavaScriptResult.NoEngine() });
        public Task<BrowserRuntimeSettings> GetRuntimeSettings() => Task.FromResult(Settings.Copy());
        public ICountable<UrlPattern> GetBlockList() =>
            Settings.UrlBlockList is IIndexable<UrlPattern> list ? Countable.Range(0, list.Count).SelectLazy(i => list[i]) : Countable.Empty<UrlPattern>();
        public Screenshot ScreenshotOrNull(TimeSpan timeout) => null;
        public Task ClickElement(long frame, IndexedSelector indexed) => Fail<bool>();
        public Task PressKey(long frame, int keyCode) => Fail<bool>();
        public Task TypeText(long frame, string text, int delay, CancellationToken ct) => Fail<bool>();
        public Task StopLoading() => Task.CompletedTask;
        public Task SelectKind(string json, bool all) => Fail<bool>();
        public Task<string> AddSelectionToKind(string json) => Fail<string>();
        public Task<string> CreateKindFromSelection() => Fail<string>();

        /// <summary>Takes the values that are set in the given settings.</summary>
        public Task SetRuntimeSettings(BrowserRuntimeSettings settings)
        {
            Settings.Apply(settings);
            return Task.CompletedTask;
        }

        public Task SetBlockList(ICountable<UrlPattern> list) => SetRuntimeSettings(new BrowserRuntimeSettings { UrlBlockList = list });

        public Task SetDynamicInject(string code) => SetRuntimeSettings(new BrowserRuntimeSettings { DynamicJs = code });
        public BrowserPromise CreatePromise() => new BrowserPromise();
        public Task<IErrorMonad<string>> WaitForPromise(long promiseId, long browserId, long pagePromiseId, CancellationToken ct) =>
            Task.FromResult(ErrorMonad.Error<string>(new NoBrowserEngineException()));
        public Task<string> Extract(long frame, IndexedSelector indexed, string extractorName) => Fail<string>();
        public Task<string> ExtractProperty(long frame, IndexedSelector indexed, string name) => Fail<string>();
        public Task<string> ExtractAttribute(long frame, IndexedSelector indexed, string name) => Fail<string>();
        public Task<string> ExtractGeneratorData(long frame, IndexedSelector indexed) => Fail<string>();
        public Task AddToSelection(long frame, IndexedSelector indexed) => Fail<bool>();
        public string SaveScreenshot(string fileName, TimeSpan timeout) => throw new NoBrowserEngineException();
        public Task<string> Download(string url, string fileName, bool overwrite, CancellationToken ct) => Fail<string>();
        public Task<string> HandleDownload(long frame, string code, string fileName, CancellationToken ct) => Fail<string>();

        /// <summary>Keeps the address; no page is loaded.</summary>
        public Task Load(string url)
        {
            if (Address != url)
            {
                Address = url;
                AddressChanged?.Invoke(this, new CefSharp.AddressChangedEventArgs(url));
            }
            return Task.CompletedTask;
        }

        private static Task<T> Fail<T>()
        {
            var source = new TaskCompletionSource<T>();
            source.SetException(new NoBrowserEngineException());
            return source.Task;
        }
    }
}

namespace CefSharpShared
{
    /// <summary>A selector of one element inside a frame: the partial selectors from the frame down, and an index.</summary>
    public class IndexedSelector
    {
        public const string Document = "document";
        public readonly IMaybe<(PartialSelector selector, int index)> Selector;
        public IndexedSelector(IMaybe<(PartialSelector selector, int index)> selector) { Selector = selector; }
        public override string ToString() => Selector.HasValue ? Selector.Value.selector + "[" + Selector.Value.index + "]" : "null";
    }

    public class PartialSelector
    {
        public readonly string Type;
        public readonly string Value;
        public readonly string Parent;
        public PartialSelector(string type, string value, string parent) { Type = type; Value = value; Parent = parent; }
        public override string ToString() => $"{{{Type}: {Value}}}";
    }

    /// <summary>Selects elements: the way from the top document down, without an index yet.</summary>
    public class ElementsSelector
    {
        public readonly ElementSelector Parent;
        public readonly IImmutableList<(string type, string value)> Steps;
        public ElementsSelector(ElementSelector parent, IImmutableList<(string type, string value)> steps) { Parent = parent; Steps = steps; }
        public ElementSelector AddIndex(int index) => new ElementSelector(Maybe.Just(Parent), new IndexedSelector(Maybe.Just((new PartialSelector(string.Join(" ", Steps.Select(s => s.type)), string.Join(" ", Steps.Select(s => s.value)), Parent?.ToString()), index))));
        public override string ToString() => $"{Parent} > {string.Join(" > ", Steps.Select(s => s.type + ":" + s.value))}";
    }

    /// <summary>Selects one element: its parent's selector and where it is from there.</summary>
    public class ElementSelector
    {
        public readonly IMaybe<ElementSelector> Parent;
        public readonly IndexedSelector Indexed;
        public ElementSelector(IMaybe<ElementSelector> parent, IndexedSelector indexed) { Parent = parent; Indexed = indexed; }

        public static readonly ElementSelector TopDocument = new ElementSelector(Maybe.Nothing<ElementSelector>(), new IndexedSelector(Maybe.Nothing<(PartialSelector, int)>()));
        public bool IsTopDocument => !Parent.HasValue && !Indexed.Selector.HasValue;
        public static ElementSelector FrameDocument(ElementSelector frame) => new ElementSelector(Maybe.Just(frame), new IndexedSelector(Maybe.Nothing<(PartialSelector, int)>()));

        /// <summary>The document of the frame this element is in.</summary>
        public ElementSelector FrameSelector => Indexed.Selector.HasValue ? Parent.HasValue ? Parent.Value.FrameSelector : TopDocument : this;
        public ElementsSelector ElementsSelector => new ElementsSelector(this, ImmutableList<(string, string)>.Empty);

        public ElementsSelector Add(string type, string value) => new ElementsSelector(this, ImmutableList.Create((type, value)));
        public ElementsSelector AddScript(string functionBody) => Add("script", functionBody);
        public ElementsSelector Css(string css) => Add("css", css);
        public ElementsSelector AddToFrame(string type, string value) => FrameSelector.Add(type, value);
        public ElementSelector EnterFrame() => FrameDocument(this);

        public override string ToString() => IsTopDocument ? "top" : (Parent.HasValue ? Parent.Value + " / " : "") + Indexed;
    }

}

namespace CefSharpShared.States
{
    using CefSharpShared;

    /// <summary>A value of the language that stands for an element of a page.</summary>
    public interface ILambdaElement { }

    /// <summary>One step of the way to a state, such as loading a URL.</summary>
    public class StateIdentifier
    {
        public readonly string Description;
        public StateIdentifier(string description) { Description = description; }
        public override string ToString() => Description;
    }

    public class RunScriptStateIdentifier : StateIdentifier
    {
        public RunScriptStateIdentifier(ElementSelector selector, string script, string argument) : base($"RunScript {selector}") { }
    }

    public class HandleDownloadStateIdentifier : StateIdentifier
    {
        public HandleDownloadStateIdentifier(ElementSelector selector, string script, string fileName) : base($"HandleDownload {selector} {fileName}") { }
    }

    /// <summary>How states are replayed: how often to retry, and whether reused states are logged.</summary>
    public class StateRuntimeSettings
    {
        public readonly int MaxRetries;
        public readonly bool LogReusedStates;
        public StateRuntimeSettings(int maxRetries, bool logReusedStates) { MaxRetries = maxRetries; LogReusedStates = logReusedStates; }
    }

    /// <summary>Records the states a browser goes through so they can be replayed.</summary>
    public class RecordingBrowser
    {
        /// <summary>A state: the steps that lead to it from a reset browser.</summary>
        public interface IState
        {
            ILinkedList<StateIdentifier> Identity { get; }
            bool IsReset();
            IStackAction<RecordingBrowser> Play(RecordingBrowser recorder, CancellationToken ct);
            IState MetaState(ILambdaFunction returnFunction);
            IStackAction<IState> ThenSetParent(ILinkedList<StateIdentifier> baseIdentity, RecordingBrowser recorder, CancellationToken ct);
            IStackAction<IState> Then(StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct);
            IStackAction<(IState state, T message)> Then<T>(StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct, Func<IScrapingBrowser, CancellationToken, Task<T>> step);
            IStackAction<IState> ThenDoQuietly(RecordingBrowser recorder, CancellationToken ct, bool record, Action<CancellationToken> action);
        }

        /// <summary>A state is the way to it; playing it needs a browser engine.</summary>
        public class State : IState
        {
            public ILinkedList<StateIdentifier> Identity { get; }
            public State(ILinkedList<StateIdentifier> identity) { Identity = identity; }
            public bool IsReset() => !Identity.Any() || Identity.First().Description == "Reset";
            public IStackAction<RecordingBrowser> Play(RecordingBrowser recorder, CancellationToken ct) =>
                IsReset() ? StackMonad.Complete(recorder) : StackMonad.Fail<RecordingBrowser>(new NoBrowserEngineException());
            public IState MetaState(ILambdaFunction returnFunction) => new State(LinkedList.Cons(new StateIdentifier("Meta"), Identity));
            public IStackAction<IState> ThenSetParent(ILinkedList<StateIdentifier> baseIdentity, RecordingBrowser recorder, CancellationToken ct) =>
                StackMonad.Complete<IState>(new State(baseIdentity.Concat(Identity).AsLinkedList()));
            public IStackAction<IState> Then(StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct) =>
                Play(recorder, ct).Continue(_ => StackMonad.Fail<IState>(new NoBrowserEngineException()));
            public IStackAction<(IState state, T message)> Then<T>(StateIdentifier identifier, RecordingBrowser recorder, CancellationToken ct, Func<IScrapingBrowser, CancellationToken, Task<T>> step) =>
                Play(recorder, ct).Continue(browser => StackMonad.CompleteOrFail(() =>
                {
                    try { return ((IState)new State(LinkedList.Cons(identifier, Identity)), step((IScrapingBrowser)browser.ReadOnlyBrowser, ct).Result); }
                    catch (AggregateException ex) { throw ex.Flatten().InnerException; }
                }));
            public IStackAction<IState> ThenDoQuietly(RecordingBrowser recorder, CancellationToken ct, bool record, Action<CancellationToken> action) =>
                Play(recorder, ct).Select(_ =>
                {
                    action(ct);
                    return (IState)this;
                });
            public override string ToString() => string.Join(" > ", Identity.Reverse().Select(i => i.Description)) is var path && path.Length > 0 ? path : "Reset";
        }

        public IReadOnlyBrowser ReadOnlyBrowser { get; }
        public RecordingBrowser ParentBrowser { get; }
        /// <summary>The state the browser is in now.</summary>
        public ILinkedList<StateIdentifier> StateIdentity { get; set; } = LinkedList.Empty<StateIdentifier>();
        public EventWaitHandle ChangesWaitHandle { get; set; }
        public bool IsRecording { get; private set; }

        public RecordingBrowser(IReadOnlyBrowser readOnlyBrowser, RecordingBrowser parentBrowser = null)
        {
            ReadOnlyBrowser = readOnlyBrowser;
            ParentBrowser = parentBrowser;
        }

        public Task EnableRecording(StateRuntimeSettings settings)
        {
            IsRecording = true;
            return Task.CompletedTask;
        }

        public Task DisableRecording()
        {
            IsRecording = false;
            return Task.CompletedTask;
        }
    }

    /// <summary>A recording browser with the browser it drives.</summary>
    public class FullRecordingBrowser : RecordingBrowser
    {
        public IScrapingBrowser ScrapingBrowser { get; }
        public int Id { get; }
        public FullRecordingBrowser(IScrapingBrowser browser, RecordingBrowser parentBrowser = null, int id = 0) : base(browser, parentBrowser)
        {
            ScrapingBrowser = browser;
            Id = id;
        }

        /// <summary>A recorder of the browser with the given settings; the element maker makes the elements of its states.</summary>
        public static Task<FullRecordingBrowser> Create(int id, IScrapingBrowser browser, Func<IState, ILambdaElement> createElement,
            InitCefSettings initSettings, ScrapingBrowserSettings settings) => Task.FromResult(new FullRecordingBrowser(browser, null, id));

        public Task ResetBrowser()
        {
            StateIdentity = LinkedList.Empty<StateIdentifier>();
            return ScrapingBrowser.Load("helium://start");
        }
    }

    /// <summary>Where an element was found.</summary>
    public class ElementInfo
    {
        public readonly long Frame;
        public readonly IndexedSelector Indexed;
        public ElementInfo(long frame, IndexedSelector indexed) { Frame = frame; Indexed = indexed; }
    }

    /// <summary>What the elements that were found hold.</summary>
    public class ElementsInfo
    {
        public readonly List<Dictionary<string, string>> Cache;
        public ElementsInfo(List<Dictionary<string, string>> cache) { Cache = cache; }
    }

    /// <summary>The steps a state can be continued with; each needs a browser engine.</summary>
    public static class StateSteps
    {
        private static IStackAction<RecordingBrowser.IState> Step(RecordingBrowser.IState state, RecordingBrowser recorder, CancellationToken ct, string step) =>
            state.Then(new StateIdentifier(step), recorder, ct);

        public static IStackAction<RecordingBrowser.IState> ThenClearAllCookies(this RecordingBrowser.IState state, RecordingBrowser recorder, CancellationToken ct) => Step(state, recorder, ct, "ClearAllCookies");
        public static IStackAction<RecordingBrowser.IState> ThenClickElement(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector, bool canWait) => Step(state, recorder, ct, "Click " + selector);
        public static IStackAction<RecordingBrowser.IState> ThenClickAt(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType button) => Step(state, recorder, ct, $"ClickAt {x} {y} {button}");
        public static IStackAction<RecordingBrowser.IState> ThenMouseMoveAt(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y) => Step(state, recorder, ct, $"MouseMoveAt {x} {y}");
        public static IStackAction<RecordingBrowser.IState> ThenMouseDownAt(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType button) => Step(state, recorder, ct, $"MouseDownAt {x} {y} {button}");
        public static IStackAction<RecordingBrowser.IState> ThenMouseUpAt(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, int x, int y, CefSharp.MouseButtonType button) => Step(state, recorder, ct, $"MouseUpAt {x} {y} {button}");
        public static IStackAction<RecordingBrowser.IState> ThenTypeText(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector, string text, int delay) => Step(state, recorder, ct, "TypeText " + selector);
        public static IStackAction<RecordingBrowser.IState> ThenPressKey(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector, int key) => Step(state, recorder, ct, "PressKey " + key);
        public static IStackAction<RecordingBrowser.IState> ThenFocusFrame(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector) => Step(state, recorder, ct, "FocusFrame " + selector);
        public static IStackAction<RecordingBrowser.IState> ThenSetProxy(this RecordingBrowser.IState state, RecordingBrowser recorder, CancellationToken ct, ProxyInfo proxy) => Step(state, recorder, ct, "SetProxy " + proxy);
        public static IStackAction<RecordingBrowser.IState> ThenWaitForBrowser(this RecordingBrowser.IState state, RecordingBrowser recorder, CancellationToken ct, int delay) => Step(state, recorder, ct, "WaitForBrowser " + delay);
        public static IStackAction<RecordingBrowser.IState> ThenNameState(this RecordingBrowser.IState state, RecordingBrowser recorder, CancellationToken ct, string name) => Step(state, recorder, ct, "Name " + name);
        public static IStackAction<RecordingBrowser.IState> ThenFindElement(this RecordingBrowser.IState state, RecordingBrowser recorder, IContext context, CancellationToken ct, ElementSelector selector) => Step(state, recorder, ct, "Find " + selector);
    }

    public static class States
    {
        private static RecordingBrowser.IState Of(params string[] steps) =>
            new RecordingBrowser.State(Enumerable.Reverse(steps).Select(s => new StateIdentifier(s)).AsLinkedList());

        public static RecordingBrowser.IState Current() => Of("Current");
        public static RecordingBrowser.IState Reset() => Of("Reset");
        public static RecordingBrowser.IState Reset(List<CefSharp.Cookie> cookies) => Of("Reset");
        public static RecordingBrowser.IState JustLoad(string url) => Of("Reset", "Load " + url);

        public static IStackAction<RecordingBrowser.IState> Reset(RecordingBrowser recorder, CancellationToken ct, List<CefSharp.Cookie> cookies, string url) =>
            StackMonad.Fail<RecordingBrowser.IState>(new NoBrowserEngineException());

        public static IStackAction<RecordingBrowser.IState> Load(RecordingBrowser recorder, CancellationToken ct, string url) =>
            StackMonad.Fail<RecordingBrowser.IState>(new NoBrowserEngineException());

        public static Task<ElementInfo> FindElement(string action, RecordingBrowser.IState state, IReadOnlyBrowser browser, IContext context, ElementSelector selector, CancellationToken ct) =>
            Task.Run<ElementInfo>(() => { browser.FindElement(selector, ct); return new ElementInfo(0, selector.Indexed); });

        public static Task<ElementsInfo> FindElements(string action, RecordingBrowser.IState state, IReadOnlyBrowser browser, IContext context, ElementsSelector selector, CancellationToken ct) =>
            Task.Run(new Func<ElementsInfo>(() => throw new NoBrowserEngineException()));
    }
}
