/*
 * Offers three ways of adding data to the project. A dialog builds a table type from a grid of
 * column names and types and adds it to the database. A file prompt turns a CSV file into a table
 * of string columns and imports its rows. A form turns a JoinData into a parameterless query of
 * the project. Failures in the two forms are shown in a message and leave the form open, so the
 * user can correct the input.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Data;
using CefSharpScraper.Data.Connections;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Forms
{
    /// <summary>Asks for a table's name and columns and creates it in the project's database.</summary>
    public class TableStructureEditor : Form
    {
        private static readonly UniversalSimpleType[] Types = { UniversalSimpleType.String, UniversalSimpleType.Number, UniversalSimpleType.Bool };
        private readonly LambdaDatabase<HorizontalDatabaseItem> Database;
        private readonly TextBox NameBox = new TextBox { Dock = DockStyle.Top };
        private readonly DataGridView ColumnsGrid = new DataGridView { Dock = DockStyle.Fill };
        public DatabaseElement<HorizontalDatabaseItem> CreatedElement { get; private set; }

        public TableStructureEditor(LambdaDatabase<HorizontalDatabaseItem> database)
        {
            Database = database;
            Text = "Create Table";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(400, 300);
            ColumnsGrid.Columns.Add("Column", "Column");
            // The combo cells hold the Kind names as strings, and Ok_Click maps them back to Types
            // by the same string.
            ColumnsGrid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Type", HeaderText = "Type", DataSource = Types.Select(t => t.Kind.ToString()).ToList() });
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += Ok_Click;
            // Controls dock from the last added to the first: the button takes the bottom, the
            // label sits above the name box, and the grid fills what is left.
            Controls.Add(ColumnsGrid);
            Controls.Add(NameBox);
            Controls.Add(new Label { Text = "Table name", Dock = DockStyle.Top });
            Controls.Add(ok);
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            try
            {
                // Rows with no name are skipped, and a row whose type is unset or unknown gets
                // String.
                var members = ColumnsGrid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Cells[0].Value != null)
                    .Select(r => new UniversalObjectMember((string)r.Cells[0].Value,
                        Types.FirstOrDefault(t => t.Kind.ToString() == (string)r.Cells[1].Value) ?? UniversalSimpleType.String))
                    .ToList();
                if (members.Count == 0) throw new Exception("A table needs a column.");
                CreatedElement = Database.Add(NameBox.Text.Trim(), new UniversalListType(new UniversalObjectType(members.AsCountable())));
                // DialogResult is set only after the table is added, so a failed Add keeps the
                // form open with the error shown.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    /// <summary>Imports a CSV file into a new table named after it, its first row giving the columns.</summary>
    public static class ImportCsvForm
    {
        public static DatabaseElement<HorizontalDatabaseItem> Prompt(LambdaDatabase<HorizontalDatabaseItem> database, ISpecificDatabase specificDatabase, IWin32Window parent)
        {
            using (var dialog = new OpenFileDialog { Filter = "CSV Files|*.csv" })
            {
                // Cancelling returns null, and an empty file throws to the caller rather than
                // being reported here.
                if (dialog.ShowDialog(parent) != DialogResult.OK) return null;

                ICountable<object> header;
                using (var reader = new CsvFileReader(dialog.FileName))
                    if (!reader.ReadRow(out header)) throw new Exception("The file is empty.");

                // Every column is a string, named by the text of its header field.
                var type = new UniversalListType(new UniversalObjectType(header.Select(name => new UniversalObjectMember(name.ToString(), UniversalSimpleType.String)).ToCountable()));
                var element = database.Add(Path.GetFileNameWithoutExtension(dialog.FileName), type);
                // A second reader starts again at the top of the file for the import, since the
                // first one has been disposed.
                using (var reader = new CsvFileReader(dialog.FileName))
                    Importer.ImportData(specificDatabase, element.DatabaseItem.First().Name, true, false, reader);
                return element;
            }
        }
    }

    /// <summary>Makes a query of the project from the joined tables of a database item.</summary>
    public class JoinMaker : Form
    {
        private readonly ScraperProject Project;
        private readonly JoinData JoinData;
        private readonly IEditorManager EditorManager;
        private readonly TextBox NameBox = new TextBox { Dock = DockStyle.Top, Text = "Query" };
        private readonly CheckBox DistinctBox = new CheckBox { Dock = DockStyle.Top, Text = "Distinct" };

        public JoinMaker(ScraperProject project, JoinData joinData, IEditorManager editorManager)
        {
            Project = project;
            JoinData = joinData;
            EditorManager = editorManager;
            Text = "Create Query";
            // Shown with no owner, which Mono places at the screen's top-left.
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(500, 350);
            // Mono's grid edits only the rows of a binding list.
            var grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, DataSource = new System.ComponentModel.BindingList<JoinData.Column>(joinData.Columns.ToList()) };
            DistinctBox.Checked = joinData.Distinct;
            var ok = new Button { Text = "Create", Dock = DockStyle.Bottom };
            ok.Click += Ok_Click;
            Controls.Add(grid);
            Controls.Add(DistinctBox);
            Controls.Add(NameBox);
            Controls.Add(ok);
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            try
            {
                var name = TreeLanguage.Parsing.LambdaCompiler.FixNamespaceMember(NameBox.Text).ElseThrow(() => new Exception("Invalid name."));
                // This is written back before CreateJoin, so the query follows the checkbox.
                JoinData.Distinct = DistinctBox.Checked;
                var query = QueryInputItem.Create(name, Project.SpecificDatabase,
                    new SampleParameterizedQuery(HorizontalDatabaseGenerator.CreateJoin(JoinData), Countable.Empty<SampleQueryArgument>()));
                Project.Queries.Add(query);
                DialogResult = DialogResult.OK;
                // The query is added to the project before its editor opens; a failure at any step
                // leaves the form open with the message.
                EditorManager.Edit(query);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
