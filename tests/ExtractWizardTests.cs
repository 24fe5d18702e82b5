/*
 * Drives the Extract wizard of a global's editor through UI helpers from other test classes, then
 * checks the code and database table it produces. InExtractWizard puts one step in front of the
 * caller's steps: it adds a Name selector and chooses Extract, and all the steps then run inside
 * the Main editor. Grid and Rows read the wizard's column grid back as text, and ChooseSelectors
 * skips detection and picks selectors by their place in the list. One test finishes the wizard and
 * reopens it from the region it wrote. The other runs the page-dependent buttons into their error
 * boxes and shows that a clashing table name keeps the wizard open.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.Project;
using CefSharpShared;
using TreeLanguage.Core.Cache;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;
using static CefSharpScraper.UnitTests.WizardTests;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The Extract wizard of a global's editor: columns of selectors and gatherers extracted into a table.</summary>
    public class ExtractWizardTests
    {
        /// <summary>Opens the Main global of the Shop project in its editor, adds a second selector, Name, and chooses Extract.</summary>
        static void InExtractWizard(ScraperForm window, params Func<Action>[] steps) => InMainEditor(window, new[]
        {
            Then(() =>
            {
                // Name is added before Extract is chosen, so the wizard lists it next to the
                // project's Price selector, as the rows asserted later show.
                window.Project.Kinds.Add(new NamedKind("Name", "{\"css\":\"h2\"}"));
                Choose(Editor(window), "Extract");
            })
        }.Concat(steps).ToArray());

        /// <summary>
        /// The grid is found inside the private extractColumns field, and Single throws unless
        /// exactly one DataGridView is there.
        /// </summary>
        static DataGridView Grid(IWizard wizard) => Field<ExtractColumns>(wizard, "extractColumns").Controls.OfType<DataGridView>().Single();
        /// <summary>
        /// Button cells are left out and the other cell values are joined by spaces, so a row reads
        /// as column name, selector and gatherer, for example "name Name Text".
        /// </summary>
        static string[] Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Where(c => !(c is DataGridViewButtonCell)).Select(c => c.Value))).ToArray();

        /// <summary>Skips detection and takes the project's selectors, checked by their places in the list.</summary>
        static void ChooseSelectors(IWizard wizard, params int[] checkedOnes)
        {
            // Skipping detection is what fills the selector list; the indices checked next must
            // exist in it, or SetItemChecked throws.
            Press(wizard, "skipButton");
            foreach (var index in checkedOnes) Field<CheckedListBox>(wizard, "selectorsListBox").SetItemChecked(index, true);
            // Next moves on to the Gatherers page, which the caller asserts.
            Press(wizard, "nextButton");
        }

        [Fact]
        public void DoneExtractsSelectorsWithTheirGatherersIntoANewTableAndTheRegionReopensWithThem() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            InExtractWizard(window, Then(() =>
            {
                var editor = Editor(window);
                var wizard = editor.CurrentWizard;
                ChooseSelectors(wizard, 0, 1);
                var grid = Grid(wizard);
                Assert.Equal((int)ExtractWizardPage.Gatherers, wizard.CurrentPage);
                Assert.Equal(new[] { "name Name Text", "price Price Text" }, Rows(grid));
                // A choice in the grid's drop-down comes back as the gatherer's name.
                grid["gathererColumn", 0].Value = "Upper";
                grid["gathererColumn", 1].Value = "Title";
                // "Title" was assigned as a string, yet the cell holds a Gatherer object
                // afterwards.
                Assert.IsType<Gatherer>(grid["gathererColumn", 1].Value);
                // The column name "Price Tag" comes out in the generated code as priceTag.
                grid["columnNameColumn", 1].Value = "Price Tag";
                Field<ComboBox>(wizard, "tableComboBox").Text = "products";
                Press(wizard, "doneButton");
                // The whole extraction sits inside a #region named "Extract". Each column becomes
                // a block with its Select first and its gatherer second, and the table name comes
                // last.
                Assert.Equal("Main = { #region \"Extract\" { (@Action.Extract (name: { Select.Name; Text.Upper }, priceTag: { Select.Price; Gather.Title }) \"products\") } }",
                    window.Project.AssignmentElements.Single(a => a.Name == "Main").Code);
                // Done also creates the table in the project's database, as a list whose item
                // members follow the column order.
                var table = (UniversalListType)window.Project.Database.TryGetValue("products").Value.UniversalType;
                Assert.Equal(new[] { "name", "priceTag" }, ((UniversalObjectType)table.ItemType).Members.Select(m => m.Name));

                var box = editor.Controls.OfType<TextBox>().Single();
                box.SelectionStart = box.Text.IndexOf("#region");
                // OnDoubleClick is protected, so it is raised through reflection with the caret on
                // the region. This reopens the wizard with the values read back from the code.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                Assert.Equal((int)ExtractWizardPage.Gatherers, editor.CurrentWizard.CurrentPage);
                Assert.Equal("products", Field<ComboBox>(editor.CurrentWizard, "tableComboBox").Text);
                Assert.Equal(new[] { "name Name Upper", "priceTag Price Title" }, Rows(Grid(editor.CurrentWizard)));
                Menu(window, "File", "Save");
            }));
        });

        [Fact]
        public void DetectingAListAndPreviewingNeedThePageAndTheWizardGoesOnWithTheProjectsSelectors() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // The wizard is captured in the first step because the later steps run only after the
            // message boxes have been answered.
            IWizard wizard = null;
            InExtractWizard(window,
                Then(() =>
                {
                    wizard = Editor(window).CurrentWizard;
                    // The tests have no browser engine, so detecting a list raises the
                    // NoBrowserEngineException message, which the next step dismisses.
                    Field<WinForms.BigButton>(wizard, "selectListButton").PerformClick();
                }),
                OnMessageBox(NoBrowserEngineException.Text, "OK"),
                Then(() =>
                {
                    // After the error the wizard is still on the DetectList page.
                    Assert.Equal((int)ExtractWizardPage.DetectList, wizard.CurrentPage);
                    // Only index 1 is checked, and the generated code shows it is Price.
                    ChooseSelectors(wizard, 1);
                    // OnCellContentClick is protected and is invoked through reflection on row 0's
                    // preview cell; previewing also needs the page, so a second error box follows.
                    typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(Grid(wizard), new object[] { new DataGridViewCellEventArgs(Grid(wizard).Columns["previewSelectorColumn"].Index, 0) });
                }),
                OnMessageBox(NoBrowserEngineException.Text, "OK"),
                Then(() =>
                {
                    // "items" already exists in the Shop database with other columns, so Done
                    // shows a message and keeps the same wizard open, as checked below.
                    Field<ComboBox>(wizard, "tableComboBox").Text = "items";
                    Press(wizard, "doneButton");
                }),
                OnMessageBox("The table items already exists with other columns.", "OK"),
                Then(() =>
                {
                    Assert.Same(wizard, Editor(window).CurrentWizard);
                    Field<ComboBox>(wizard, "tableComboBox").Text = "prices";
                    Press(wizard, "doneButton");
                    // With a new table name Done succeeds and the editor has no wizard any more.
                    Assert.Null(Editor(window).CurrentWizard);
                    // A gatherer left untouched comes out as Gather.Text.
                    Assert.Contains("(@Action.Extract (price: { Select.Price; Gather.Text }) \"prices\")", window.Project.AssignmentElements.Single(a => a.Name == "Main").Code);
                    Menu(window, "File", "Save");
                }));
        });
    }
}
