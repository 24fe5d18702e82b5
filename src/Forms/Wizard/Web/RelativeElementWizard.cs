using System.Threading.Tasks;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>
    /// Moves to the elements of a selector: the do-block goes on from each of them, written as the
    /// selector's global Select.Name (as the extract generation writes a selector).
    /// </summary>
    public class RelativeElementWizard : SelectorWizard
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Relative Element", (project, browser) => new RelativeElementWizard(project, browser));

        public RelativeElementWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage("Selector of the elements to work from:");
        }

        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.Var(KindDatabase.MODULE_NAME + "." + Kind)));

        public override void Parse(DoBlockRegion region) =>
            kindSelector.SelectedKind = region.ReadDoBlock().ReadModuleMember();
    }
}
