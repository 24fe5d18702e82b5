/*
 * Starts the scraper process by parsing the command line, setting up logging and crash handlers,
 * then either answering a help or version verb, or taking command-line proxies. After that it
 * initializes the browser engine and proxy manager and picks a mode. With a service id of zero it
 * shows a splash screen and runs the main window on this STA thread. Otherwise it checks the
 * license and runs the server, blocking until it ends. Parsing must come first because every later
 * step reads CmdArguments values.
 */
using CefSharpScraper.Licensing;
using CefSharpScraper.Server;
using System;
using System.Windows.Forms;
using Utilities;
using CefSharpServer;
using CefSharpShared;
using Newtonsoft.Json.Schema;
using License = Newtonsoft.Json.Schema.License;
using System.Diagnostics;
using System.Linq;
using CefSharp;

namespace CefSharpScraper
{
    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            CmdArguments.Initialize(args);
            
            // Logging and the two handlers are set up before anything else, so failures in the
            // steps below can be logged by them.
            SimpleLog.SetLogFile(System.IO.Path.Combine(Globals.HeliumFolder, "Logs"));
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.ThreadException += Application_ThreadException;

            // A true result ends the run here, before the browser engine is initialized.
            if (AnswerCommandLine()) return;

            ScrapingBrowser.InitializeCef(LoadCefInitSettings());
            ProxyManager.Initialize(CmdArguments.SplitCache.Value);

            // A service id of zero selects the windowed mode; any other id runs the server.
            if (CmdArguments.ServiceId.Value == 0)
            {
                SplashScreen.ShowSplash();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    RegisterNewtonsoftLicense();
                    Application.Run(new ScraperForm());
                }
                catch (Exception ex)
                {
                    SimpleLog.Log(new Exception("Application Exception", ex));
                }
            }
            else
            {
                RegisterNewtonsoftLicense();

                // Wait blocks Main until the server task finishes. It sits outside any try, so a
                // faulted task reaches the unhandled-exception handler as an AggregateException.
                if (Authenticator.CanContinue())
                    Server.Main.Run().Wait();
            }
        }

        /// <summary>
        /// A verb is answered once the license allows, and a bad argument told, instead of starting: to the parent that
        /// started the program, or in a message box. Otherwise the proxies that the command line
        /// gives are taken, and a file of them that cannot be read is a bad argument.
        /// </summary>
        private static bool AnswerCommandLine()
        {
            // The status starts as Completed. A null answer means nothing has to be reported and
            // startup may go on.
            var (status, answer) = (GlobalResultStatus.Completed, (string)null);
            try
            {
                // A parse error is rethrown so the catch below reports its message with the Failed
                // status.
                if (CmdArguments.ParseError != null) throw CmdArguments.ParseError;
                if (CmdArguments.Verb != null)
                {
                    // When the license check fails, this returns true without an answer, so
                    // nothing is reported here and the program ends.
                    if (!ScraperForm.LicenseAllows()) return true;
                    answer = GetVerbAnswer(CmdArguments.Verb);
                }
                else SetCommandLineProxies();
            }
            catch (Exception ex)
            {
                (status, answer) = (GlobalResultStatus.Failed, ex.Message);
            }
            // Only a run with no verb and no error leaves the answer null. For example, a readable
            // proxies file lets startup continue.
            if (answer == null) return false;
            // A parent gets the status and the text; without a parent, the text alone is shown in
            // a message box.
            if (CmdArguments.ParentService != null) CmdArguments.ParentService.TrySetResult(status, answer);
            else MessageBox.Show(answer);
            return true;
        }

        private static string GetVerbAnswer(string verb)
        {
            var version = typeof(Program).Assembly.GetName().Version.ToString();
            switch (verb)
            {
                case Verbs.Help: return Usage;
                // The Version verb gives four lines: the program's assembly version, then the
                // CefSharp, CEF and Chromium versions.
                case Verbs.Version: return $"{version}{Environment.NewLine}CefSharp {Cef.CefSharpVersion}{Environment.NewLine}CEF {Cef.CefVersion}{Environment.NewLine}Chromium {Cef.ChromiumVersion}";
                case Verbs.CefVersion: return Cef.CefVersion;
                case Verbs.CefSharpVersion: return Cef.CefSharpVersion;
                case Verbs.ChromiumVersion: return Cef.ChromiumVersion;
                case Verbs.HeliumVersion: return version;
                // AnswerCommandLine catches this and reports the message with the Failed status.
                default: throw new Exception($"Unknown verb \"{verb}\". Type \"hsc --help\" for usage.");
            }
        }

        /// <summary>
        /// The usage text is rebuilt on each read, joined with the platform newline.
        /// </summary>
        private static string Usage => string.Join(Environment.NewLine,
            "Usage: <project>.hss[?--switch=value&name=value...]",
            "       <project name>  (the project of that name in the projects folder)",
            "       " + string.Join(" | ", Verbs.Help, Verbs.Version, Verbs.CefVersion, Verbs.CefSharpVersion, Verbs.ChromiumVersion, Verbs.HeliumVersion),
            "Switches (a link with a query, or a parent's arguments <project>.hss [--switch[=value]...] [name=value...], run a global):",
            "  --global=<name>: the global to run (Main)",
            "  --edit: open the project without running",
            "  --hidden: keep the main window hidden while the global runs",
            "  --open-unsafe-project: open a project that comes from another location without asking (not from a link)",
            "  --browsers=<count>: the number of browsers, in place of the user's setting",
            "  --proxies=<file>: proxies, one a line: address:port or address:port:user:password",
            "  --proxy=<proxy>: one more proxy",
            "  --log-severity=<Trace|Info|Warn|Error|Fatal|Output>: the least severity of the log lines a parent gets (Info)",
            "  --incognito, --split-cache: how the browser engine keeps its data",
            "  --service-id=<id>: run as a node service instead of opening the main window",
            "Any other name=value is an argument of the project's code (Core.GetArgument).");

        /// <summary>
        /// The proxies of the --proxies file and of --proxy take the place of the user's list while
        /// the program runs.
        /// </summary>
        private static void SetCommandLineProxies()
        {
            var lines = (CmdArguments.Proxies.Value == null ? new string[0] : System.IO.File.ReadAllLines(CmdArguments.Proxies.Value))
                .Concat(new[] { CmdArguments.Proxy.Value }).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            // With no lines, the user's list stays as it is. A malformed line throws during
            // ToList, before the assignment, so the list is not changed.
            if (lines.Count > 0) ProxySettings.Current.Proxies = lines.Select(ParseProxy).ToList();
        }

        /// <summary>A proxy of the user's list or the command line: address:port or address:port:user:password.</summary>
        internal static ProxyInfo ParseProxy(string line)
        {
            var parts = line.Trim().Split(':');
            // The && binds tighter than ||, so a line fails on a part count other than 2 or 4, or
            // on a non-integer port. For example, "host:80:user" has three parts and is rejected,
            // and so is "host:http". A password that contains a colon adds parts and is rejected
            // too.
            if (parts.Length != 2 && parts.Length != 4 || !int.TryParse(parts[1], out _))
                throw new FormatException($"\"{line}\" is not a proxy: address:port or address:port:user:password.");
            // For the two-part form, ElementAtOrDefault passes null for the user and the password.
            return ProxyInfo.Parse(parts[0], parts[1], parts.ElementAtOrDefault(2), parts.ElementAtOrDefault(3));
        }

        private static long MeasureExecutionTime(Action action)
        {
            var watch = new Stopwatch();
            watch.Start();
            action();
            watch.Stop();
            return watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// The first flag decides whether the license is registered. The second decides whether the
        /// elapsed time is written to the console, labelled SetLicense when nothing was registered.
        /// </summary>
        public static void RegisterNewtonsoftLicense(bool registerLicense, bool log)
        {
            long elapsed = MeasureExecutionTime(() =>
            {
                if (registerLicense)
                    License.RegisterLicense("<NEWTONSOFT_JSON_SCHEMA_LICENSE_KEY>");
            });

            if (log)
                Console.WriteLine($"{(registerLicense ? "RegisterLicense" : "SetLicense")} took {elapsed} milliseconds.");
        }
        public static InitCefSettings LoadCefInitSettings()
        {
            // Split cache is on if either the user's setting or the switch asks for it; incognito
            // comes only from the switch.
            return new InitCefSettings(false, UserSettings.Current.BrowserCreationDelay)
            {
                OverrideChromeVersion = UserSettings.Current.OverrideChromeVersion,
                SplitCache = UserSettings.Current.SplitCache || CmdArguments.SplitCache.Value,
                Incognito = CmdArguments.Incognito.Value
            };
        }
        public static void RegisterNewtonsoftLicense()
        {
            // The switch has three values: true registers and logs, false logs the timing without
            // registering, and a missing value does neither.
            RegisterNewtonsoftLicense(CmdArguments.RegisterNewtonsoftLicense.Value == true, CmdArguments.RegisterNewtonsoftLicense.Value != null);
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A terminating exception kills the scraper's processes, tells the user and exits. A
            // non-terminating one is only logged. The cast gives null when the thrown object is
            // not an Exception.
            if (e.IsTerminating)
            {
                SimpleLog.Log(new Exception("TERMINATING CurrentDomain_UnhandledException", e.ExceptionObject as Exception));
                ScraperForm.KillProcesses();
                MessageBox.Show("An unhandled exception has occurred and the application will close.");
                Application.Exit();
            }
            else
                SimpleLog.Log(new Exception("NON-TERMINATING CurrentDomain_UnhandledException", e.ExceptionObject as Exception));
        }
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Any exception on the UI thread is treated as fatal, in the same way as a terminating
            // domain exception.
            SimpleLog.Log(new Exception("Application_ThreadException", e.Exception));
            ScraperForm.KillProcesses();
            MessageBox.Show("An unhandled exception has occurred and the application will close.");
            Application.Exit();
        }
    }
}
