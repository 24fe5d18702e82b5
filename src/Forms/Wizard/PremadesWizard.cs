using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Picks a premade to import as a global. No premades ship with this build, so the panel says
    /// so and ends cancelled.
    /// </summary>
    public class PremadesWizard : Panel
    {
        private readonly TaskCompletionSource<bool> Finished = new TaskCompletionSource<bool>();

        public PremadesWizard(ScraperProject project, MainBrowser browser, CancellationTokenSource cancellation, bool importing)
        {
            var close = new Button { Text = "Close", Dock = DockStyle.Top };
            close.Click += (s, e) => cancellation.Cancel();
            cancellation.Token.Register(() => Finished.TrySetCanceled());
            Controls.Add(close);
            Controls.Add(new Label { Text = "No premades are available.", Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter });
        }

        /// <summary>Ends when a premade has been imported; cancelled when the user closes the panel.</summary>
        public Task CreateDoBlockItem() => Finished.Task;
    }
}
