/*
 * Covers the project history (undo, redo, branching, serialization), the user and project
 * settings, the proxy list and the documentation built-ins. EditItem finds an Edit menu item.
 * Press clicks a button of an explorer node's menu. OnForm makes a step that returns an action
 * only once a visible form with the given title exists. SetInGrid sets a property through its
 * TypeDescriptor, as a PropertyGrid does. UI tests pass Drive a series of steps, each tied to a
 * condition, a form or a message box. Settings and proxy tests call Isolated.Run twice with the
 * same home, so the second run sees what the first one saved.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Lambda;
using CefSharpScraper.Licensing;
using CefSharpScraper.Project;
using CefSharpShared;
using Newtonsoft.Json;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using WinForms.Nodes;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Scripting;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>Undo and redo, the user's settings, the proxy list and the documentation built-ins.</summary>
    public class HistoryAndSettingsTests
    {
        /// <summary>
        /// The Edit menu is matched by its literal "&amp;Edit", while its items are matched with
        /// the &amp; mnemonic markers removed, so "Undo" finds "&amp;Undo".
        /// </summary>
        static ToolStripMenuItem EditItem(Form window, string text) =>
            window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&Edit").DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text.Replace("&", "") == text);

        /// <summary>Clicks an item of an explorer node's menu; a top node has "" as its parent.</summary>
        static void Press(Form window, string parent, string node, string button)
        {
            // Finds the only explorer node with this text whose parent has the given text, a node
            // without a parent counting as "". Its Tag must be an EditableNode.
            var info = ((EditableNode)Ui.Nodes(Explorer(window).Nodes).Single(n => (n.Parent?.Text ?? "") == parent && n.Text == node).Tag).NodeInfo;
            info.GetButtons().First(b => b.Text == button).Click(info);
        }

        /// <summary>
        /// Gives null while no visible form has the title, and an action bound to that form once
        /// one does.
        /// </summary>
        static Func<Action> OnForm(string title, Action<Form> act) => () =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title) is Form form ? () => act(form) : (Action)null;

        /// <summary>Sets a property as the form's property grid does.</summary>
        static void SetInGrid(Form form, string property, object value)
        {
            var selected = All<PropertyGrid>(form).Single().SelectedObject;
            // Find is case-sensitive here, so the property name must match exactly.
            TypeDescriptor.GetProperties(selected).Find(property, false).SetValue(selected, value);
        }

        [Fact]
        public void EditUndoesAndRedoesExplorerEditsButNotADatabaseChange() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () =>
                {
                    // A project that has just been opened has nothing to undo or redo.
                    Assert.False(EditItem(window, "Undo").Enabled || EditItem(window, "Redo").Enabled);
                    Press(window, "Selectors", "Price", "Delete Selector");
                    Press(window, "Globals", "Main", "Delete Global");
                    Assert.Empty(window.Project.Kinds);
                    // Undo reverses the last change first, so the deleted global comes back before
                    // the deleted selector.
                    Menu(window, "Edit", "Undo");
                    Assert.Equal("Main", window.Project.AssignmentElements.Single().Name);
                    Menu(window, "Edit", "Undo");
                    Assert.Equal("Price", window.Project.Kinds.Single().Name);
                    // Both deletions are undone and nothing before them can be undone.
                    Assert.False(EditItem(window, "Undo").Enabled);
                    Menu(window, "Edit", "Redo");
                    Assert.Empty(window.Project.Kinds);
                    // Redo deleted the selector again, and the global's deletion is still ahead,
                    // so Redo stays enabled.
                    Assert.True(EditItem(window, "Redo").Enabled);
                    Press(window, "", "Database", "Create Table");
                }),
                On<TableStructureEditor>(editor =>
                {
                    All<TextBox>(editor).Single().Text = "other";
                    All<DataGridView>(editor).Single().Rows.Add("name", "String");
                    Click(editor, "OK");
                }),
                When(() => window.Project.Database.ContainsName("other"), () =>
                {
                    // Creating the table is a new action, so it clears what was left to redo.
                    Assert.False(EditItem(window, "Redo").Enabled);
                    // A database change cannot be undone. The message box answered next says so,
                    // and the table stays both as a name and as the item "Data.other".
                    Menu(window, "Edit", "Undo");
                }),
                OnMessageBox("Cannot undo this action.", "OK"),
                Then(() =>
                {
                    Assert.True(window.Project.Database.ContainsName("other") && window.Project.Database.Items.Any(i => i.Name == "Data.other"));
                    window.Project.Save();
                }));
        });

        [Fact]
        public void UndoRedoAndBranchingFollowTheHistoryRules() => Isolated.Run(() =>
        {
            var window = new ScraperForm();
            // The manager is attached before a project is set, so creating the project is recorded
            // as the first entry.
            var history = new MetaProjectHistoryManager(window);
            window.Project = ScraperProject.Create(Isolated.NewHome(), "Shop");
            var project = window.Project;
            Assert.Equal(ProjectCommandType.ProjectCreated, history.History.Entries.Single().Command.MetaType);
            project.Kinds.Add(new NamedKind("A", "{}"));
            project.Kinds.Add(new NamedKind("B", "{}"));
            Assert.True(history.Undo());
            Assert.Equal("A", project.Kinds.Single().Name);
            // Adding C after undoing B drops B's branch, leaving three entries: creation, A and C.
            project.Kinds.Add(new NamedKind("C", "{}"));
            Assert.False(history.CanRedo);
            Assert.Equal(3, history.History.Entries.Count);
            // After Undo(true) and one more Undo only the creation is left, which cannot be
            // undone. The single Redo then brings back A and leaves nothing to redo, so C is not
            // restored.
            Assert.True(history.Undo(true));
            Assert.True(history.Undo());
            Assert.Empty(project.Kinds);
            Assert.False(history.CanUndo);
            Assert.True(history.Redo());
            Assert.False(history.CanRedo);
            Assert.Equal("A", project.Kinds.Single().Name);

            // A rename that rewrites the globals' code is one transaction, undone at once.
            project.Assignments.Add(TreeLanguage.Parsing.LambdaCompiler.CompileAssignment(project.Assignments.Generator, "Use = A"));
            project.EnvManager.PerformTransaction(() =>
            {
                project.Kinds.Replace(project.Kinds.Single(), new NamedKind("D", "{}"));
                project.Assignments.ReplaceGlobals("A", "D", false);
            });
            Assert.Contains(project.AssignmentElements, a => a.Code == "Use = D");
            // One Undo reverts both the kind and the rewritten code.
            Assert.True(history.Undo());
            Assert.Equal("A", project.Kinds.Single().Name);
            Assert.Contains(project.AssignmentElements, a => a.Code == "Use = A");

            // An Undoable annotation is an entry of its own, and the next Undo takes it off.
            history.SendAnnotation("note", EntryAttributes.Undoable);
            Assert.True(history.Undo());
            // A change the history does not record (the project's code is not in it) starts a new history.
            project.Code.AddElements(TreeLanguage.Parsing.LambdaCompiler.CompileTopElements(project.Code.Generator, "X = 1"));
            Assert.False(history.CanUndo);
            window.Project = null;
            // Setting the project to null leaves ProjectUnloaded as the only entry.
            Assert.Equal(ProjectCommandType.ProjectUnloaded, history.History.Entries.Single().Command.MetaType);
            history.Dispose();
        });

        [Fact]
        public void HistoryIsSerializedAsTheTutorialsReadIt() => Isolated.Run(() =>
        {
            var window = new ScraperForm();
            var history = new MetaProjectHistoryManager(window);
            window.Project = ScraperProject.Create(Isolated.NewHome(), "Shop");
            window.Project.Kinds.Add(new NamedKind("A", "{\"css\":\"a\"}"));
            window.Project.Extractors.Add(new Gatherer("G", "return 1;", true, false));
            // Removes the project's one default global, Main, as the later check on the other
            // project shows.
            window.Project.AssignmentElements.Remove(window.Project.AssignmentElements.Single());
            // Each entry's command is serialized to indented JSON, so the round trip is compared
            // as text, entry by entry.
            string Entry<T>(History<T> h, HistoryEntry<T> entry) => JsonConvert.SerializeObject(h.Type.EntryType.SerializeCommand(entry), Formatting.Indented);

            var json = MetaProjectHistoryManager.SerializeHistory(history.History);
            var read = MetaProjectHistoryManager.DeserializeHistory(json, false);
            Assert.Equal(history.History.Entries.Select(e => Entry(history.History, e)), read.Entries.Select(e => Entry(read, e)));
            // The creation plus three changes make four entries, and NextIndex is 4.
            Assert.Equal(4, read.NextIndex);
            // The commands read back run on another project.
            window.Project = ScraperProject.Create(Isolated.NewHome(), "Other");
            // Skip(1) leaves out the ProjectCreated entry, and the three changes are repeated on
            // Other, including the removal of its Main global.
            foreach (var entry in read.Entries.Skip(1)) history.Do(entry.Command);
            Assert.Equal(("A", "G"), (window.Project.Kinds.Single().Name, window.Project.Extractors.Single(g => g.Name == "G").Name));
            Assert.Empty(window.Project.AssignmentElements);
            // Read reversed, its commands undo them, the last first.
            foreach (var entry in MetaProjectHistoryManager.DeserializeHistory(json, true).Entries.Take(3)) history.Do(entry.Command);
            Assert.Equal((0, 0, "Main"), (window.Project.Kinds.Count, window.Project.Extractors.Count(g => g.Name == "G"), window.Project.AssignmentElements.Single().Name));
            history.SendAnnotation("done", EntryAttributes.None);
            // The history then holds only this annotation, with its text as the command's Notes.
            Assert.Equal("done", history.History.Entries.Single().Command.Notes);
            history.Dispose();
        });

        [Fact]
        public void SettingsAreShownByTheirNamesAndSavedForTheNextStart()
        {
            var home = Isolated.NewHome();
            Isolated.Run(() =>
            {
                TrialManager.StartTrial();
                var window = new ScraperForm();
                Drive(window,
                    When(() => window.Visible, () => Menu(window, "File", "Settings...")),
                    OnForm("Settings", form =>
                    {
                        // The descriptor carries the display metadata the settings grid shows:
                        // category, display name and a converter whose standard values are display
                        // strings.
                        var mode = TypeDescriptor.GetProperties(All<PropertyGrid>(form).Single().SelectedObject).Find("WizardGenerationMode", false);
                        Assert.Equal(("Editor", "Edit Actions Using"), (mode.Category, mode.DisplayName));
                        Assert.Equal(new[] { "Wizard (Expanded)", "Wizard (Collapsed)", "Code Editor" },
                            mode.Converter.GetStandardValues().Cast<object>().Select(mode.Converter.ConvertToString));
                        // The display string is converted into the enum value and set through the
                        // descriptor, as the grid would set it.
                        SetInGrid(form, "WizardGenerationMode", mode.Converter.ConvertFromString("Code Editor"));
                        SetInGrid(form, "AddHeaders", false);
                        Click(form, "Close");
                    }));
            }, home);
            Isolated.Run(() =>
            {
                // The second start reads the saved settings, and "Code Editor" is stored as
                // WizardGenerationMode.Unlocked.
                Assert.Equal(WizardGenerationMode.Unlocked, UserSettings.Current.WizardGenerationMode);
                var project = ScraperProject.Create(Isolated.NewHome(), "Shop");
                // With AddHeaders saved as false, the exported CSV has no header row and holds
                // only "Ada\r\n".
                Assert.True(Call(Scripting.Context(project), "Action.ExportQuery", Value("select 'Ada' as name"), Value("people.csv"), Value(true)).HasValue);
                Assert.Equal("Ada\r\n", File.ReadAllText(Path.Combine(project.ExportsPath, "people.csv")));
            }, home);
        }

        [Fact]
        public void ProxyListIsKeptAndEnabledProxiesReachTheBrowsersAndTheLog()
        {
            var home = Isolated.NewHome();
            Isolated.Run(() =>
            {
                var window = ShopWindow();
                // The scraping browser is captured up front so later steps can poll its runtime
                // settings.
                var browser = All<MainBrowser>(window).Single().Recorder.ScrapingBrowser;
                Drive(window,
                    When(() => window.Visible, () => Menu(window, "File", "Proxies...")),
                    On<ProxyListForm>(form =>
                    {
                        // The blank line is skipped, and the fourth and fifth parts of the second
                        // entry are a user and a password. The saved list checked at the end shows
                        // the user as "me@" in front of the host and leaves the password out of
                        // ToString.
                        All<TextBox>(form).Single().Text = "one.example:8080\r\n\r\ntwo.example:3128:me:secret";
                        Click(form, "OK");
                    }),
                    When(() => !Application.OpenForms.OfType<ProxyListForm>().Any(), () => window.OpenMRUFile(ShopFile)),
                    When(() => window.Project != null, () => Menu(window, "Project", "Project Settings...")),
                    OnForm("Project Settings", form =>
                    {
                        SetInGrid(form, "EnableProxies", true);
                        Click(form, "Close");
                    }),
                    When(() => browser.GetRuntimeSettings().Result.ProxySetting?.ProxyInfo != null, () =>
                    {
                        var proxy = browser.GetRuntimeSettings().Result.ProxySetting.ProxyInfo;
                        // Either proxy in the list may be the one chosen.
                        Assert.Contains(proxy.Address, new[] { "one.example", "two.example" });
                        // Exactly one row of the project's `^log` table mentions using the chosen
                        // proxy's address.
                        Assert.Equal(1L, window.Project.SpecificDatabase.ExecuteReadonlyScalar("select count() from `^log` where text like '%use the proxy%" + proxy.Address + "%'"));
                        // Turning proxies off clears the browser's proxy, and the next step waits
                        // for that before saving.
                        window.Project.Settings.EnableProxies = false;
                    }),
                    When(() => browser.GetRuntimeSettings().Result.ProxySetting?.ProxyInfo == null, () => window.Project.Save()));
            }, home);
            // The proxy list belongs to the user's ProxySettings, so it is read back in a new run
            // from the same home.
            Isolated.Run(() => Assert.Equal(new[] { "one.example:8080", "me@two.example:3128" }, ProxySettings.Current.Proxies.Select(p => p.ToString())), home);
        }

        [Fact]
        public void DocumentationBuiltInsAreRegisteredAndCalledByName() => Isolated.Run(() =>
        {
            var names = TypeEnvironment.GetTypes(HeliumCoreEnvironment.Instance).Globals.Select(g => g.Name).ToList();
            // Except leaves the names that are not registered, so an empty result means all five
            // built-ins exist.
            Assert.Empty(new[] { "@Documentator.ProduceYaml", "@Documentator.ProduceCopyYaml", "@Documentator.ProduceFiles", "@Process.Command", "@Process.Start" }.Except(names));
            var path = Path.Combine(Isolated.NewHome(), "docs", "mkdocs.yml");
            var context = Scripting.Context(ScraperProject.Create(Isolated.NewHome(), "Shop"));
            // The first call writes mkdocs.yml at the path and returns "Done".
            Assert.Equal("Done", ((ILiteralValue<string>)Call(context, "@Documentator.ProduceYaml", Value(2), Value(path)).Value).Value);
            var yaml = File.ReadAllLines(path);
            // The file starts with the Functions navigation entry, indented two spaces.
            Assert.Equal("  - Functions:", yaml[0]);
            Assert.Contains("          - Replace: functions/transform/replace.md", yaml);
            // A second call to a path that was just written returns no value.
            Assert.False(Call(context, "@Documentator.ProduceYaml", Value(2), Value(path)).HasValue);
            // A navigation file with blank lines between its sections is copied with its entries' children.
            var docs = Path.GetDirectoryName(path);
            // The navigation has a blank line and a whitespace-only line between its sections, and
            // a summary child nested under the Replace entry.
            File.WriteAllText(Path.Combine(docs, "mkdocs.yml"), "site_name: Shop\n\nnav:\n    - Home: index.md\n    \n    - Functions:\n        - Transform:\n"
                + "            - Replace: functions/transform/replace.md\n                - summary: Replaces text.\n");
            Assert.Equal("Done", ((ILiteralValue<string>)Call(context, "@Documentator.ProduceCopyYaml", Value(docs)).Value).Value);
            // The copy goes next to the original as "mkdocs (2).yml" and keeps the nested summary
            // line.
            Assert.Contains("                - summary: Replaces text.", File.ReadAllLines(Path.Combine(docs, "mkdocs (2).yml")));
        });
    }
}
