/*
 * Runs scraping on a set of recording browsers. The first browser drives the main run, and the
 * others are lent through a ContextFactory to SubContext objects for parallel work. A factory is
 * granted only while FactoryEvent is signalled, and each successful WaitForFactory takes that
 * signal, so one factory exists at a time until its disposal sets the event again.
 * PrepareForExecution and PrepareForEdition are counted under a lock, so the real setup runs on
 * the first enter and the teardown on the last leave. A SubContext forwards most state to its
 * parent and returns its browser to the queue when disposed.
 */
using CefSharpScraper.Data;
using CefSharpScraper.KindGeneration;
using CefSharpScraper.LambdaExtensions;
using CefSharpScraper.Project;
using CefSharpShared.States;
using CefSharpShared.Utils;
using HeliumExtensionsCore;
using LambdaGUI;
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public class ScraperContext : ConsoleContext, IScraperContext
    {
        private readonly object PrepareLock = new object();
        /// <summary>
        /// Number of PrepareForExecution calls not yet matched by PrepareForEdition; read and
        /// written only under PrepareLock.
        /// </summary>
        private int PreparedForExecution = 0;

        /// <summary>
        /// Shared by contexts and subcontexts alike; the interlocked increment gives each one a
        /// distinct id, which ToString shows.
        /// </summary>
        static private long LatestContextId = 0;

        protected readonly long ContextId = Interlocked.Increment(ref LatestContextId);

        /// <summary>
        /// Starts signalled so the first WaitForFactory succeeds at once; being auto-reset, each
        /// successful wait takes the signal and blocks further factories until it is set again.
        /// </summary>
        private readonly AutoResetEvent FactoryEvent = new AutoResetEvent(true);

        private readonly ICountable<FullRecordingBrowser> AllBrowsers;

        private readonly FullRecordingBrowser _Browser;
        public RecordingBrowser Browser => _Browser;

        public SavedState.SavedElements SavedElements { get; }

        public GeneratorData GeneratorData { get; set; }

        /// <summary>
        /// The first browser is this context's own; up to maxBrowsers of the others are lent to
        /// subcontexts for parallel work. A debugging (or read-only) context resets its browsers
        /// and drops their cookies when the run ends.
        /// </summary>
        public ScraperContext(IConverter converter, ScraperProject project, ITopElementEditor mainForm, ICountable<FullRecordingBrowser> browsers, int maxBrowsers,
            SavedState.SavedElements savedElements, TemporaryDatabase temporaryData, bool debug = false)
            : base(converter, project, mainForm, browsers[0].ReadOnlyBrowser)
        {
            AllBrowsers = browsers;
            _Browser = browsers[0];
            // Example: with four browsers and maxBrowsers 2, browsers 1 and 2 become children and
            // browser 3 is unused; a negative maxBrowsers gives no children, so
            // CanCreateSubcontext is false.
            ChildBrowsers = browsers.Skip(1).Take(Math.Max(0, maxBrowsers)).ToCountable();
            MaxBrowsers = maxBrowsers;
            SavedElements = savedElements;
            TemporaryData = temporaryData;
            ReadOnly = debug;
            FoundSelectors = new FoundSelectors();
            ExtensionData = new ExtensionData(project.FolderPath);
        }

        /// <summary>
        /// Wraps one browser lent from a factory queue; project, selectors, extension data and
        /// GeneratorData all live on the parent, so a GeneratorData set here changes the parent's
        /// value.
        /// </summary>
        public class SubContext : IScraperContext
        {
            private readonly ConcurrentDisposable Disposer;

            protected readonly ScraperContext Parent;

            private readonly SemaphoreQueueItem<FullRecordingBrowser> QueueItem;

            public SubContext(ScraperContext parent, SemaphoreQueueItem<FullRecordingBrowser> queueItem)
            {
                Parent = parent;
                QueueItem = queueItem;
                // Draws from the same counter as the parent, so subcontext ids never collide with
                // context ids.
                ContextId = Interlocked.Increment(ref LatestContextId);
                TemporaryData = parent.TemporaryData;
                Converter = parent.Converter;
                // Disposing gives the browser back to the parent's queue.
                Disposer = new ConcurrentDisposable(queueItem.Dispose);
            }

            /// <summary>
            /// Together with CanCreateSubcontext being false and WaitForFactory throwing, this
            /// keeps a subcontext from spawning further parallel work.
            /// </summary>
            public FullAutoParallelMode AutoParallelMode => FullAutoParallelMode.Off;

            public RecordingBrowser Browser => QueueItem.Resource;

            public ScraperProject Project => Parent.Project;

            public SavedState.SavedElements SavedElements => Parent.SavedElements;

            public IExtraInfo ExtraInfo => Parent.ExtraInfo;

            public ITopElementEditor Editor => Parent.Editor;

            ILambdaProject IConsoleContext.Project => Parent.Project;

            protected readonly long ContextId;

            public bool CanCreateSubcontext => false;

            public TemporaryDatabase TemporaryData { get; }

            public IConverter Converter { get; }

            public GeneratorData GeneratorData
            {
                get
                {
                    return Parent.GeneratorData;
                }
                set
                {
                    Parent.GeneratorData = value;
                }
            }

            /// <summary>
            /// Log output goes to the lent browser's read-only view, so it is attributed to that
            /// browser rather than the parent's.
            /// </summary>
            public IThreadLogger Logger => Browser.ReadOnlyBrowser;

            public ITypeEnvironment Environment => Parent.Environment;

            public FoundSelectors FoundSelectors => Parent.FoundSelectors;

            public ExtensionData ExtensionData => Parent.ExtensionData;

            public bool Disposed => Disposer.Disposed;

            public void Dispose() => Disposer.Dispose();

            /// <summary>
            /// Runs the parent's preparation, which also recomputes the parent's AutoParallelMode.
            /// </summary>
            public RunInfo PrepareToRun(ILambdaTerm term) => Parent.PrepareToRun(term);

            public IMaybe<ContextFactory> WaitForFactory(CancellationToken ct)
            {
                throw new InvalidOperationException("Can't create subcontext.");
            }

            /// <summary>
            /// Only the lent browser's recording is switched; there is no counting, browser reset
            /// or extension notification as in the parent.
            /// </summary>
            public async Task PrepareForExecution()
            {
                await QueueItem.Resource.EnableRecording(new StateRuntimeSettings(Project.Settings.MaxRetries, UserSettings.Current.LogReusedStates));
            }

            public async Task PrepareForEdition()
            {
                await QueueItem.Resource.DisableRecording();
            }

            public override string ToString() => $"SubContext: {ContextId}, Browser: {Browser.ReadOnlyBrowser.Id}";
        }

        public bool CanCreateSubcontext => ChildBrowsers.Count > 0;

        private readonly ICountable<FullRecordingBrowser> ChildBrowsers;

        private readonly bool ReadOnly;

        public virtual SubContext CreateSubContext(SemaphoreQueueItem<FullRecordingBrowser> queueItem) => new SubContext(this, queueItem);

        public TemporaryDatabase TemporaryData { get; }

        public FullAutoParallelMode AutoParallelMode { get; private set; }

        public FoundSelectors FoundSelectors { get; }

        public ExtensionData ExtensionData { get; }

        public int MaxBrowsers { get; }

        /// <summary>
        /// Lends the parent's child browsers one at a time through a semaphore queue; its disposal
        /// ends lending and re-opens FactoryEvent for the next factory.
        /// </summary>
        public class ContextFactory : IDisposable
        {
            private readonly ConcurrentDisposable Disposable;

            private readonly ScraperContext ParentContext;

            private readonly SemaphoreQueue<FullRecordingBrowser> Queue;

            public ContextFactory(ScraperContext parentContext)
            {
                ParentContext = parentContext;
                // The queue is filled from the child browsers as they are when the factory is
                // created.
                Queue = new SemaphoreQueue<FullRecordingBrowser>(ParentContext.ChildBrowsers.ToArray());
                Disposable = new ConcurrentDisposable(() =>
                    { // Stop scraping as soon as possible.
                        // Release is started here; FactoryEvent is set only once the queue has
                        // finished.
                        Tasks.Forget(Release());
                    });
            }

            /// <summary>
            /// Each item taken from the queue is wrapped through the virtual CreateSubContext, so a
            /// derived context can supply its own subcontext type.
            /// </summary>
            public IMaybe<SubContext> WaitForSubcontext() => Queue.Wait().Select(i => ParentContext.CreateSubContext(i));

            private async Task Release()
            {
                await Queue.Finish();
                Queue.Dispose();
                // I have to wait before releasing the browsers; otherwise I would be freeing
                // them before the program had time to process all the Finish calls.
                // Note that this only works if there's more than one step remaining, which can't
                // be guaranteed for all queues, but should always be true for the main context
                // queue.
                ParentContext.FactoryEvent.Set();
            }

            public void Dispose() => Disposable.Dispose();
        }

        public IMaybe<ContextFactory> WaitForFactory(CancellationToken ct)
        {
            // Index 0 is cancellation and index 1 is FactoryEvent; when both are signalled WaitAny
            // returns the lower index, so cancellation wins and the event keeps its signal.
            if (WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, FactoryEvent }) == 1) return Maybe.Just(new ContextFactory(this));
            else return Maybe.Nothing<ContextFactory>();
        }

        public ScraperProject Project => (ScraperProject)base.Project;

        public override string ToString() => $"ScraperContext: {ContextId}, Browser: {Browser.ReadOnlyBrowser.Id}";

        public override RunInfo PrepareToRun(ILambdaTerm term)
        {
            var res = base.PrepareToRun(term);
            // Example: with child browsers available and no "Sequence.Parallel" assignment in the
            // term, the project's mode is used; a term that assigns "Sequence.Parallel", or a
            // context without children, gets Off.
            AutoParallelMode = CanCreateSubcontext && !res.Assignments.Contains("Sequence.Parallel") ? Project.Settings.GetFullAutoParallelMode() : FullAutoParallelMode.Off;
            return res;
        }

        /// <summary>
        /// Loads the start page in every browser, the main one included, and completes when all
        /// loads complete.
        /// </summary>
        public Task MakeAllBlank() => Task.WhenAll(AllBrowsers.Select(b => b.ScrapingBrowser.Load("helium://start")));

        private async Task DoPrepareForExecution()
        {
            // The main browser starts recording before all browsers, itself included, are reset;
            // extensions are told that execution started afterwards.
            await _Browser.EnableRecording(new StateRuntimeSettings(Project.Settings.MaxRetries, UserSettings.Current.LogReusedStates));

            await Task.WhenAll(AllBrowsers.Select(async b =>
            {
                await b.ResetBrowser();
            }));

            foreach (var e in ExtensionManager.LambdaExtensions.Values) e.Extension.NotifyExecutionStarted(new ExecutionEventArgs(ExtensionData.ToEvaluationContext(Project.SpecificDatabase, CancellationToken.None)));
        }

        private async Task DoPrepareForEdition()
        {
            // Blocks a pool thread until any outstanding factory has released its browsers; that
            // wait takes the signal, so it is set again at once, leaving the next run able to get
            // a factory.
            await Task.Run(() => FactoryEvent.WaitOne());
            FactoryEvent.Set();
            await _Browser.DisableRecording();

            // Extensions hear that execution ended before any debug cleanup of the browsers.
            foreach (var e in ExtensionManager.LambdaExtensions.Values) e.Extension.NotifyExecutionEnded(new ExecutionEventArgs(ExtensionData.ToEvaluationContext(Project.SpecificDatabase, CancellationToken.None)));

            // Only debugging contexts reset every browser and clear its cookies, so state from the
            // run does not carry over.
            if (ReadOnly)
            {
                await Task.WhenAll(AllBrowsers.Select(async b =>
                    {
                        await b.ResetBrowser();
                        await b.ScrapingBrowser.ClearAllCookies();
                    }));
            }
        }

        public override Task PrepareForExecution()
        {
            lock (PrepareLock)
            {
                PreparedForExecution++;
                // Example: a count going from 0 to 1 runs the setup and returns its task; going
                // from 1 to 2 returns an already completed task.
                if (PreparedForExecution == 1)
                {
                    return DoPrepareForExecution();
                }
                return Task.CompletedTask;
            }
        }

        public override Task PrepareForEdition()
        {
            lock (PrepareLock)
            {
                PreparedForExecution--;
                // Example: going from 2 to 1 does nothing; going from 1 to 0 runs the teardown and
                // returns its task.
                if (PreparedForExecution == 0)
                {
                    return DoPrepareForEdition();
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Explicit interface member so IScraperContext callers see the base class's disposed flag.
        /// </summary>
        bool IScraperContext.Disposed => base.Disposed;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Browser.ChangesWaitHandle = null; // Prevents issues if we're closing whilst scraping
            // Disposed after base cleanup; a later WaitForFactory or DoPrepareForEdition would
            // then use a disposed handle.
            FactoryEvent.Dispose();
        }
    }
}
