/*
 * Builds, and reads back, one step that runs a chosen project script on the current page, passing
 * it an empty string literal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Runs one of the project's scripts in the current page.</summary>
    public class ScriptWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Script", (project, browser) => new ScriptWizard(project, browser));

        /// <summary>
        /// Only the listed script names can be chosen; nothing can be typed.
        /// </summary>
        private readonly ComboBox scriptComboBox = new ComboBox { Name = "scriptComboBox", DropDownStyle = ComboBoxStyle.DropDownList };

        public ScriptWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            // Script names are sorted alphabetically; with no scripts, nothing is selected and
            // CreateRegion returns a faulted task.
            scriptComboBox.Items.AddRange(project.Scripts.Select(s => s.Name).OrderBy(n => n).ToArray());
            if (scriptComboBox.Items.Count > 0) scriptComboBox.SelectedIndex = 0;
            AddPage(Page(new Label { Text = "Script to run:", AutoSize = true }, scriptComboBox), WizardNavigatorButton.Finish);
        }

        /// <summary>Script.Name holds the script's code; the call's last argument is the argument the script is given.</summary>
        public override Task<DoBlockRegion> CreateRegion() => scriptComboBox.SelectedItem is string name
            ? Task.FromResult(Region(Term.App("@Browser.RunScript", Term.Var("@Browser.Current"), Term.Var("Script." + name), Term.CreateLiteral(""))))
            : Task.FromException<DoBlockRegion>(new InvalidOperationException("Choose a script; the project has none yet."));

        /// <summary>
        /// Argument [1] is the Script.Name variable; ReadModuleMember returns the part after the
        /// module, which is the name shown in the box.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            scriptComboBox.SelectedItem = ReadCall(region.ReadDoBlock(), "@Browser.RunScript")[1].ReadModuleMember();
    }
}
