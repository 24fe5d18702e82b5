/*
 * Runs the program's real entry point with command-line arguments, links (a project path followed
 * by "?" and &-separated switches) or arguments handed over by a parent service, and checks the
 * window, dialogs, project settings, proxies and logs that result. Start queues step functions and
 * polls them from a WinForms timer while the entry point's message loop runs on the same thread;
 * each step returns an action once its condition holds, and that action is posted to run after the
 * tick. After a failure, open modal dialogs and then the window are closed, so the entry point
 * returns and the failure is rethrown. Parent fakes the parent service, and some tests call
 * argument parsing, the node service, the library bridge or a script runner directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharpScraper.Data;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Licensing;
using CefSharpScraper.Lambda;
using CefSharpScraper.Library;
using CefSharpScraper.Licensing;
using CefSharpScraper.Project;
using CefSharpScraper.Server;
using CefSharpShared;
using CefSharpShared.States;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using Utilities;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;
using Timer = System.Windows.Forms.Timer;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The program started with arguments, as a user or a parent program starts it.</summary>
    public class CommandLineTests
    {
        /// <summary>
        /// The first open ScraperForm, or null before the program has created one and after it has
        /// closed.
        /// </summary>
        static ScraperForm Window => Application.OpenForms.OfType<ScraperForm>().FirstOrDefault();

        /// <summary>
        /// Reads the private msgbox_text field of the message box form by reflection; if the form's
        /// type has no such field, GetField returns null and GetValue throws.
        /// </summary>
        static string BoxText(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        /// <summary>Starts the program with the arguments and takes the steps in turn, as Ui.Drive does; then closes its window.</summary>
        static void Start(string[] args, params Func<Action>[] steps)
        {
            // A step leaves the queue only once its function returns an action, so its condition
            // is evaluated again on every tick until it holds.
            var pending = new Queue<Func<Action>>(steps);
            // One deadline for the whole run, not for each step; the timeout names the 1-based
            // step being waited for, e.g. with 3 steps and 2 still pending it reports step 2.
            var deadline = DateTime.Now.AddSeconds(30);
            Exception failure = null;
            // Created before the entry point runs, so its ticks are handled by the message loop
            // that the entry point starts on this thread.
            var timer = new Timer { Interval = 100, Enabled = true };
            timer.Tick += (s, e) =>
            {
                try
                {
                    if (failure == null && DateTime.Now > deadline) throw new TimeoutException("The program did not get to step " + (steps.Length - pending.Count + 1) + ".");
                    // Peek calls the head step's function without removing it; a null result means
                    // its condition does not hold yet, and no step is tried once a failure is
                    // recorded.
                    var act = failure == null && pending.Count > 0 ? pending.Peek()() : null;
                    if (act != null)
                    {
                        pending.Dequeue();
                        // Posting lets the tick return before the action opens a modal dialog; the
                        // dialog's own message loop then keeps ticking the timer, so later steps
                        // can answer it.
                        SynchronizationContext.Current.Post(_ =>
                        {
                            try { act(); }
                            catch (Exception ex) { failure = failure ?? ex; }
                        }, null);
                    }
                    // After a failure the dialogs close first, innermost first, as in Ui.Drive.
                    else if (failure != null && Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is Form dialog) dialog.Close();
                    else if (pending.Count == 0 || failure != null)
                    {
                        // Stopping first keeps later ticks from closing the window a second time.
                        timer.Stop();
                        if (Window is ScraperForm window)
                        {
                            window.Project = null;
                            window.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the tick itself, such as the timeout or a throwing
                    // condition, are recorded like failing actions, so the next ticks close the
                    // dialogs and the window; only the first failure is kept.
                    failure = failure ?? ex;
                }
            };
            // Calls the program's Main with the arguments; it returns only after its message loop
            // ends, that is once the window above has been closed.
            typeof(ScraperForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            // Rethrown after the program has returned, wrapped but with its message kept.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>
        /// Hands the program the given arguments and, as working directory, the folder of the Shop
        /// project; records each log line as "severity message" and the last result that was set.
        /// </summary>
        class Parent : IParentService
        {
            readonly string[] Args;
            public readonly List<string> Lines = new List<string>();
            public (GlobalResultStatus, string)? Result;
            public Parent(params string[] args) { Args = args; }
            public (string[] args, string workingDirectory) Initialize(int processId) => (Args, Path.GetDirectoryName(ShopFile));
            public void Log(string message, LogSeverity severity) => Lines.Add($"{severity} {message}");
            public void TrySetResult(GlobalResultStatus status, string result) => Result = (status, result);
        }

        [Fact]
        public void ProjectPathOpensTheProjectAfterTheLicenseCheck()
        {
            Isolated.Run(() =>
            {
                MakeShop();
                // No trial is started here, so the licensing form appears before the project
                // opens; after Start Trial, the title names the project and the explorer lists the
                // Price selector.
                Start(new[] { ShopFile },
                    On<LicensingForm>(form => Click(form, "Start Trial")),
                    When(() => Window?.Text == "Helium Scraper - Shop.hss", () =>
                        Assert.Contains(Ui.Nodes(Explorer(Window).Nodes), n => n.Parent?.Text == "Selectors" && n.Text == "Price")));
            });
            Isolated.Run(() =>
            {
                TrialManager.StartTrial();
                // A path to a project that does not exist brings a message box naming the file and
                // leaves the window with no project.
                Start(new[] { Path.Combine(Globals.AppDataDir, "None", "None.hss") },
                    OnMessageBox("None.hss", "OK"),
                    When(() => Window?.Visible == true, () => Assert.Null(Window.Project)));
            });
        }

        [Fact]
        public void LinkRunsItsGlobalWithItsArgumentsAndShowsAndLogsTheEnd() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            MakeShop();
            // The --global switch runs Main, and the remaining pair becomes an argument that
            // scripts read through Core.GetArgument; the run ends in a message box with
            // TypeEnvironment.NotEvaluated, which the first step waits for and the second closes.
            Start(new[] { ShopFile + "?--global=Main&city=Oslo" },
                When(() => OpenMessageBox() != null, () =>
                {
                    Assert.True(Window.Visible);
                    using (var context = Scripting.Context(Window.Project))
                        Assert.Equal("Oslo", ((ILiteralValue<string>)Scripting.Call(context, "Core.GetArgument", Scripting.Value("city")).Value).Value);
                    // The same end is also written to the ^log table of the project's database.
                    Assert.Equal(new[] { "5|Main: " + TypeEnvironment.NotEvaluated },
                        Window.Project.SpecificDatabase.ExecuteReadonlyEnumerable("select type, text from `^log`", r => $"{r.GetValue(0)}|{r.GetValue(1)}"));
                }),
                OnMessageBox(TypeEnvironment.NotEvaluated, "OK"));
        });

        [Fact]
        public void SwitchesOfALinkTakeEffect() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            MakeShop();
            // A different installation ID makes the project look as if it came from another
            // location, the question the first step answers.
            File.WriteAllText(Path.Combine(Globals.AppDataDir, "InstallationID"), "another installation");
            // A host:port line, a blank line and a host:port:user:password line; the expected list
            // below has the two file entries in order, then the --proxy one, the credentialed
            // entry printed as user@host:port with its password held apart.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(ShopFile), "proxies.txt"), "10.0.0.1:8080\n\nproxy.example:3128:ada:secret\n");
            // Only the head step's condition is evaluated, so the last step reads this value only
            // after the step before has set it; it then waits two seconds and checks that no
            // message box or tip is open.
            var opened = DateTime.MaxValue;
            // A link cannot skip the question about a project from another location.
            Start(new[] { ShopFile + "?--edit&--open-unsafe-project&--browsers=2&--incognito&--split-cache&--proxies=proxies.txt&--proxy=10.0.0.2:9000" },
                OnTip("seems to come from another location", "Yes"),
                When(() => Window?.Project != null, () =>
                {
                    opened = DateTime.Now;
                    // --browsers=2 becomes the project's Parallel count.
                    Assert.Equal(2, Window.Project.Parallel);
                    // --incognito and --split-cache reach the browser start settings, and
                    // --split-cache also reaches the proxy manager.
                    Assert.True(ScrapingBrowser.InitSettings.Incognito && ScrapingBrowser.InitSettings.SplitCache && ProxyManager.Instance.SplitCache);
                    Assert.Equal(new[] { "10.0.0.1:8080", "ada@proxy.example:3128", "10.0.0.2:9000" }, ProxySettings.Current.Proxies.Select(p => p.ToString()));
                    Assert.Equal("secret", ProxySettings.Current.Proxies[1].Password);
                }),
                When(() => DateTime.Now > opened.AddSeconds(2), () => Assert.Null(OpenMessageBox() ?? (Form)Application.OpenForms.OfType<TipForm>().FirstOrDefault())));
        });

        [Fact]
        public void VerbsAreAnsweredAndABadArgumentIsShownInsteadOfTheWindow()
        {
            // Even a verb waits for the licensing form when no trial was started; --help answers
            // with a usage text that lists --global.
            Isolated.Run(() => Start(new[] { "--help" }, On<LicensingForm>(form => Click(form, "Start Trial")), OnMessageBox("--global=<name>", "OK")));
            Isolated.Run(() => { TrialManager.StartTrial(); Start(new[] { "--version" }, OnMessageBox("1.0.0.0", "OK")); });
            // No browser engine is present when the tests run, so --chromium-version reports that.
            Isolated.Run(() => { TrialManager.StartTrial(); Start(new[] { "--chromium-version" }, OnMessageBox("no browser engine", "OK")); });
            Isolated.Run(() =>
            {
                TrialManager.StartTrial();
                string shown = null;
                // ":7" cannot be parsed; the step returns an action only once a message box is
                // open, and that action records the box's text before closing it.
                Start(new[] { ":7" }, () => OpenMessageBox() is Form box ? () =>
                {
                    shown = BoxText(box);
                    box.Invoke(new Action(() => Click(box, "OK")));
                } : (Action)null);
                // The parse error is shown in place of the window, which is never created.
                Assert.Equal(CmdArguments.ParseError.Message, shown);
                Assert.Null(Window);
            });
            // A --proxy value without a port is refused, naming the value.
            Isolated.Run(() => { TrialManager.StartTrial(); Start(new[] { ShopFile + "?--proxy=10.0.0.2" }, OnMessageBox("\"10.0.0.2\" is not a proxy", "OK")); });
        }

        [Fact]
        public void StartedByAParentItRunsHiddenAndReportsToTheParent() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            MakeShop();
            File.WriteAllText(Path.Combine(Globals.AppDataDir, "InstallationID"), "another installation");
            // The project name is relative to the working directory that Parent reports; only
            // error lines are to be logged, and city=Oslo is a user argument.
            var parent = new Parent("Shop.hss", "--hidden", "--open-unsafe-project", "--log-severity=Error", "city=Oslo");
            // Parsed before Start, so the entry point gets an empty args array and works from what
            // the parent handed over.
            CmdArguments.InitializeFromParentService(parent);
            Start(new string[0],
                When(() => OpenMessageBox() != null, () =>
                {
                    // The window stays hidden while the run's message box is open; the last step
                    // waits for it to show once the box is closed.
                    Assert.False(Window.Visible);
                    Assert.Equal("Oslo", Window.Project.Settings.GetArgument("city"));
                    // Only the error line reaches the parent, and the result it gets is Failed
                    // with the same text.
                    Assert.Equal(new[] { "Error Main: " + TypeEnvironment.NotEvaluated }, parent.Lines);
                    Assert.Equal((GlobalResultStatus.Failed, TypeEnvironment.NotEvaluated), parent.Result);
                }),
                OnMessageBox(TypeEnvironment.NotEvaluated, "OK"),
                When(() => Window.Visible, () => { }));
        });

        [Fact]
        public void ServiceModeCreatesTheNodeServiceOfTheProject() => Isolated.Run(() =>
        {
            MakeShop();
            // --service-id sets ServiceId, and the node service created for the project reports
            // the --browsers count.
            CmdArguments.Initialize(new[] { ShopFile + "?--service-id=5&--browsers=3" });
            Assert.Equal(5, CmdArguments.ServiceId.Value);
            using (var node = Server.Main.CreateNodeService(CancellationToken.None).Result)
                Assert.Equal(3, node.GetBrowserCount());
        });

        [Fact]
        public void AServiceScriptThatDoesNotRunEndsWithItsFailure()
        {
            var frame = new OffscreenBrowser(DummyBrowserContext.Instance).ChromeBrowser.GetMainFrame();
            // "1 +" is not a whole expression; with no browser engine the run's task fails with
            // NoBrowserEngineException's text, which Wait wraps in an AggregateException.
            var run = new JavaScriptPromiseResolver("___resolver").RunScript(frame, "1 +", TimeSpan.FromSeconds(5));
            Assert.Equal(NoBrowserEngineException.Text, Assert.Throws<AggregateException>(() => run.Wait(TimeSpan.FromSeconds(10))).InnerException.Message);
        }

        /// <summary>A page's callback, as the library bridge is handed it.</summary>
        class Callback : IJavascriptCallback
        {
            /// <summary>
            /// Calls are listed under a lock because the tests poll them from another thread with
            /// SpinUntil; every call reports success.
            /// </summary>
            public readonly List<object[]> Calls = new List<object[]>();
            public Task<JavascriptResponse> ExecuteAsync(params object[] parameters)
            {
                lock (Calls) Calls.Add(parameters);
                return Task.FromResult(new JavascriptResponse { Success = true });
            }
            public void Dispose() { }
        }

        [Fact]
        public void TheLibraryBridgeSettlesEveryPromise() => Isolated.Run(() =>
        {
            MakeShop();
            var project = ScraperProject.Load(ShopFile, false, () => true, _ => { }, out _);
            // The bridge's context is built over the loaded project with a single recording
            // browser and a temporary database.
            var library = new LibraryObject(() => new LibraryContext(HeliumConverter.Instance, project, new DummyTopElementEditor(),
                Countable.Unit(new FullRecordingBrowser(new ScrapingBrowser())), 1, new SavedState.SavedElements(new SynchronizationContext()), new TemporaryDatabase()));
            var (create, resolve) = (new Callback(), new Callback());
            // create and resolve collect what the bridge sends to the page: requests for foreign
            // calls and the settling of local promises.
            var context = library.createContext(new Callback(), create, resolve, false);
            // A string that looks like a date stays a string, and the compiler may come without a context.
            library.createLocalPromise(context, 1, new object[] { "\"2024-01-02T03:04:05Z\"" }, 7);
            library.createLocalPromise("null", 1, new object[] { "\"1\"" }, 8);
            // Both local promises, one of them created with "null" as context, must be settled
            // through resolve within ten seconds.
            Assert.True(SpinWait.SpinUntil(() => { lock (resolve.Calls) return resolve.Calls.Count == 2; }, 10000));
            // A foreign result that cannot be read fails the call.
            var serializer = HeliumLambdaToUniversalConverter.Serializer;
            // The context string returned by createContext deserializes back to the
            // ILibraryContext.
            var libraryContext = (ILibraryContext)serializer.Deserialize(context);
            using (libraryContext.SwitchLocked(true))
            {
                // Asks the page for foreign method 3 with no arguments; the fourth argument of the
                // create call is the promise id handed back to resolveForeignPromise.
                var call = serializer.CallForeignMethod(libraryContext, 3, new ILambdaValue[0]);
                Assert.True(SpinWait.SpinUntil(() => { lock (create.Calls) return create.Calls.Count == 1; }, 10000));
                // "{" is not a complete JSON value, so the pending call's task fails.
                library.resolveForeignPromise((long)create.Calls[0][3], true, "{");
                Assert.Throws<AggregateException>(() => call.Wait(TimeSpan.FromSeconds(10)));
            }
            project.Dispose();
        });

        [Fact]
        public void ABareSwitchInALinkIsOnAsOnTheCommandLine()
        {
            Isolated.Run(() =>
            {
                // In a link, the bare "flag" is set to "true" as a user argument, next to --edit
                // and --hidden; with --edit, AutoRun is off.
                CmdArguments.Initialize(new[] { ShopFile + "?--edit&--hidden&flag" });
                Assert.True(CmdArguments.Edit.Value && CmdArguments.Hidden.Value);
                Assert.False(CmdArguments.AutoRun);
                Assert.Equal("true", CmdArguments.UserArguments["flag"]);
            });
            Isolated.Run(() =>
            {
                // The same bare flag given on the command line after a project path is "true" too,
                // and AutoRun is on.
                CmdArguments.InitializeCommands(new[] { "Shop.hss", "--hidden", "flag" }, Globals.AppDataDir);
                Assert.True(CmdArguments.AutoRun && CmdArguments.Hidden.Value);
                Assert.Equal("true", CmdArguments.UserArguments["flag"]);
            });
        }
    }
}
