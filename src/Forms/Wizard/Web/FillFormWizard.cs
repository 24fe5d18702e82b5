/*
 * Builds, and reads back, one step that types fixed text into the first element of the chosen
 * selector, a form field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Types a text into the first element of a selector in the current page, a field of a form.</summary>
    public class FillFormWizard : SelectorWizard
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Fill Form", (project, browser) => new FillFormWizard(project, browser));

        /// <summary>
        /// The text is stored exactly as typed, without trimming, so leading and trailing spaces
        /// are typed too.
        /// </summary>
        private readonly TextBox textTextBox = new TextBox { Name = "textTextBox" };

        public FillFormWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage("Selector of the field to fill:", new Label { Text = "Text to type into it:", AutoSize = true }, textTextBox);
        }

        /// <summary>
        /// The call's arguments are the Element() call on the chosen selector and the text literal;
        /// with no selector chosen, Element() throws.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.App("@Browser.TypeText", Element(), Term.CreateLiteral(textTextBox.Text))));

        public override void Parse(DoBlockRegion region)
        {
            // The arguments are read in the order CreateRegion writes them: the element first,
            // then the text.
            IReadOnlyList<ICodedElement> arguments = ReadCall(region.ReadDoBlock(), "@Browser.TypeText");
            ReadElement(arguments[0]);
            textTextBox.Text = arguments[1].ReadLiteral<string>();
        }
    }
}
