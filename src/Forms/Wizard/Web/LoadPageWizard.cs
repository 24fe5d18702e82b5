/*
 * Builds, and reads back, one step that loads a single URL, which starts as the browser's current
 * address.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Loads a page: the browser's address, which the user may change.</summary>
    public class LoadPageWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Load Page", (project, browser) => new LoadPageWizard(project, browser));

        private readonly TextBox urlTextBox = new TextBox { Name = "urlTextBox" };

        public LoadPageWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            // The box is filled from the browser when the wizard opens; Parse later overwrites it
            // when an existing step is edited.
            urlTextBox.Text = browser.Address;
            AddPage(Page(new Label { Text = "URL of the page to load:", AutoSize = true }, urlTextBox), WizardNavigatorButton.Finish);
        }

        /// <summary>
        /// The URL is trimmed but not checked, so an empty box writes an empty literal.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.App("@Browser.JustLoad", Term.CreateLiteral(urlTextBox.Text.Trim()))));

        /// <summary>
        /// Only the first argument of the load call is read back.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            urlTextBox.Text = ReadCall(region.ReadDoBlock(), "@Browser.JustLoad")[0].ReadLiteral<string>();
    }
}
