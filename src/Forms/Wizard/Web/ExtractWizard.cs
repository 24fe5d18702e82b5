/*
 * Runs a multi-page wizard that writes one @Action.Extract step. There are two routes: detect a
 * list in the browser, name the selectors made from its fields and then pick gatherers; or skip
 * detection, tick existing selectors and then pick gatherers. DetectedFields holds the last
 * detection, which the Yes button and OnNext both read. Finishing checks the table name, makes the
 * column names unique and creates the table or checks it against the columns. Parse refills the
 * last page directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.KindGeneration;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using CefSharpScraper.TextManipulation;
using CefSharpShared;
using LambdaGUI.Lambda;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using Utilities;
using WinForms;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>The pages of the Extract wizard, in their order.</summary>
    public enum ExtractWizardPage
    {
        /// <summary>
        /// The values are page indices passed to ShowPage, so their order must match the order of
        /// the AddPage calls in the constructor.
        /// </summary>
        DetectList,
        Detected,
        SelectorNames,
        Selectors,
        Gatherers
    }
}

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>
    /// Extracts columns into a table of the project: each column gathers from the elements of a
    /// selector, which comes from a list detected in the page or from the project's selectors.
    /// </summary>
    public class ExtractWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Extract", (project, browser) => new ExtractWizard(project, browser));

        private readonly BigButton selectListButton = new BigButton { Name = "selectListButton", Text = "Detect List" };
        private readonly Label detectedLabel = new Label { Height = 36 };
        private readonly TaskButton yesRowKindsButton = new TaskButton { Name = "yesRowKindsButton", Text = "Yes, extract these fields" };
        private readonly TaskButton noRowKindsButton = new TaskButton { Name = "noRowKindsButton", Text = "No, detect again" };
        private readonly GeneratedExtractColumns generatedExtractColumns = new GeneratedExtractColumns { Name = "generatedExtractColumns", Dock = DockStyle.Fill };
        private readonly CheckedListBox selectorsListBox = new CheckedListBox { Name = "selectorsListBox", CheckOnClick = true, Dock = DockStyle.Fill };
        private readonly ComboBox tableComboBox = new ComboBox { Name = "tableComboBox" };
        private readonly ExtractColumns extractColumns;
        /// <summary>The gatherers and text gatherers a column can use; new columns use the first, Text when there is one.</summary>
        private readonly List<object> Gatherers;
        private List<GeneratorResult> DetectedFields;

        public ExtractWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            // OrderBy on a bool puts false first, so the Text extractor, when visible, leads the
            // list; text gatherers follow all the extractors.
            Gatherers = project.Extractors.Where(g => g.Visible).OrderBy(g => g.Name != BuiltInExtractorNames.Text.Name()).Cast<object>()
                .Concat(project.TextGatherers.Where(g => g.Visible)).ToList();
            // The grid gets this same list, so its combo items and Parse's lookup by code name
            // agree.
            extractColumns = new ExtractColumns(browser, Gatherers) { Name = "extractColumns", Dock = DockStyle.Fill };
            selectorsListBox.Items.AddRange(project.Kinds.OrderBy(k => k.Name).Select(k => k.Name).ToArray());
            // The table box is left editable, so a new table name can be typed as well as an
            // existing one picked.
            tableComboBox.Items.AddRange(project.Database.Select(t => t.Name).ToArray());
            selectListButton.Click += SelectListButton_Click;
            yesRowKindsButton.Click += (s, e) =>
            {
                // Only the suggested selector names are used here; the fields themselves are read
                // again in OnNext.
                generatedExtractColumns.Names = GeneratorData.CreateMembers(project, DetectedFields).Select(m => m.Kind.Name).ToList();
                ShowPage((int)ExtractWizardPage.SelectorNames);
            };
            // This returns to the first page; DetectedFields is replaced on the next detection.
            noRowKindsButton.Click += (s, e) => ShowPage((int)ExtractWizardPage.DetectList);

            // The Skip button leads through OnSkip to the Selectors page, bypassing detection.
            AddPage(Page(new Label { Text = "Select an item of a list in the browser, then detect the list. Or skip to extract with the project's selectors.", Height = 48 }, selectListButton), WizardNavigatorButton.Skip);
            // No navigator buttons are shown: only Yes or No moves on from this page.
            AddPage(Page(detectedLabel, yesRowKindsButton, noRowKindsButton), WizardNavigatorButton.None);
            AddPage(Page(new Label { Text = "Names of the selectors to create for the fields:", Height = 36 }, generatedExtractColumns), WizardNavigatorButton.Next);
            AddPage(Page(new Label { Text = "Selectors to extract from:", AutoSize = true }, selectorsListBox), WizardNavigatorButton.Next);
            AddPage(Page(new Label { Text = "Table to extract into:", AutoSize = true }, tableComboBox, new Label { Text = "Columns to extract:", AutoSize = true }, extractColumns), WizardNavigatorButton.Finish);
        }

        /// <summary>Detects the fields of the list selected in the browser.</summary>
        private async void SelectListButton_Click(object sender, EventArgs e)
        {
            try
            {
                // If detection fails, the message is shown and the wizard stays on the current
                // page.
                DetectedFields = await GeneratorData.GenerateFromSelection(Browser.Recorder.ScrapingBrowser, RecordedElement.SCRIPT_TIMEOUT);
                detectedLabel.Text = $"{DetectedFields.Count} fields were detected in each item of the list. Extract them?";
                ShowPage((int)ExtractWizardPage.Detected);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        protected override void OnSkip() => ShowPage((int)ExtractWizardPage.Selectors);

        protected override void OnNext()
        {
            // OnNext is reached from the two pages with a Next button. This branch handles
            // SelectorNames; the other branches handle Selectors.
            if (CurrentPage == (int)ExtractWizardPage.SelectorNames)
            {
                // The selectors are made with the names as given; each column is named after its selector.
                var members = GeneratorData.AddKinds(DetectedFields.Zip(generatedExtractColumns.Names, (field, name) => new GeneratorResult(field.Kind, name)), Project);
                // Zip pairs fields and names by position; the names grid can't add or remove rows,
                // so the counts match.
                ShowColumns(members.Select(m => (m.MemberName, m.Kind)));
            }
            else if (selectorsListBox.CheckedItems.Count == 0)
                MessageBox.Show("Choose the selectors to extract from.");
            else
                ShowColumns(selectorsListBox.CheckedItems.Cast<string>().Select(name => (GeneratorData.MakeName(name, true), FindSelector(name))));
        }

        private void ShowColumns(IEnumerable<(string name, NamedKind selector)> columns)
        {
            // Every column starts with the first gatherer in the list, which is Text when it is
            // visible.
            extractColumns.Columns = columns.Select(c => ExtractColumnInfo.Gatherer(c.name, c.selector, AsUnion(Gatherers.FirstOrDefault()), false)).ToList();
            ShowPage((int)ExtractWizardPage.Gatherers);
        }

        /// <summary>
        /// Names are matched exactly; a selector removed from the project since the wizard was
        /// filled raises an ArgumentException.
        /// </summary>
        private NamedKind FindSelector(string name) => Project.Kinds.FirstOrDefault(k => k.Name == name) ?? throw new ArgumentException($"There is no selector named {name}.");

        /// <summary>
        /// A text gatherer becomes the Error side; anything else is cast to Gatherer and becomes
        /// the Unit side, matching how ExtractColumns reads its cells.
        /// </summary>
        private static IUnion<Gatherer, TextGatherer> AsUnion(object gatherer) => gatherer is TextGatherer text
            ? Union.Error<Gatherer, TextGatherer>(text) : Union.Unit<Gatherer, TextGatherer>((Gatherer)gatherer);

        /// <summary>The name of a gatherer in the code: Gather.Name, or Text.Name for a text gatherer.</summary>
        private static string VariableOf(IUnion<Gatherer, TextGatherer> gatherer) => gatherer.HasValue
            ? ExtractorDatabase.MODULE_NAME + "." + gatherer.Value.Name : TextGathererDatabase.MODULE_NAME + "." + gatherer.Error.Name;

        /// <summary>
        /// (@Action.Extract (column: { Select.Selector; Gather.Gatherer }, ...) "Table"): each column
        /// gathers from the elements of its selector. The table is created here, with a text column
        /// for each column, when the project has none of that name.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion()
        {
            // The table name is trimmed, so a name of spaces only counts as empty.
            var table = tableComboBox.Text.Trim();
            if (table.Length == 0) throw new InvalidOperationException("Enter the name of the table to extract into.");
            // One set is shared across all columns, so MakeUniqueParameterName can keep repeated
            // column names from colliding.
            var names = new HashSet<string>();
            // Reading Columns throws if any row lacks a gatherer; ToList runs that check before
            // the count is tested.
            var columns = extractColumns.Columns.Select(c => (name: GeneratorData.MakeUniqueParameterName(c.ColumnName, names), data: c.Data.Value)).ToList();
            if (columns.Count == 0) throw new InvalidOperationException("Choose the selectors to extract from.");
            // The table's type is a list of objects with one string member per column, in column
            // order.
            var type = new UniversalListType(new UniversalObjectType(columns.Select(c => new UniversalObjectMember(c.name, UniversalSimpleType.String)).ToCountable()));
            // An empty result is taken to mean the table already exists with other columns, so the
            // wizard stops rather than writing a mismatched extract.
            if (!LambdaDatabase.GetOrAdd(Project.Database, table, type, true).HasValue)
                throw new InvalidOperationException($"The table {table} already exists with other columns.");
            // Each column becomes name: { Select.Selector; Gather.Name or Text.Name }, and the
            // table name is the second argument.
            return Task.FromResult(Region(Term.App("@Action.Extract",
                Term.CreateStruct(columns.Select(c => Term.CreateStructMember(Term.CreateParameter(c.name), Term.CreateDoBlock(
                    Term.CreateDoBlockItem(Term.Var(KindDatabase.MODULE_NAME + "." + c.data.Selector.Name)),
                    Term.CreateDoBlockItem(Term.Var(VariableOf(c.data.Gatherer)))))).ToCountable()),
                Term.CreateLiteral(table))));
        }

        public override void Parse(DoBlockRegion region)
        {
            // extract[0] is the struct of columns, and extract[1] is the table literal.
            var extract = ReadCall(region.ReadDoBlock(), "@Action.Extract");
            tableComboBox.Text = extract[1].ReadLiteral<string>();
            extractColumns.Columns = extract[0].Children.Select(member =>
            {
                // Each member's Children[1] is the column's do-block: its first item names the
                // selector and its second names the gatherer variable.
                var block = member.Children[1];
                var gatherer = ((ITermDoBlockItem)block.Children[1]).Term.ReadVariable();
                return ExtractColumnInfo.Gatherer(member.Children[0].ReadParameter(), FindSelector(block.ReadDoBlock().ReadModuleMember()),
                    AsUnion(Gatherers.FirstOrDefault(g => VariableOf(AsUnion(g)) == gatherer)), false);
            }).ToList();
            // Parse skips straight to the last page, because the columns and table are already
            // filled.
            ShowPage((int)ExtractWizardPage.Gatherers);
        }
    }
}
