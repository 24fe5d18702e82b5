/*
 * Turns a multi-line list of URLs into one load step per line, and reads such a block back into
 * lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Loads each page of a list of URLs in turn: one load for each non-empty line.</summary>
    public class NavigateURLsWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Navigate URLs", (project, browser) => new NavigateURLsWizard(project, browser));

        /// <summary>
        /// WordWrap is off, so each visible line is exactly one URL.
        /// </summary>
        private readonly TextBox urlsTextBox = new TextBox { Name = "urlsTextBox", Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

        public NavigateURLsWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage(Page(new Label { Text = "URLs of the pages to load, one on each line:", AutoSize = true }, urlsTextBox), WizardNavigatorButton.Finish);
        }

        /// <summary>
        /// Lines are trimmed and blank ones dropped; for example, "a", "" and " b " give two loads,
        /// of "a" and "b", in that order.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(urlsTextBox.Lines.Select(line => line.Trim()).Where(url => url.Length > 0)
                .Select(url => (ILambdaTerm)Term.App("@Browser.JustLoad", Term.CreateLiteral(url))).ToArray()));

        /// <summary>
        /// Every item in the block must be a term holding a load call; dropped blank lines don't
        /// come back.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            urlsTextBox.Lines = region.Items.Select(item => ReadCall(((ITermDoBlockItem)item).Term, "@Browser.JustLoad")[0].ReadLiteral<string>()).ToArray();
    }
}
