/*
 * Builds and reads back a region with one do-block item, (@Browser.AdvanceAll (@Browser.Click
 * element)), where the element comes from the base class's selector page.
 */
using System.Threading.Tasks;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Turns the pages by clicking the next page link, a selector's first element, on each page.</summary>
    public class TurnPagesWizard : SelectorWizard
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Turn Pages", (project, browser) => new TurnPagesWizard(project, browser));

        public TurnPagesWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage("Selector of the next page link:");
        }

        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.App("@Browser.AdvanceAll", Term.App("@Browser.Click", Element()))));

        /// <summary>
        /// Must mirror CreateRegion. Any other shape makes ReadCall throw ArgumentException, and
        /// only the first argument of each call is read.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            ReadElement(ReadCall(ReadCall(region.ReadDoBlock(), "@Browser.AdvanceAll")[0], "@Browser.Click")[0]);
    }
}
