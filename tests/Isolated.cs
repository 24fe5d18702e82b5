using System;
using System.IO;

// Isolated runs change process-wide environment variables, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CefSharpScraper.UnitTests
{
    /// <summary>
    /// Runs a test body in a new application domain whose user folders (home, application data)
    /// are a fresh temporary folder, so the program's static state starts from nothing.
    /// </summary>
    public static class Isolated
    {
        /// <summary>
        /// With no home given the installation is new, and the program's registry values, which Mono
        /// keeps in one place for the whole process, are cleared too. The body must capture nothing.
        /// </summary>
        public static void Run(Action body, string home = null)
        {
            var fresh = home == null;
            home = home ?? NewHome();
            var saved = (Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            var domain = AppDomain.CreateDomain("isolated-" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                if (fresh) domain.DoCallBack(ClearRegistry);
                domain.DoCallBack(new Body { Action = body }.Run);
                domain.DoCallBack(() => System.Windows.Forms.Application.UserAppDataRegistry.Flush());
                if (domain.GetData("failure") is string failure) throw new Exception(failure);
            }
            finally
            {
                // A domain left with a window's work half done may not unload; the run goes on
                // without waiting for it.
                var unload = new System.Threading.Thread(() => AppDomain.Unload(domain)) { IsBackground = true };
                unload.Start();
                unload.Join(TimeSpan.FromSeconds(20));
                Environment.SetEnvironmentVariable("HOME", saved.Item1);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved.Item2);
            }
        }

        /// <summary>Passes out what the body throws as text: Mono cannot carry every exception type between domains.</summary>
        [Serializable]
        class Body
        {
            public Action Action;

            public void Run()
            {
                try { Action(); }
                catch (Exception ex) { AppDomain.CurrentDomain.SetData("failure", ex.ToString()); }
            }
        }

        static void ClearRegistry()
        {
            var key = System.Windows.Forms.Application.UserAppDataRegistry;
            foreach (var name in key.GetValueNames()) key.DeleteValue(name);
            key.Flush();
        }

        public static string NewHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "cefsharpscraper-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }
    }
}
