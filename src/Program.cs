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

namespace CefSharpScraper
{
    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            CmdArguments.Initialize(args);
            
            // Logging and both crash handlers are set up before any browser or proxy work, so
            // failures during those steps still get recorded.
            SimpleLog.SetLogFile(System.IO.Path.Combine(Globals.HeliumFolder, "Logs"));
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.ThreadException += Application_ThreadException;

            ScrapingBrowser.InitializeCef(LoadCefInitSettings());
            // The split-cache flag from the command line reaches the proxy manager directly, while
            // the browser settings above also honour the user setting.
            ProxyManager.Initialize(CmdArguments.SplitCache.Value);

            // A service id of zero means interactive mode with splash screen and main form; any
            // other value runs the licensed background service.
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

                if (Authenticator.CanContinue())
                    Server.Main.Run().Wait();
            }
        }

        private static long MeasureExecutionTime(Action action)
        {
            var watch = new Stopwatch();
            watch.Start();
            action();
            watch.Stop();
            return watch.ElapsedMilliseconds;
        }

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
            return new InitCefSettings(false, UserSettings.Current.BrowserCreationDelay)
            {
                OverrideChromeVersion = UserSettings.Current.OverrideChromeVersion,
                SplitCache = UserSettings.Current.SplitCache || CmdArguments.SplitCache.Value,
                Incognito = CmdArguments.Incognito.Value
            };
        }
        public static void RegisterNewtonsoftLicense()
        {
            // An absent argument is null: no registration and no timing output. False only logs
            // the timing; true registers the license and logs.
            RegisterNewtonsoftLicense(CmdArguments.RegisterNewtonsoftLicense.Value == true, CmdArguments.RegisterNewtonsoftLicense.Value != null);
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Non-terminating exceptions are only logged and the app keeps running.
            if (e.IsTerminating)
            {
                // The exception object may not derive from Exception, in which case the inner
                // exception is null.
                SimpleLog.Log(new Exception("TERMINATING CurrentDomain_UnhandledException", e.ExceptionObject as Exception));
                // Browser child processes are stopped before the message box so they do not
                // outlive the app.
                ScraperForm.KillProcesses();
                MessageBox.Show("An unhandled exception has occurred and the application will close.");
                Application.Exit();
            }
            else
                SimpleLog.Log(new Exception("NON-TERMINATING CurrentDomain_UnhandledException", e.ExceptionObject as Exception));
        }
        /// <summary>
        /// Any UI-thread exception is treated as fatal: logged, processes killed, then the app
        /// exits.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            SimpleLog.Log(new Exception("Application_ThreadException", e.Exception));
            ScraperForm.KillProcesses();
            MessageBox.Show("An unhandled exception has occurred and the application will close.");
            Application.Exit();
        }
    }
}
