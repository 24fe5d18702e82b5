/*
 * Opens the Shop project in its window, double-clicks parts in the explorer to open their editors
 * and works them through grids, text boxes, buttons and menus as a user does, then checks the
 * project model and the saved files. Key calls DataGridView's non-public key handling by
 * reflection, so the grid acts on a key without having focus; Enter edits one cell and commits it
 * with Return. InShop chains the steps that open the window, the project and the editor with
 * further steps; Press clicks an item of a node's menu through its INodeInfo; SavedRows reads the
 * saved database read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharpScraper.Data;
using CefSharpScraper.Forms;
using TreeLanguage.Core.Cache;
using Utilities;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The editors of the Shop project's parts, used as a user does.</summary>
    public class EditorMendsTests
    {
        /// <summary>Presses the key in the grid.</summary>
        static void Key(DataGridView grid, Keys key) =>
            typeof(DataGridView).GetMethod("ProcessDataGridViewKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new KeyEventArgs(key) });

        /// <summary>Types the text into the cell and presses Return.</summary>
        static void Enter(DataGridView grid, int row, int column, string text)
        {
            // CurrentCell is set first so that BeginEdit puts the editing control on that cell;
            // the text goes into the editing control, and Return commits it to the cell.
            grid.CurrentCell = grid[column, row];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            Key(grid, Keys.Enter);
        }

        /// <summary>Opens the Shop window and the editor of its part, then acts in the editor once it shows.</summary>
        static void InShop<T>(string parent, string name, Action<ScraperForm, T> act, params Func<Action>[] more) where T : Control
        {
            var window = ShopWindow();
            // The opening steps wait for the window to show, the project to load and a visible T
            // to appear; act gets the first visible T, and the further steps run after it.
            Drive(window, new[]
            {
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () => DoubleClick(Ui.Nodes(Explorer(window).Nodes).Single(n => n.Parent?.Text == parent && n.Text == name))),
                When(() => All<T>(window).Any(c => c.Visible), () => act(window, All<T>(window).First(c => c.Visible)))
            }.Concat(more).ToArray());
        }

        /// <summary>Clicks the item of the node's menu in the explorer.</summary>
        static void Press(Form window, string node, string button)
        {
            // Finds the first node with that text anywhere in the explorer tree; the button's
            // Click task is not awaited.
            var info = ((WinForms.Nodes.EditableNode)Ui.Nodes(Explorer(window).Nodes).First(n => n.Text == node).Tag).NodeInfo;
            info.GetButtons().First(b => b.Text == button).Click(info);
        }

        static IEnumerable<string> SavedRows(string sql)
        {
            // Each row becomes its values joined with "|", a null showing as empty, e.g. "2|pear".
            using (var database = new SqliteDatabase(Path.Combine(Path.GetDirectoryName(ShopFile), "Data.sqlite"), true))
            using (var reader = database.ExecuteReadonlyReader(sql))
                while (reader.Read()) yield return string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue));
        }

        [Fact]
        public void RowsAddedAndDeletedInTheTableEditorAreSaved() => Isolated.Run(() =>
        {
            RowsGrid grid = null;
            // The grid is kept in the outer variable so the later steps can wait on its row count;
            // each committed name adds a row.
            InShop<RowsGrid>("Data.items", "items", (window, g) => Enter(grid = g, 0, 1, "apple"),
                When(() => grid.RowCount == 2, () => Enter(grid, 1, 1, "pear")),
                When(() => grid.RowCount == 3, () =>
                {
                    // The ids come from the table, and the last row is the grid's empty new row.
                    Assert.Equal(new[] { "1|apple", "2|pear", "|" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "|" + r.Cells[1].Value));
                    grid.Rows[0].Selected = true;
                    // Delete removes the selected first row, and Save then writes the table, so
                    // only pear is read back.
                    Key(grid, Keys.Delete);
                    Menu((Form)grid.TopLevelControl, "File", "Save");
                    Assert.Equal(new[] { "2|pear" }, SavedRows("select * from items"));
                }));
        });
    
        [Fact]
        public void CreateScriptOpensItsEditorWithTheDefaultCodeAndSaveKeepsIt() => Isolated.Run(() =>
        {
            // The program's files are found from another working directory too.
            var workingDirectory = Environment.CurrentDirectory;
            // A fresh working directory, restored in finally so the tests that follow keep the
            // original one.
            Environment.CurrentDirectory = Isolated.NewHome();
            try
            {
                var window = ShopWindow();
                Drive(window,
                    When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                    When(() => window.Project != null, () => Press(window, "Scripts", "Create Script")),
                    On<EnterNameForm>(form =>
                    {
                        // The name dialog has a single text box.
                        All<TextBox>(form).Single().Text = "Tidy";
                        Click(form, "OK");
                    }),
                    When(() => All<MetaScriptEditor>(window).Any(e => e.Visible), () =>
                    {
                        // A new script's editor shows the default code, which Save then writes to
                        // the project file.
                        Assert.Equal("return [element];", All<TextBox>(All<MetaScriptEditor>(window).Single()).Single().Text.Trim());
                        Menu(window, "File", "Save");
                        Assert.Contains("return [element];", File.ReadAllText(ShopFile));
                    }));
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
        });
    
        [Fact]
        public void TextStepsAreSetTriedOnSamplesAppliedAndSaved() => Isolated.Run(() =>
            InShop<TextManipulationControl>("Text", "Upper", (window, editor) =>
            {
                var grid = All<DataGridView>(editor).Single();
                var steps = All<ListBox>(editor).Single();
                // The editable box takes a sample and the read-only box shows the result; Try
                // reads the result right after setting the sample, so the result follows each
                // change at once.
                var (sample, result) = (All<TextBox>(editor).Single(t => !t.ReadOnly), All<TextBox>(editor).Single(t => t.ReadOnly));
                string[] Try(params string[] texts) => texts.Select(text => { sample.Text = text; return result.Text; }).ToArray();
                void Step(string type, params string[] values)
                {
                    // Each step replaces the one before: the old step is removed, the new one
                    // added and selected, and its values are entered into the grid's second column
                    // row by row.
                    if (steps.Items.Count > 0) Click(editor, "Remove Step");
                    Click(editor, "Add " + type);
                    steps.SelectedIndex = 0;
                    for (var i = 0; i < values.Length; i++) Enter(grid, i, 1, values[i]);
                }
                Step("Replace", "a", "o");
                Assert.Equal(new[] { "bonono", "cot" }, Try("banana", "cat"));
                // "1" and "-1" drop the first and last character, so "[x]" gives "x".
                Step("Slice", "1", "-1");
                Assert.Equal(new[] { "x", "abc" }, Try("[x]", "(abc)"));
                Step("RegexManipulation", @"(\d+)-(\d+)", "$2-$1");
                Assert.Equal(new[] { "2-1", "20-10" }, Try("1-2", "10-20"));
                // An unbalanced pattern shows the Regex constructor's own message as the result.
                Enter(grid, 0, 1, "(");
                Assert.Equal(Record.Exception(() => new System.Text.RegularExpressions.Regex("(")).Message, result.Text);
                Step("DateTimeConversion", "dd/MM/yyyy", "yyyy-MM-dd");
                Assert.Equal(new[] { "2024-12-31", "2023-02-01" }, Try("31/12/2024", "01/02/2023"));
                // Only the date step is left when Apply is clicked, so the gatherer keeps that one
                // step with its two formats.
                Click(editor, "Apply");
                Assert.Equal(new object[] { "dd/MM/yyyy", "yyyy-MM-dd" }, window.Project.TextGatherers.Single().Steps.Single().Serialize());
                Menu(window, "File", "Save");
                Assert.Contains("<anyType xsi:type=\"xsd:string\">dd/MM/yyyy</anyType>", File.ReadAllText(ShopFile));
            }));
    
        [Fact]
        public void JsonParserSchemaIsInferredFromAPastedSample() => Isolated.Run(() =>
        {
            (ScraperForm window, JsonSchemaEditor editor) shop = (null, null);
            InShop<JsonSchemaEditor>("JSON Parsers", "Feed", (window, editor) =>
            {
                shop = (window, editor);
                // A truncated sample brings a parse error box, which the next step closes.
                All<JSON.JsonEditor>(editor).Single().Text = "[{\"title\": \"A\", ";
                Click(editor, "Schema from Sample");
            },
                OnMessageBox("Unexpected end of content", "OK"),
                Then(() =>
                {
                    var text = All<JSON.JsonEditor>(shop.editor).Single();
                    // A null field and an empty array give "null" types in the inferred schema.
                    text.Text = "[{\"title\": \"A\", \"price\": 2.5, \"tags\": [], \"note\": null}]";
                    Click(shop.editor, "Schema from Sample");
                    Assert.Equal("{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"title\":{\"type\":\"string\"},\"price\":{\"type\":\"number\"}," +
                        "\"tags\":{\"type\":\"array\",\"items\":{\"type\":\"null\"}},\"note\":{\"type\":\"null\"}}}}", Newtonsoft.Json.Linq.JToken.Parse(text.Text).ToString(Newtonsoft.Json.Formatting.None));
                    Click(shop.editor, "Apply");
                }),
                Then(() =>
                {
                    // An error from Apply is closed, so that the check below fails instead of the run waiting.
                    if (OpenMessageBox() is Form box) box.Invoke(new Action(() => Click(box, "OK")));
                    var feed = shop.window.Project.JsonReaders.Single(r => r.Name == "Feed");
                    // After Apply, the reader's type holds STRING where the schema had null, for
                    // the field and for the empty array's items.
                    Assert.Equal("[{title: STRING, price: NUMBER, tags: [STRING], note: STRING}]", feed.UniversalType.ResultType.ToString());
                    Menu(shop.window, "File", "Save");
                }));
        });
    
        [Fact]
        public void QueryParametersAreDeclaredInTheEditorRunWithTheirValuesAndSaved() => Isolated.Run(() =>
            InShop<QueryEditor>("Queries", "All", (window, editor) =>
            {
                // The query reads two parameters, @who and @lim.
                All<TextBox>(editor).Single().Text = "select @who as who, @lim * 2 as twice";
                var grid = All<DataGridView>(editor).Single();
                // Column 0 holds a parameter's name and column 2 its value; column 1 is its type.
                foreach (var (row, name, value) in new[] { (0, "lim", "3"), (1, "x", "Ada"), (2, "extra", "") })
                {
                    Enter(grid, row, 0, name);
                    Enter(grid, row, 2, value);
                }
                grid[1, 0].Value = "NUMBER";
                // Row 0 is typed NUMBER directly in the cell, and the row named "x" is renamed to
                // "who" so that the query can find it.
                Enter(grid, 1, 0, "who");
                grid.ClearSelection();
                grid.Rows[2].Selected = true;
                // The parameter the query does not use is deleted before Apply.
                Key(grid, Keys.Delete);
                Click(editor, "Apply");
                Click(editor, "Show Results");
                var results = All<DataGridView>(All<SqlControl>(window).Single()).Single();
                // @lim is 3, so twice gives 6.
                Assert.Equal("Ada|6", string.Join("|", results.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
                Menu(window, "File", "Save");
                // The renamed row kept its STRING type; the deleted row is gone from the saved
                // arguments.
                Assert.Equal(new[] { "lim NUMBER 3", "who STRING Ada" }, window.Project.Queries.Single().Query.Arguments.Select(a => $"{a.Name} {a.Type} {a.UserText}"));
                Assert.Contains("<Name>who</Name>", File.ReadAllText(ShopFile));
            }));
    
        [Fact]
        public void CreateQueryJoinsTheChosenColumnsOfTwoTables() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // Builds an object type whose members are all strings, one per name.
            UniversalObjectType Row(params string[] names) => new UniversalObjectType(names.Select(n => new UniversalObjectMember(n, UniversalSimpleType.String)).ToCountable());
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () => window.Project.Database.Add("orders",
                    new UniversalListType(new UniversalObjectType(Row("buyer").Members.Concat(new[] { new UniversalObjectMember("lines", new UniversalListType(Row("product", "note"))) }).ToCountable())))),
                When(() => Ui.Nodes(Explorer(window).Nodes).Any(n => n.Text == "Data.orders"), () => Press(window, "Data.orders", "Create Query")),
                On<JoinMaker>(maker =>
                {
                    Assert.NotEqual(System.Drawing.Point.Empty, maker.Location);
                    var grid = All<DataGridView>(maker).Single();
                    // The nested list is offered as its own table, "orders.lines", with one row
                    // per column.
                    Assert.Equal(new[] { "orders buyer", "orders.lines product", "orders.lines note" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Table"].Value + " " + r.Cells["ColumnName"].Value));
                    grid.CurrentCell = grid["Include", 2];
                    // Clicking the Include cell of row 2 by reflection leaves note out, so only
                    // buyer and product are joined; Return commits the edit.
                    typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.CurrentCell.ColumnIndex, 2) });
                    Key(grid, Keys.Enter);
                    // The expected query left-joins the nested table on its orders column;
                    // newlines are made "\r\n" before comparing.
                    Click(maker, "Create");
                }),
                When(() => window.Project.Queries.Any(q => q.Name == "Query"), () => Assert.Equal(
                    "select\r\n\t`orders`.`buyer`,\r\n\t`orders.lines`.`product`\r\nfrom `orders`\r\n\tleft join `orders.lines` on `orders`.`id` = `orders.lines`.`orders`",
                    window.Project.Queries.Single(q => q.Name == "Query").Query.Template.Replace(Environment.NewLine, "\r\n"))),
                Then(() => Menu(window, "File", "Save")));
        });
    }
}
