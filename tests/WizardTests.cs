/*
 * These tests open the Shop project and the editor of its Main global, then drive wizards through
 * the editor's wizard menu, the navigator's named buttons and controls found by name. Most of them
 * check the code stored in the project. UserSettings.Current.WizardGenerationMode decides whether
 * Done writes plain code or a region, expanded or collapsed. Double-clicking a region reopens its
 * wizard with the values read back from the code. One test reopens the saved file in a new
 * ScraperForm to show that the regions survive saving and loading.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.Forms.Wizard.Web;
using CefSharpScraper.Project;
using TreeLanguage.Core;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The wizards of a global's editor, driven through its wizard menu, their navigator and the code.</summary>
    public class WizardTests
    {
        /// <summary>Opens the Shop project and the editor of its Main global, then takes the steps.</summary>
        internal static void InMainEditor(ScraperForm window, params Func<Action>[] steps) => Drive(window, new[]
        {
            When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
            When(() => window.Project != null, () => DoubleClick(Ui.Nodes(Explorer(window).Nodes).Single(n => n.Parent?.Text == "Globals" && n.Text == "Main")))
        }.Concat(steps).ToArray());

        internal static AssignmentEditor Editor(Form window) => All<AssignmentEditor>(window).Single();
        /// <summary>
        /// The code box is the editor's only direct TextBox child; wizards are shown in its place.
        /// </summary>
        internal static TextBox Code(AssignmentEditor editor) => editor.Controls.OfType<TextBox>().Single();
        /// <summary>
        /// Reads the project's stored code rather than the text box, so asserts see only what a
        /// wizard has committed.
        /// </summary>
        internal static string Main(ScraperForm window) => window.Project.AssignmentElements.Single(a => a.Name == "Main").Code;
        internal static void Choose(AssignmentEditor editor, string wizard) => editor.WizardMenu.DropDownItems[wizard].PerformClick();
        /// <summary>
        /// All navigator buttons live in the ToolStrip named toolStrip1 and are found by item name.
        /// </summary>
        internal static ToolStripItem Button(IWizard wizard, string name) => ((ToolStrip)wizard.Navigator.Controls["toolStrip1"]).Items[name];
        internal static void Press(IWizard wizard, string name) => Button(wizard, name).PerformClick();
        /// <summary>
        /// Searches every descendant of the wizard and requires exactly one control with that name.
        /// </summary>
        internal static T Field<T>(IWizard wizard, string name) where T : Control => (T)((Control)wizard).Controls.Find(name, true).Single();

        /// <summary>Double-clicks the code where the text starts.</summary>
        static void DoubleClickCode(AssignmentEditor editor, string text)
        {
            var box = Code(editor);
            // The text must be present: IndexOf gives -1 otherwise, and a negative SelectionStart
            // throws.
            box.SelectionStart = box.Text.IndexOf(text);
            // Raises the protected OnDoubleClick through reflection with the caret already placed,
            // so the text at the caret decides which code is double-clicked.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Checks the full menu list and the navigator for Load Page, which has no Next or Skip.
        /// Cancelling disposes the wizard and leaves both the box and the stored code unchanged.
        /// </summary>
        [Fact]
        public void WizardMenuOpensAWizardWithItsNavigatorAndCancelLeavesTheCode() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            InMainEditor(window, Then(() =>
            {
                var editor = Editor(window);
                Assert.Equal(new[] { "Load Page", "Navigate URLs", "Fill Form", "Turn Pages", "Click", "Delay", "Extract", "Extract to Variable", "Relative Element", "Script", "Premades" },
                    editor.WizardMenu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                var browser = All<MainBrowser>(window).Single();
                // The browser has a single text box, the address bar; loading a URL there fills
                // the Load Page wizard's URL.
                All<TextBox>(browser).Single().Text = "https://shop.example/list";
                All<ToolStrip>(browser).Single().Items["goButton"].PerformClick();
                var code = Code(editor).Text;
                Choose(editor, "Load Page");
                var wizard = Assert.IsType<LoadPageWizard>(editor.CurrentWizard);
                // While a wizard is open it replaces the code box.
                Assert.True(wizard.Visible && wizard.Navigator.Visible && !Code(editor).Visible);
                Assert.Equal("https://shop.example/list", Field<TextBox>(wizard, "urlTextBox").Text);
                Assert.False(Button(wizard, "nextButton").Available || Button(wizard, "skipButton").Available);
                Assert.True(Button(wizard, "doneButton").Enabled);
                Field<TextBox>(wizard, "urlTextBox").Text = "https://shop.example/other";
                Press(wizard, "cancelButton");
                Assert.Null(editor.CurrentWizard);
                Assert.True(wizard.IsDisposed && Code(editor).Visible);
                Assert.Equal(code, Code(editor).Text);
                Assert.Equal(code, Main(window));
            }));
        });

        /// <summary>
        /// Unlocked mode writes plain code, so a 2.5 second delay becomes Wait 2500 in
        /// milliseconds. Expanded mode writes a region and Collapsed mode marks it collapsed.
        /// </summary>
        [Fact]
        public void DoneAddsPlainCodeOrARegionThatOpensAgainInItsWizardAfterSaving() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            InMainEditor(window, Then(() =>
            {
                var editor = Editor(window);
                UserSettings.Current.WizardGenerationMode = WizardGenerationMode.Unlocked;
                Choose(editor, "Delay");
                Field<NumericUpDown>(editor.CurrentWizard, "delayNumericUpDown").Value = 2.5m;
                Press(editor.CurrentWizard, "doneButton");
                Assert.Equal("Main = { (Action.Wait 2500) }", Main(window));

                UserSettings.Current.WizardGenerationMode = WizardGenerationMode.Expanded;
                Choose(editor, "Load Page");
                Field<TextBox>(editor.CurrentWizard, "urlTextBox").Text = "https://shop.example/?p=1";
                Press(editor.CurrentWizard, "doneButton");
                UserSettings.Current.WizardGenerationMode = WizardGenerationMode.Collapsed;
                Choose(editor, "Navigate URLs");
                // The blank line is dropped and the spaces around the second URL are trimmed,
                // giving one JustLoad per remaining URL.
                Field<TextBox>(editor.CurrentWizard, "urlsTextBox").Lines = new[] { "https://shop.example/a", "", " https://shop.example/b " };
                Press(editor.CurrentWizard, "doneButton");
                Assert.Null(editor.CurrentWizard);
                Assert.Equal("Main = { (Action.Wait 2500); #region \"Load Page\" { (@Browser.JustLoad \"https://shop.example/?p=1\") }; " +
                    "#region \"Navigate URLs\" collapsed { (@Browser.JustLoad \"https://shop.example/a\"); (@Browser.JustLoad \"https://shop.example/b\") } }", Main(window));
                Menu(window, "File", "Save");
            }));

            // A fresh window opens the saved Shop file, so the regions below are parsed back from
            // disk.
            var reopened = new ScraperForm();
            InMainEditor(reopened, Then(() =>
            {
                var editor = Editor(reopened);
                DoubleClickCode(editor, "#region \"Navigate URLs\"");
                Assert.Equal(new[] { "https://shop.example/a", "https://shop.example/b" }, Field<TextBox>(editor.CurrentWizard, "urlsTextBox").Lines);
                Press(editor.CurrentWizard, "cancelButton");
                // Plain code without a region does not open any wizard.
                DoubleClickCode(editor, "(Action.Wait");
                Assert.Null(editor.CurrentWizard);
                DoubleClickCode(editor, "\"Load Page\"");
                var url = Field<TextBox>(editor.CurrentWizard, "urlTextBox");
                Assert.Equal("https://shop.example/?p=1", url.Text);
                // Pressing Done rewrites the Load Page region, which now comes out collapsed,
                // matching the Collapsed mode set last.
                url.Text = "https://shop.example/?p=2";
                Press(editor.CurrentWizard, "doneButton");
                Assert.Contains("(Action.Wait 2500); #region \"Load Page\" collapsed { (@Browser.JustLoad \"https://shop.example/?p=2\") }; #region \"Navigate URLs\"", Main(reopened));
                Menu(reopened, "File", "Save");
            }));
        });

        /// <summary>
        /// The Script wizard preselects the project's Clean script. Adding a second script before
        /// reopening shows that the selection is read from the code.
        /// </summary>
        [Fact]
        public void ScriptWizardRunsAProjectScriptAndReadsItsNameBack() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            InMainEditor(window, Then(() =>
            {
                var editor = Editor(window);
                Choose(editor, "Script");
                Assert.Equal("Clean", Field<ComboBox>(editor.CurrentWizard, "scriptComboBox").SelectedItem);
                Press(editor.CurrentWizard, "doneButton");
                Assert.Equal("Main = { #region \"Script\" { (@Browser.RunScript @Browser.Current Script.Clean \"\") } }", Main(window));
                window.Project.Scripts.Add(new Script("Another", ""));
                DoubleClickCode(editor, "#region");
                Assert.Equal("Clean", Field<ComboBox>(editor.CurrentWizard, "scriptComboBox").SelectedItem);
                Menu(window, "File", "Save");
            }));
        });

        /// <summary>
        /// With no premades, the wizard shows a message and disables Done. The Globals node's
        /// Import Premade button opens the same wizard inside the window, and the last step waits
        /// until it is gone.
        /// </summary>
        [Fact]
        public void PremadesSayNoneAreAvailableFromTheWizardMenuAndTheExplorer() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            InMainEditor(window,
                Then(() =>
                {
                    var editor = Editor(window);
                    var code = Code(editor).Text;
                    Choose(editor, "Premades");
                    var wizard = Assert.IsType<PremadesWizard>(editor.CurrentWizard);
                    Assert.Contains(All<Label>(wizard), label => label.Text == "No premades are available.");
                    Assert.False(Button(wizard, "doneButton").Enabled);
                    Press(wizard, "cancelButton");
                    Assert.Equal(code, Main(window));
                    // Globals is a top-level explorer node whose Tag holds the EditableNode with
                    // its buttons.
                    var globals = ((WinForms.Nodes.EditableNode)Explorer(window).Nodes.Cast<TreeNode>().Single(n => n.Text == "Globals").Tag).NodeInfo;
                    globals.GetButtons().Single(b => b.Text == "Import Premade...").Click(globals);
                }),
                When(() => All<PremadesWizard>(window).Any(), () =>
                {
                    var wizard = All<PremadesWizard>(window).Single();
                    Assert.Contains(All<Label>(wizard), label => label.Text == "No premades are available.");
                    Press(wizard, "cancelButton");
                }),
                When(() => !All<PremadesWizard>(window).Any(), () => { }));
        });

        /// <summary>
        /// Each selector wizard defaults to Price, the project's only kind. Creating a selector
        /// from samples needs a browser engine, so the message box is dismissed and no kind is
        /// added.
        /// </summary>
        [Fact]
        public void SelectorWizardsActOnAChosenSelectorAndOpenAgainWithTheirValues() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // Declared outside the steps so the step after the message box can reach the same
            // editor.
            AssignmentEditor editor = null;
            InMainEditor(window,
                Then(() =>
                {
                    editor = Editor(window);
                    UserSettings.Current.WizardGenerationMode = WizardGenerationMode.Expanded;
                    Choose(editor, "Click");
                    Assert.Equal("Price", Field<ComboBox>(editor.CurrentWizard, "kindComboBox").SelectedItem);
                    var button = (WinForms.ButtonEx)Field<KindSelector>(editor.CurrentWizard, "kindSelector").Controls["newKindButton"];
                    Assert.Equal("Create Selector from Samples", button.Text);
                    button.PerformClick();
                }),
                OnMessageBox(CefSharpShared.NoBrowserEngineException.Text, "OK"),
                Then(() =>
                {
                    Assert.IsType<ClickWizard>(editor.CurrentWizard);
                    Assert.Equal(new[] { "Price" }, window.Project.Kinds.Select(k => k.Name));
                    Press(editor.CurrentWizard, "doneButton");
                    Choose(editor, "Fill Form");
                    Field<TextBox>(editor.CurrentWizard, "textTextBox").Text = "size \"M\"";
                    Press(editor.CurrentWizard, "doneButton");
                    // Turn Pages and Relative Element are accepted with their defaults.
                    foreach (var wizard in new[] { "Turn Pages", "Relative Element" })
                    {
                        Choose(editor, wizard);
                        Press(editor.CurrentWizard, "doneButton");
                    }
                    Choose(editor, "Extract to Variable");
                    Field<ComboBox>(editor.CurrentWizard, "gathererComboBox").SelectedItem = "Upper";
                    // The variable name "Unit cost" is written as unitCost in the code, as the
                    // assertion below shows.
                    Field<TextBox>(editor.CurrentWizard, "variableTextBox").Text = "Unit cost";
                    Press(editor.CurrentWizard, "doneButton");
                    const string price = "(@Browser.ValidateByKindName @Browser.Current \"Price\")";
                    Assert.Equal("Main = { #region \"Click\" { (@Browser.Click " + price + ") }; #region \"Fill Form\" { (@Browser.TypeText " + price + " \"size \\\"M\\\"\") }; " +
                        "#region \"Turn Pages\" { (@Browser.AdvanceAll (@Browser.Click " + price + ")) }; #region \"Relative Element\" { Select.Price }; " +
                        "#region \"Extract to Variable\" { (unitCost: (@Browser.Extract " + price + " \"Upper\")) } }", Main(window));

                    // A second kind makes the reopened selectors prove that they read Price from
                    // the code.
                    window.Project.Kinds.Add(new NamedKind("Another", "{}"));
                    // The names are quoted so the caret lands on the region header; a bare Click
                    // would first match @Browser.Click inside the code.
                    foreach (var wizard in new[] { "\"Click\"", "\"Fill Form\"", "\"Turn Pages\"", "\"Relative Element\"", "\"Extract to Variable\"" })
                    {
                        DoubleClickCode(editor, wizard);
                        Assert.Equal("Price", Field<KindSelector>(editor.CurrentWizard, "kindSelector").SelectedKind);
                        if (editor.CurrentWizard is FillFormWizard)
                            Assert.Equal("size \"M\"", Field<TextBox>(editor.CurrentWizard, "textTextBox").Text);
                        // Gatherer and variable are checked together as one string, so both read
                        // back from the code.
                        if (editor.CurrentWizard is ExtractToVariableWizard)
                            Assert.Equal("Upper unitCost", Field<ComboBox>(editor.CurrentWizard, "gathererComboBox").SelectedItem + " " + Field<TextBox>(editor.CurrentWizard, "variableTextBox").Text);
                        Press(editor.CurrentWizard, "cancelButton");
                    }
                    Menu(window, "File", "Save");
                }));
        });
    }
}
