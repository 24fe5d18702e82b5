using System;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>
    /// A wizard that acts on an element of one of the project's selectors, chosen in its kindSelector:
    /// the selector's first element in the current page, as in
    /// (@Browser.ValidateByKindName @Browser.Current "Name"), on which the browser built-ins chain.
    /// </summary>
    public abstract class SelectorWizard : WizardBase
    {
        protected readonly KindSelector kindSelector;

        protected SelectorWizard(IWizardFactory factory, ScraperProject project, MainBrowser browser) : base(factory, project, browser)
        {
            kindSelector = new KindSelector(project, browser);
        }

        /// <summary>The name of the chosen selector.</summary>
        protected string Kind => kindSelector.SelectedKind ?? throw new InvalidOperationException("Choose a selector, or create one from samples.");

        protected ILambdaTerm Element() =>
            Term.App("@Browser.ValidateByKindName", Term.Var("@Browser.Current"), Term.CreateLiteral(Kind));

        /// <summary>Chooses the selector of an element that Element wrote.</summary>
        protected void ReadElement(ICodedElement term) =>
            kindSelector.SelectedKind = ReadCall(term, "@Browser.ValidateByKindName")[1].ReadLiteral<string>();

        /// <summary>The wizard's one page: the selector, then the other inputs.</summary>
        protected void AddPage(string selectorText, params Control[] inputs) =>
            AddPage(Page(new Control[] { new Label { Text = selectorText, AutoSize = true }, kindSelector }.Concat(inputs).ToArray()), WizardNavigatorButton.Finish);
    }
}
