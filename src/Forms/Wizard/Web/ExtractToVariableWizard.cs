/*
 * Builds one step that gathers a value from the first element of a chosen selector and binds it to
 * a named struct member. Parse takes that struct apart again. The gatherer list merges visible
 * extractors and visible text gatherers by name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.KindGeneration;
using CefSharpScraper.Project;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>
    /// Gathers a value from the first element of a selector in the current page and names it: a struct
    /// member (variable: value), as the extract generation names its values. A blank name is made from
    /// the selector's name.
    /// </summary>
    public class ExtractToVariableWizard : SelectorWizard
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Extract to Variable", (project, browser) => new ExtractToVariableWizard(project, browser));

        /// <summary>
        /// The box holds only names; extractors and text gatherers are listed together, sorted
        /// alphabetically.
        /// </summary>
        private readonly ComboBox gathererComboBox = new ComboBox { Name = "gathererComboBox", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox variableTextBox = new TextBox { Name = "variableTextBox" };

        public ExtractToVariableWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            gathererComboBox.Items.AddRange(project.Extractors.Where(g => g.Visible).Select(g => g.Name)
                .Concat(project.TextGatherers.Where(t => t.Visible).Select(t => t.Name)).OrderBy(n => n).ToArray());
            // IndexOf returns -1 when there is no "Text" entry, and Math.Max turns that into 0, so
            // the first name is chosen instead.
            if (gathererComboBox.Items.Count > 0) gathererComboBox.SelectedIndex = Math.Max(0, gathererComboBox.Items.IndexOf("Text"));
            AddPage("Selector of the element to gather from:",
                new Label { Text = "Gatherer:", AutoSize = true }, gathererComboBox,
                new Label { Text = "Variable name:", AutoSize = true }, variableTextBox);
        }

        /// <summary>
        /// The member name is the typed text when it isn't blank, or else the selector's name;
        /// either way it passes through MakeName. The gatherer is written by name as a string
        /// literal.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.CreateStruct(new[]
            {
                Term.CreateStructMember(Term.CreateParameter(GeneratorData.MakeName(variableTextBox.Text.Trim().Length > 0 ? variableTextBox.Text : Kind, true)),
                    Term.App("@Browser.Extract", Element(), Term.CreateLiteral((string)gathererComboBox.SelectedItem)))
            }.ToCountable())));

        public override void Parse(DoBlockRegion region)
        {
            // The block's first child is the struct member: Children[0] is its parameter name and
            // Children[1] is the extract call.
            var member = region.ReadDoBlock().Children[0];
            variableTextBox.Text = member.Children[0].ReadParameter();
            // The call's arguments are the Element() call on the selector and the gatherer name
            // literal, in that order.
            var arguments = ReadCall(member.Children[1], "@Browser.Extract");
            ReadElement(arguments[0]);
            gathererComboBox.SelectedItem = arguments[1].ReadLiteral<string>();
        }
    }
}
