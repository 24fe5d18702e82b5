/*
 * Editors of project items shown in the main window. TextItemEditor holds the edited item, its
 * text box and a row of buttons. Edit loads an item through GetText. Apply passes the text to the
 * derived class, which builds a new item, puts it in the project in place of the old one and
 * returns it as the item edited from then on. The derived editors differ in how text maps to an
 * item: set members, globals compiled from code, queries with a parameter grid, and JSON schemas
 * handed to a callback. Table rows and text transformations have their own controls, which share
 * only the IEditor contract.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Data;
using CefSharpScraper.DataBinding;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.TextManipulation;
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Parsing;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Forms
{
    /// <summary>
    /// An editor of one project item as text: Apply puts the changed item in the project in place of
    /// the edited one.
    /// </summary>
    public abstract class TextItemEditor : UserControl, IEditor
    {
        protected readonly TextBoxBase TextBox;
        private readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        protected object Element { get; set; }

        protected TextItemEditor() : this(new TextBox
        {
            Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9)
        }) { }

        protected TextItemEditor(TextBoxBase textBox)
        {
            TextBox = textBox;
            Controls.Add(TextBox);
            // Buttons is added after the text box, so it docks first and takes the top, and the
            // text box fills the rest.
            Controls.Add(Buttons);
            // The result replaces Element, so each later Apply works on the item the previous
            // Apply put in the project; a null result makes every button do nothing.
            AddButton("Apply", () => Element = Apply(Element, TextBox.Text));
        }

        protected void AddButton(string text, Action action) => AddButton(text, () =>
        {
            action();
            // Wraps a synchronous action so that both kinds of button go through Act.
            return Task.CompletedTask;
        });

        protected void AddButton(string text, Func<Task> action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => Act(action);
            Buttons.Controls.Add(button);
        }

        /// <summary>Acts on the element edited, if any; a failure is shown.</summary>
        protected async void Act(Func<Task> action)
        {
            try
            {
                // With no element loaded the action is skipped; Act is async void, so any failure
                // must be caught here because nothing awaits it.
                if (Element != null) await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void Edit(object element)
        {
            // Element is set before the text, so the buttons act on the newly loaded item.
            Element = element;
            TextBox.Text = GetText(element);
        }

        protected abstract string GetText(object element);

        /// <summary>Puts the item made from the text in the project; gives the item edited from now on.</summary>
        protected abstract object Apply(object element, string text);
    }

    /// <summary>An editor of the items of one project set, as text.</summary>
    public abstract class SetItemEditor<T> : TextItemEditor where T : class
    {
        private readonly IEditableSet<T> Items;
        private readonly Func<T, string> ItemText;
        private readonly Func<T, string, T> Change;

        protected SetItemEditor(IEditableSet<T> items, Func<T, string> itemText, Func<T, string, T> change)
        {
            Items = items;
            ItemText = itemText;
            Change = change;
        }

        protected override string GetText(object element) => ItemText((T)element);
        protected override object Apply(object element, string text)
        {
            var changed = Change((T)element, text);
            // The old item is replaced by the new one, which is returned so that a further Apply
            // replaces it in turn.
            Items.Replace((T)element, changed);
            return changed;
        }
    }

    public class NamedKindEditor : SetItemEditor<NamedKind>
    {
        /// <summary>
        /// A kind's text is its JSON, and its name is kept.
        /// </summary>
        public NamedKindEditor(KindDatabase kinds) : base(kinds, kind => kind.Json, (kind, json) => new NamedKind(kind.Name, json)) { }
    }

    public class GathererEditor : SetItemEditor<Gatherer>
    {
        /// <summary>
        /// Only the code changes; the name, visibility and locked state are copied from the
        /// gatherer being edited.
        /// </summary>
        public GathererEditor(IEditableSet<Gatherer> gatherers, MainBrowser browser, DatabaseLog log)
            : base(gatherers, gatherer => gatherer.Code, (gatherer, code) => new Gatherer(gatherer.Name, code, gatherer.Visible, gatherer.Locked)) { }
    }

    public class MetaScriptEditor : SetItemEditor<Script>
    {
        /// <summary>
        /// Only the code changes; the script's name is kept.
        /// </summary>
        public MetaScriptEditor(ScriptDatabase scripts, MainBrowser browser, DatabaseLog log) : base(scripts, script => script.Code, (script, code) => new Script(script.Name, code)) { }
    }

    /// <summary>
    /// Edits the schema of a JSON or Ajax reader; the window closes once the reader is replaced. A
    /// JSON sample pasted in the editor can be turned into its schema.
    /// </summary>
    public class JsonSchemaEditor : TextItemEditor
    {
        private readonly Action<(object, string, string)> Replace;
        public JsonSchemaEditor(Action<(object, string, string)> replace) : base(new JSON.JsonEditor { WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) })
        {
            Replace = replace;
            // The sample in the text box is replaced by the schema inferred from it with default
            // inference settings; nothing in the project changes until Apply.
            AddButton("Schema from Sample", () => TextBox.Text = Utils.JsonSchemaInference.InferSchema(TextBox.Text, new Utils.JsonSchemaInferenceSettings()).ToString());
        }
        protected override string GetText(object element) => ((IJsonSchemaItem)element).Schema;
        protected override object Apply(object element, string text)
        {
            // The callback gets the item, its name and the new schema. The editor then closes its
            // window and returns null, so no later action runs on the old item.
            Replace((element, ((IJsonSchemaItem)element).Name, text));
            FindForm()?.Close();
            return null;
        }
    }

    /// <summary>
    /// Edits a global's code; Run runs it in a new context. A wizard of the wizard menu, or the one of
    /// the wizard region double-clicked, is shown in place of the code; its Done adds its code to the
    /// global (in place of the region), as plain code or as a region as the user settings say.
    /// </summary>
    public class AssignmentEditor : TextItemEditor
    {
        /// <summary>A hole of a do-block, as in { ? }: the first one is where a wizard's code goes.</summary>
        private static readonly Regex Hole = new Regex(@"(?<=[{;]\s*)\?(?=\s*[;}])");
        /// <summary>A selector's name in the code, as in Select.Next.</summary>
        private static readonly Regex SelectorToken = new Regex(KindDatabase.MODULE_NAME + @"\.(\w+)");

        public IMainForm MainForm { get; set; }
        public IEditorManager EditorManager { get; set; }
        public MainBrowser MainBrowser { get; set; }
        public ScraperProject Project { get; set; }
        public UILambdaRunner Runner { get; set; }
        public string[] ExcludedNamespaces { get; set; }
        public Func<bool, Task<ScraperContext>> CreateContext { get; set; }
        public ToolStripDropDownButton WizardMenu { get; } = new ToolStripDropDownButton("Wizards") { Name = "wizardMenu" };
        public IWizard CurrentWizard { get; private set; }
        /// <summary>The menu of the selector right-clicked in the code.</summary>
        public ContextMenuStrip TokenContextMenu { get; } = new ContextMenuStrip();
        private NamedKind TokenKind;

        public AssignmentEditor()
        {
            // Each wizard is created when its menu item is clicked, so Project and MainBrowser are
            // read at that moment rather than here.
            foreach (var factory in WizardFactory.All)
                WizardMenu.DropDownItems.Add(new ToolStripMenuItem(factory.Name, null, (s, e) => ShowWizard(factory.Create(Project, MainBrowser), null)) { Name = factory.Name });
            var strip = new ToolStrip { Name = "toolStrip1", Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            strip.Items.Add(WizardMenu);
            strip.Items.Add(new ToolStripButton("Run", null, (s, e) => Act(Run), "playPauseResumeButton"));
            // The strip is added last, so it docks above the buttons and the text box.
            Controls.Add(strip);
            TextBox.DoubleClick += (s, e) =>
            {
                var caret = TextBox.SelectionStart;
                try
                {
                    // A region matches when the caret lies anywhere from its first character to
                    // just past its last. When none matches, the default tuple is returned, and
                    // its Region is null.
                    var found = DoBlockRegion.Find(TextBox.Text).FirstOrDefault(r => caret >= r.Start && caret <= r.Start + r.Length);
                    if (found.Region == null) return;
                    // The wizard is chosen by the region's name, and the region's span is passed
                    // on so that Done replaces exactly that text.
                    var wizard = (WizardFactory.All.FirstOrDefault(f => f.Name == found.Region.Name) ?? throw new InvalidOperationException($"There is no wizard named {found.Region.Name}."))
                        .Create(Project, MainBrowser);
                    wizard.Parse(found.Region);
                    ShowWizard(wizard, (found.Start, found.Length));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
            TokenContextMenu.Items.Add("Preview Selector in Browser", null, (s, e) => Act(() => MainBrowser.SelectKind(TokenKind.Json, false)));
            // The selector is replaced by one of the same name whose JSON has the browser's
            // selection added.
            TokenContextMenu.Items.Add("Add Samples to Selector", null, (s, e) => Act(async () =>
                Project.Kinds.Replace(TokenKind, new NamedKind(TokenKind.Name, await MainBrowser.AddSelectionToKind(TokenKind.Json)))));
            TextBox.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var index = TextBox.GetCharIndexFromPosition(e.Location);
                var token = SelectorToken.Matches(TextBox.Text).Cast<Match>().FirstOrDefault(m => index >= m.Index && index <= m.Index + m.Length);
                // A token matches when the pointer's index falls within it or just past it. Group
                // 1 is the selector's name, which is looked up among the project's kinds.
                TokenKind = token == null ? null : Project.Kinds.FirstOrDefault(k => k.Name == token.Groups[1].Value);
                // The menu is shown only over a known selector, so TokenKind is not null whenever
                // one of its items is clicked.
                if (TokenKind != null) TokenContextMenu.Show(TextBox, e.Location);
            };
        }

        private async Task Run()
        {
            // The global runs in a fresh context, under the runner's cancellation token.
            var context = await CreateContext(false);
            var run = TypeEnvironment.PrepareToRun(context.Environment, ((IAssignmentElement)Element).Value, true);
            var result = await StackMonad.RunWithAsyncSupport(run.Thunk, context, Runner.CancellationToken);
            // Without a value the error's message is shown, or "Stopped." when there is no error
            // either.
            MessageBox.Show(result.HasValue ? "Done." : result.Error?.Message ?? "Stopped.");
        }

        protected override string GetText(object element) => ((IAssignmentElement)element).Code;
        protected override object Apply(object element, string text)
        {
            // A compile failure throws before Replace, so the project keeps the old global and Act
            // shows the error.
            var changed = LambdaCompiler.CompileAssignment(Project.Assignments.Generator, text);
            Project.Assignments.Replace((IAssignmentElement)element, changed);
            return changed;
        }

        /// <summary>Shows the wizard in place of the code until it is cancelled or done; done, its code replaces the span given, or goes in the global's do-block.</summary>
        private void ShowWizard(IWizard wizard, (int Start, int Length)? replaced)
        {
            // The wizard must be a Control; every other child, the strip included, is hidden while
            // the wizard is shown.
            var control = (Control)wizard;
            CurrentWizard = wizard;
            foreach (Control child in Controls) child.Visible = false;
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
            void Close()
            {
                CurrentWizard = null;
                Controls.Remove(control);
                wizard.Dispose();
                // All children are made visible again, and the wizard is disposed once it is
                // removed.
                foreach (Control child in Controls) child.Visible = true;
            }
            wizard.Navigator.CancelClicked += (s, e) => Close();
            wizard.Navigator.DoneClicked += async (s, e) =>
            {
                try
                {
                    var region = await wizard.CreateRegion();
                    var mode = UserSettings.Current.WizardGenerationMode;
                    // Unlocked gives the wizard's code as plain items; the other modes keep it as
                    // a region, collapsed or expanded as the mode says.
                    var code = mode == WizardGenerationMode.Unlocked ? region.ItemsCode : region.WithCollapsed(mode == WizardGenerationMode.Collapsed).Code;
                    var text = TextBox.Text;
                    var hole = Hole.Match(text);
                    var end = text.LastIndexOf('}');
                    var before = end < 0 ? "" : text.Substring(0, end).TrimEnd();
                    // The span of the double-clicked region comes first, then the first hole, then
                    // the end of the last block. For example, "{ a; ? }" and "{ a }" both become
                    // "{ a; CODE }", and "{ }" becomes "{ CODE }".
                    if (replaced is (int start, int length))
                        text = text.Remove(start, length).Insert(start, code);
                    else if (hole.Success)
                        text = text.Remove(hole.Index, 1).Insert(hole.Index, code);
                    else if (end >= 0)
                        text = before + (before.EndsWith("{") ? " " : "; ") + code + " " + text.Substring(end);
                    else
                        throw new InvalidOperationException("The global's code is not a do-block { ... }.");
                    // Apply runs before the text is updated and the wizard closed, so a compile
                    // failure leaves the wizard open with the message shown.
                    Element = Apply(Element, text);
                    TextBox.Text = text;
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
        }
    }

    /// <summary>Shows the attributes of a premade global; its code is changed through its wizard.</summary>
    public class PremadeEditor : TextItemEditor
    {
        public MainBrowser Browser { get; set; }
        public ScraperProject Project { get; set; }
        /// <summary>
        /// A premade global with no attributes shows an empty box, since ElseNull gives null.
        /// </summary>
        protected override string GetText(object element) => Project.GetPremadeAttributesJSON(((IAssignmentElement)element).Name).ElseNull();
        /// <summary>
        /// Throwing here makes Act show the message, and the project is left as it was.
        /// </summary>
        protected override object Apply(object element, string text) => throw new NotSupportedException("Premade globals are changed through their wizard.");
    }

    /// <summary>Edits the SQL of a query and its parameters (@name in the SQL), each with a type and a sample value.</summary>
    public class QueryEditor : TextItemEditor
    {
        private readonly DataGridView ParametersGrid = new DataGridView { Dock = DockStyle.Bottom, Height = 120 };
        public IMainForm MainForm { get; set; }
        public ISpecificDatabase Database { get; set; }
        public FunctionDatabase<QueryInputItem> QueryDatabase { get; set; }

        public QueryEditor()
        {
            ParametersGrid.Columns.Add("Name", "Parameter");
            ParametersGrid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Type", HeaderText = "Type", DataSource = Enum.GetNames(typeof(UniversalSimpleTypeKind)) });
            ParametersGrid.Columns.Add("Value", "Value");
            Controls.Add(ParametersGrid);
            // Results come from the query last applied, not from text in the box that has not been
            // applied.
            AddButton("Show Results", () => MainForm.ShowQuery(((QueryInputItem)Element).Query.ProduceQuery(Database)));
        }

        protected override string GetText(object element)
        {
            var query = ((QueryInputItem)element).Query;
            ParametersGrid.Rows.Clear();
            // The grid is refilled from the item on each load, with one row per argument holding
            // its name, type and sample text.
            foreach (var argument in query.Arguments) ParametersGrid.Rows.Add(argument.Name, argument.Type.ToString(), argument.UserText);
            return query.Template;
        }

        protected override object Apply(object element, string text)
        {
            var query = (QueryInputItem)element;
            // The grid's new row is skipped. An unset type becomes STRING and an unset value
            // becomes an empty string, while a type name that is not a member of the enum makes
            // Enum.Parse throw.
            var arguments = ParametersGrid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row => QueryArgument.Compile((string)row.Cells[0].Value,
                (UniversalSimpleTypeKind)Enum.Parse(typeof(UniversalSimpleTypeKind), (string)row.Cells[1].Value ?? nameof(UniversalSimpleTypeKind.STRING)), (string)row.Cells[2].Value ?? "")).ToCountable();
            var changed = QueryInputItem.Create(query.Name, Database, new SampleParameterizedQuery(text, arguments));
            // The old query is replaced in the query set, and the new one is returned so that
            // later Applies replace it.
            QueryDatabase.Replace(query, changed);
            return changed;
        }
    }

    /// <summary>The rows of a table, edited in place.</summary>
    public class TableNameEditor : UserControl, IEditor
    {
        private readonly RowsGrid Grid = new RowsGrid { Dock = DockStyle.Fill };
        private TableName Table;
        public IMainForm MainForm { get; set; }

        public TableNameEditor()
        {
            var query = new Button { Text = "Query", Dock = DockStyle.Top };
            // Backticks in the table name are doubled so that the name stays one quoted
            // identifier: a`b becomes `a``b`.
            query.Click += (s, e) => MainForm.ShowQuery("select * from `" + Table.Name.Replace("`", "``") + "`");
            // Mono's grid drops its own new row once the list adds it; the list's pending row is
            // shown as a plain last row instead, written once a cell of it is edited and made
            // again, after the grid is done, once it is written or dropped.
            Grid.AllowUserToAddRows = false;
            // The row index of each finished edit goes to EndNew; nothing happens when the bound
            // rows are not EditableBindingData.
            Grid.CellEndEdit += (s, e) => (Grid.DataSource as EditableBindingData)?.EndNew(e.RowIndex);
            Controls.Add(Grid);
            Controls.Add(query);
        }

        public void Edit(object element)
        {
            Table = (TableName)element;
            var rows = BindingData.CreateForTable(Table.Parent.Database, Table.Name);
            Grid.ShowRows(rows);
            if (rows is EditableBindingData editable)
            {
                // A pending row is made at once, so the grid shows a blank last row from the
                // start.
                editable.AddNew();
                // BeginInvoke defers the check until the current list change and the grid's
                // handling of it are over; a new pending row is then made if none is left.
                editable.ListChanged += (s, e) => BeginInvoke(new Action(() => { if (!editable.HasNew) editable.AddNew(); }));
            }
        }
    }

    /// <summary>Edits a text transformation: where its text comes from and its steps, tried on a sample.</summary>
    public class TextManipulationControl : UserControl, IEditor
    {
        /// <summary>
        /// Each step type is made by its parameterless constructor when its button is clicked.
        /// </summary>
        private static readonly Type[] StepTypes = { typeof(Slice), typeof(Replace), typeof(RegexManipulation), typeof(DateTimeConversion) };
        private readonly ComboBox SourceBox = new ComboBox { Dock = DockStyle.Top };
        private readonly ListBox StepList = new ListBox { Dock = DockStyle.Left, Width = 150 };
        private readonly DataGridView StepGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        private readonly TextBox SampleBox = new TextBox { Dock = DockStyle.Bottom };
        private readonly TextBox ResultBox = new TextBox { Dock = DockStyle.Bottom, ReadOnly = true };
        private TextGatherer Original, Working;

        public MainBrowser Browser { get; set; }
        public ScraperProject Project { get; set; }

        public TextManipulationControl()
        {
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (var type in StepTypes)
                AddButton(buttons, "Add " + type.Name, () => Working.AddStep((Step)System.Activator.CreateInstance(type)));
            AddButton(buttons, "Remove Step", () => Working.RemoveStep((Step)StepList.SelectedItem));
            AddButton(buttons, "Apply", () =>
            {
                // Only Apply writes the source text and puts the working copy in the project in
                // place of the original.
                Working.TextSource = SourceBox.Text;
                Project.TextGatherers.Replace(Original, Working);
            });
            // Docking runs from the last control added. The sample box sits at the very bottom
            // with the result box above it, the buttons and then the source box take the top, the
            // step list sits at the left and the grid fills the rest.
            Controls.Add(StepGrid);
            Controls.Add(StepList);
            Controls.Add(SourceBox);
            Controls.Add(buttons);
            Controls.Add(ResultBox);
            Controls.Add(SampleBox);
            // The grid edits a copy of the parameter list, but its items are the step's own
            // values, so edits reach the step.
            StepList.SelectedIndexChanged += (s, e) => StepGrid.DataSource = StepList.SelectedItem is Step step ? new BindingList<IGenericValue>(step.Parameters.ToList()) : null;
            StepGrid.CellValueChanged += (s, e) => ShowResult();
            SampleBox.TextChanged += (s, e) => ShowResult();
        }

        private void AddButton(Control parent, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                try
                {
                    action();
                    // Each successful action is followed by a new result; a failing action is
                    // shown in a message box instead.
                    ShowResult();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
            parent.Controls.Add(button);
        }

        public void Edit(object element)
        {
            Original = (TextGatherer)element;
            // Steps are added to and removed from a clone, so the project's gatherer is untouched
            // until Apply.
            Working = Original.Clone();
            SourceBox.Items.Clear();
            SourceBox.Items.AddRange(Project.Extractors.Select(g => (object)g.Name).ToArray());
            // The source box lists the extractors' names, but its text may be any name typed in.
            SourceBox.Text = Working.TextSource;
            StepList.DataSource = Working.Steps;
            ShowResult();
        }

        private void ShowResult()
        {
            try
            {
                // A failing transformation shows its message in the result box rather than in a
                // dialog.
                ResultBox.Text = Working.Execute(SampleBox.Text);
            }
            catch (Exception ex)
            {
                ResultBox.Text = ex.Message;
            }
        }
    }
}
