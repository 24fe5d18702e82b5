/*
 * Builds, and reads back, one step that clicks the first element of the selector chosen on
 * SelectorWizard's page.
 */
using System.Threading.Tasks;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Clicks the first element of a selector in the current page.</summary>
    public class ClickWizard : SelectorWizard
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Click", (project, browser) => new ClickWizard(project, browser));

        public ClickWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage("Selector of the element to click:");
        }

        /// <summary>
        /// Element() throws when no selector is chosen, so the wizard can't finish without one.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.App("@Browser.Click", Element())));

        /// <summary>
        /// This reads only the shape that CreateRegion writes: the click call's first argument.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            ReadElement(ReadCall(region.ReadDoBlock(), "@Browser.Click")[0]);
    }
}
