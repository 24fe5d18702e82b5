using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Picks a premade to import as a global (from the explorer) or to add to a global (from the
    /// wizard menu). No premades ship with this build, so the wizard says so and ends cancelled.
    /// </summary>
    public class PremadesWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Premades", (project, browser) => new PremadesWizard(project, browser, new CancellationTokenSource(), false));

        private readonly TaskCompletionSource<bool> Finished = new TaskCompletionSource<bool>();

        public PremadesWizard(ScraperProject project, MainBrowser browser, CancellationTokenSource cancellation, bool importing) : base(FactoryInstance, project, browser)
        {
            Navigator.CancelClicked += (s, e) => cancellation.Cancel();
            cancellation.Token.Register(() => Finished.TrySetCanceled());
            AddPage(new Label { Text = "No premades are available.", TextAlign = ContentAlignment.MiddleCenter }, WizardNavigatorButton.None);
        }

        /// <summary>Ends when a premade has been imported; cancelled when the user cancels the wizard.</summary>
        public Task CreateDoBlockItem() => Finished.Task;

        public override Task<DoBlockRegion> CreateRegion() => Task.FromException<DoBlockRegion>(new InvalidOperationException("No premades are available."));

        public override void Parse(DoBlockRegion region) => throw new InvalidOperationException("No premades are available.");
    }
}
