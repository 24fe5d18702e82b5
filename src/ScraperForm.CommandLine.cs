using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Server;
using LambdaGUI.Lambda;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper
{
    /// <summary>The main window's start with the project, and the run, that the command line gives.</summary>
    public partial class ScraperForm
    {
        private bool RunsHidden = CmdArguments.AutoRun && CmdArguments.Hidden.Value;

        /// <summary>The project's log, and the parent's when a parent started the program.</summary>
        private IGlobalLogger RunLog => CmdArguments.ParentService == null ? (IGlobalLogger)Project.Log
            : new CombinedLogger(Project.Log, new ParentServiceLogger(CmdArguments.ParentService, CmdArguments.LogSeverity.Value));

        /// <summary>The window is made (and loaded) as it is shown, then hidden again while a hidden run runs.</summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            if (value && RunsHidden) base.SetVisibleCore(false);
        }

        /// <summary>Opens the project that the command line names and runs its global when it says so.</summary>
        private async Task StartFromCommandLine()
        {
            if (CmdArguments.FileName == null) return;
            await UILoadProject(CmdArguments.FileName, true, CmdArguments.OpenUnsafeProject.Value);
            if (Project != null && CmdArguments.AutoRun) await RunGlobal(CmdArguments.Global.Value);
            if (!RunsHidden) return;
            RunsHidden = false;
            Show();
        }

        /// <summary>Runs the global as its editor's Run does; the run's end is shown, logged and told to the parent.</summary>
        private async Task RunGlobal(string name)
        {
            var status = GlobalResultStatus.Failed;
            string message;
            try
            {
                var global = Project.AssignmentElements.FirstOrDefault(a => a.Name == name) ?? throw new ArgumentException($"The project has no global named '{name}'.");
                var context = await CreateEvaluationContext(Project, false);
                BrowserContext.LambdaEvaluator = new LambdaEvaluator(context, Runner.CancellationToken);
                var run = TypeEnvironment.PrepareToRun(context.Environment, global.Value, true);
                var result = await StackMonad.RunWithAsyncSupport(run.Thunk, context, Runner.CancellationToken);
                if (result.HasValue) status = GlobalResultStatus.Completed;
                message = result.HasValue ? "Done." : result.Error?.Message ?? "Stopped.";
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            var completed = status == GlobalResultStatus.Completed;
            RunLog.GlobalLog(completed ? LogType.Success : LogType.Error, completed ? "Run Succeeded" : "Run Failed", $"{name}: {message}");
            CmdArguments.ParentService?.TrySetResult(status, message);
            MessageBox.Show(message);
        }
    }
}
