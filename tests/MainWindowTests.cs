/*
 * Drives the main window through its menus, dialogs, tips and project explorer, each test inside
 * Isolated.Run so that licensing and the application data folder start new. Steps go to the
 * statically imported Drive in the order their windows should appear. A step such as OnMessageBox
 * is a Func<Action> that yields null while its window is closed, and the action to take on it once
 * it opens. MakeShop saves a project before the window starts, and tests then open it and check
 * the explorer, editors and files on disk. Two tests instead run the program's own entry point and
 * steer it from a timer.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Licensing;
using CefSharpScraper.Licensing;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.TextManipulation;
using LambdaGUI.Forms;
using TreeLanguage.Core.Cache;
using Utilities;
using Xunit;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The main window, driven through its menus, dialogs and explorer.</summary>
    public class MainWindowTests
    {
        // The documents folder is the same for every test of the process, the application data folder is not.
        internal static string ShopFile => Path.Combine(Globals.AppDataDir, "Shop", "Shop.hss");

        /// <summary>Fills the new-project dialog with a folder of this test and the name, and clicks OK.</summary>
        internal static void CreateIn(NewProjectDialog dialog, string name)
        {
            // Each box is found by its default text, and the folder is pointed at this run's data
            // folder. Single throws if those defaults change.
            All<TextBox>(dialog).Single(t => t.Text == Globals.ProjectsFolder).Text = Globals.AppDataDir;
            All<TextBox>(dialog).Single(t => t.Text == "Project").Text = name;
            Click(dialog, "OK");
        }

        /// <summary>A saved project named Shop, in a folder of its own, with one of each part.</summary>
        internal static void MakeShop()
        {
            // Creates the Shop folder under the data folder and the project inside it; disposing
            // closes the project after the save.
            using (var project = ScraperProject.Create(Directory.CreateDirectory(Path.GetDirectoryName(ShopFile)).FullName, "Shop"))
            {
                // One item of each kind, whose names the explorer test looks for under their
                // parent nodes.
                project.Kinds.Add(new NamedKind("Price", "{\"css\":\".price\"}"));
                project.Extractors.Add(new Gatherer("Title", "return function(element) { return element.title; };", true, false));
                project.Scripts.Add(new Script("Clean", "document.body.innerHTML = '';"));
                project.TextGatherers.Add(new TextGatherer(new BindingList<Step>(), "Text", "Upper", true));
                project.Queries.Add(QueryInputItem.CreateDefault("All", project.SpecificDatabase));
                project.JsonReaders.Add(JsonInputItem.CreateDefault("Feed"));
                project.AjaxReaders.Add(AjaxInputItem.CreateDefault("Calls"));
                project.Database.Add("items", new UniversalListType(new UniversalObjectType(Countable.Unit(new UniversalObjectMember("name", UniversalSimpleType.String)))));
                project.Save();
            }
        }

        /// <summary>The main window with the trial started and the Shop project made.</summary>
        internal static ScraperForm ShopWindow()
        {
            // Starting the trial first keeps the licensing form, which a fresh installation shows
            // before the main window, out of the way.
            TrialManager.StartTrial();
            MakeShop();
            return new ScraperForm();
        }

        /// <summary>The message box shown now, if any: Mono's message box is a form of its own type.</summary>
        internal static Form OpenMessageBox() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");

        /// <summary>
        /// Yields null while no message box is visible. Once one is, the action checks its text and
        /// clicks the button.
        /// </summary>
        internal static Func<Action> OnMessageBox(string text, string button) => () =>
            OpenMessageBox() is Form box ? () =>
            {
                // The text is read from Mono's private msgbox_text field by reflection.
                Assert.Contains(text, (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                // The click runs through Invoke, on the thread that owns the box.
                box.Invoke(new Action(() => Click(box, button)));
            } : (Action)null;

        internal static Func<Action> OnTip(string text, string button) =>
            On<TipForm>(tip =>
            {
                // The tip's message is taken from its first label.
                Assert.Contains(text, All<Label>(tip).First().Text);
                Click(tip, button);
            });

        /// <summary>
        /// Follows the explorer's nesting down to its one TreeView; any change in that nesting
        /// makes Single throw.
        /// </summary>
        internal static TreeView Explorer(Form window) => All<ProjectExplorer>(window).Single().Controls.OfType<WinForms.Nodes.EditableNodeEditor>().Single().Controls.OfType<TreeView>().Single();

        [Fact]
        public void StartingTheTrialOpensTheMainWindow() => Isolated.Run(() =>
        {
            // With no trial started the licensing form comes first, and the window becomes visible
            // only after Start Trial.
            var window = new ScraperForm();
            Drive(window,
                On<LicensingForm>(form => Click(form, "Start Trial")),
                When(() => window.Visible, () =>
                {
                    Assert.True(Authenticator.CanContinue());
                    // Menu texts are compared with their & mnemonics removed.
                    Assert.Equal(new[] { "File", "Edit", "Project", "View", "Help" }, window.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text.Replace("&", "")));
                    Assert.NotNull(Explorer(window));
                }));
        });

        [Fact]
        public void WithAnExpiredTrialTheMainWindowDoesNotOpen()
        {
            var home = Isolated.NewHome();
            Isolated.Run(() => TrialManager.StartTrial(), home);
            Isolated.Run(() =>
            {
                // Removing the stored value in both places expires the trial, as in the licensing
                // tests.
                System.Windows.Forms.Application.UserAppDataRegistry.DeleteValue("idk");
                File.Delete(Path.Combine(Globals.AppDataDir, "idk"));
            }, home);
            Isolated.Run(() =>
            {
                var window = new ScraperForm();
                var visible = false;
                // Latches true if the window is ever shown, however briefly, since the asserts
                // only run afterwards.
                window.VisibleChanged += (s, e) => visible |= window.Visible;
                Drive(window, On<LicensingForm>(form =>
                {
                    // An expired trial leaves Continue disabled, so the form is closed.
                    Assert.False(All<Button>(form).Single(b => b.Text == "Continue").Enabled);
                    Click(form, "Close");
                }));
                Assert.False(visible);
                Assert.True(window.IsDisposed);
            }, home);
        }

        [Fact]
        public void NewProjectIsCreatedAndShownInTheExplorer() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            var window = new ScraperForm();
            Drive(window,
                Then(() => Menu(window, "File", "New...")),
                On<NewProjectDialog>(dialog => CreateIn(dialog, "Shop")),
                When(() => window.Text == "Helium Scraper - Shop.hss", () =>
                {
                    // The step waits for the title to name the opened file; by then the project
                    // exists on disk and the explorer lists its top-level nodes.
                    Assert.True(File.Exists(ShopFile));
                    Assert.Equal(new[] { "Globals", "Database", "Selectors", "Scripting", "Data Flow" }, Explorer(window).Nodes.Cast<TreeNode>().Select(n => n.Text));
                }));
        });

        [Fact]
        public void RecentProjectFromElsewhereOpensAfterItsWarnings() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            MakeShop();
            // Writes a required extension that is not installed into the saved project, so the
            // message box naming it appears on opening.
            File.WriteAllText(ShopFile, File.ReadAllText(ShopFile).Replace("<DynamicInject />",
                "<DynamicInject /><Extensions><RequiredExtension><Guid>0f00</Guid><Name>Maps</Name><Version>2.1</Version></RequiredExtension></Extensions>"));
            // With no database file beside the project, the third warning, a tip, appears.
            File.Delete(Path.Combine(Path.GetDirectoryName(ShopFile), "Data.sqlite"));
            // A different installation id in the data folder makes the project look as if it came
            // from elsewhere, which brings the first tip.
            File.WriteAllText(Path.Combine(Globals.AppDataDir, "InstallationID"), "another installation");
            // The recent list lets the File menu open the project by its path.
            Properties.Settings.Default.RecentFiles = new StringCollection { ShopFile };
            var window = new ScraperForm();
            Drive(window,
                When(() => window.Visible, () => Menu(window, "File", "Recent Files", ShopFile)),
                OnMessageBox("'Maps' version 2.1", "OK"),
                OnTip("seems to come from another location", "Yes"),
                OnTip("No database file was found", "OK"),
                When(() => window.Text == "Helium Scraper - Shop.hss", () =>
                {
                    Assert.Equal("Price", Ui.Nodes(Explorer(window).Nodes).Single(n => n.Parent?.Text == "Selectors").Text);
                    // Exit asks whether to save, and answering No closes without writing.
                    Menu(window, "File", "Exit");
                }),
                OnMessageBox("Save changes to Shop?", "No"));
        });

        [Fact]
        public void RefusedProjectFromElsewhereIsNotOpened() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // Same foreign installation id as above, but this time the user answers No.
            File.WriteAllText(Path.Combine(Globals.AppDataDir, "InstallationID"), "another installation");
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                OnTip("seems to come from another location", "No"),
                Then(() =>
                {
                    // Refusing leaves no project and an empty explorer.
                    Assert.Null(window.Project);
                    Assert.Equal(0, Explorer(window).Nodes.Count);
                }));
        });

        [Fact]
        public void UnsavedChangesAreSavedWhenTheUserSaysSoBeforeSwitching() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () =>
                {
                    // The new selector gives the project unsaved changes, so File > New asks to
                    // save Shop once the dialog is filled.
                    window.Project.Kinds.Add(new NamedKind("Name", "{}"));
                    Menu(window, "File", "New...");
                }),
                On<NewProjectDialog>(dialog => CreateIn(dialog, "Other")),
                OnMessageBox("Save changes to Shop?", "Yes"),
                When(() => window.Text == "Helium Scraper - Other.hss", () => Assert.Contains("Name", File.ReadAllText(ShopFile))));
        });

        [Fact]
        public void SaveWritesTheProjectAndSaveAsOpensACopy() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // CreateIn puts a project named Copy into the data folder, hence this path.
            var copy = Path.Combine(Globals.AppDataDir, "Copy");
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () =>
                {
                    window.Project.Kinds.Add(new NamedKind("Name", "{}"));
                    Menu(window, "File", "Save");
                    // Save clears the change flag and writes the new selector to the file.
                    Assert.False(window.Project.HasChanges);
                    Assert.Contains("Name", File.ReadAllText(ShopFile));
                    // Save As first shows a tip about reloading, then the same new-project dialog
                    // for the copy's place and name.
                    Menu(window, "File", "Save As...");
                }),
                OnTip("reload the project", "OK"),
                On<NewProjectDialog>(dialog => CreateIn(dialog, "Copy")),
                When(() => window.Text == "Helium Scraper - Copy.hss", () =>
                {
                    // The copy becomes the open project, has its own database file and holds both
                    // selectors.
                    Assert.Equal(copy, window.Project.FolderPath);
                    Assert.True(File.Exists(Path.Combine(copy, "Data.sqlite")));
                    Assert.Equal(new[] { "Name", "Price" }, window.Project.Kinds.Select(k => k.Name).OrderBy(n => n));
                }));
        });

        [Fact]
        public void ExplorerShowsEachPartAndDoubleClickOpensItsEditor() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // Each pair is a parent node's text and the name of an item under it.
            var parts = new[] { ("Globals", "Main"), ("Data.items", "items"), ("Selectors", "Price"), ("Gatherers", "Title"), ("Scripts", "Clean"),
                ("Text", "Upper"), ("Queries", "All"), ("JSON Parsers", "Feed"), ("Ajax", "Calls") };
            Drive(window,
                When(() => window.Visible, () => window.OpenMRUFile(ShopFile)),
                When(() => window.Project != null, () =>
                {
                    foreach (var (parent, name) in parts)
                    {
                        // Ui.Nodes must reach nested nodes, since items sit below the top-level
                        // ones. Double-clicking an item opens a visible editor titled with its
                        // name.
                        DoubleClick(Ui.Nodes(Explorer(window).Nodes).Single(n => n.Parent?.Text == parent && n.Text == name));
                        Assert.Contains(All<EditorForm>(window), form => form.Text == name && form.Visible);
                    }
                    // The selector editor shows the JSON that MakeShop saved.
                    Assert.Equal("{\"css\":\".price\"}", All<NamedKindEditor>(window).Single().Controls.OfType<TextBox>().Single().Text);
                }));
        });

        [Fact]
        public void OpeningAProjectFinishesInTheStartedProgram() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            MakeShop();
            // Without its database file, the opened project shows a tip, and this test waits for
            // it.
            File.Delete(Path.Combine(Path.GetDirectoryName(ShopFile), "Data.sqlite"));
            // The deadline ends the run after 30 seconds even if no tip appears.
            var deadline = DateTime.Now.AddSeconds(30);
            var (opened, tipShown) = (false, false);
            // A Windows Forms timer ticks every 100 ms on the thread that made it, so its handler
            // runs inside the program's message loop started below.
            var timer = new Timer { Interval = 100, Enabled = true };
            timer.Tick += (s, e) =>
            {
                var window = Application.OpenForms.OfType<ScraperForm>().FirstOrDefault(f => f.Visible);
                var tip = Application.OpenForms.OfType<TipForm>().FirstOrDefault(f => f.Visible);
                // A visible tip is handled first. The project is opened once, on the first tick
                // that finds the window visible.
                if (tip != null)
                {
                    tipShown = true;
                    tip.Close();
                }
                else if (window != null && !opened)
                {
                    opened = true;
                    window.OpenMRUFile(ShopFile);
                }
                else if (window != null && (tipShown || DateTime.Now > deadline))
                {
                    // Stopping the timer and closing the window lets the entry point below return.
                    timer.Stop();
                    window.Project = null;
                    window.Close();
                }
            };
            // Invoke returns only when the program's entry point does, so the timer drives the
            // program in the meantime.
            typeof(ScraperForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            timer.Dispose();
            // Passes only if a tip appeared before the window was closed.
            Assert.True(tipShown);
        });

        [Fact]
        public void UnhandledExceptionOnTheWindowIsLoggedBeforeClosing() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            var logs = Path.Combine(Globals.HeliumFolder, "Logs");
            // Starting without a Logs folder means exactly one log file exists once the program
            // ends.
            if (Directory.Exists(logs)) Directory.Delete(logs, true);
            var timer = new Timer { Interval = 100, Enabled = true };
            var thrown = false;
            timer.Tick += (s, e) =>
            {
                if (!thrown && Application.OpenForms.OfType<ScraperForm>().FirstOrDefault(f => f.Visible) is ScraperForm window)
                {
                    thrown = true;
                    // A control whose Paint throws is docked onto the visible window, once only;
                    // painting it raises the exception inside the message loop.
                    var broken = new Control { Dock = DockStyle.Top };
                    broken.Paint += (_, __) => throw new InvalidOperationException("Broken handler");
                    window.Controls.Add(broken);
                }
            };
            // A second handler clicks OK on any visible message box, so none is left waiting for
            // the user.
            timer.Tick += (s, e) =>
            {
                var box = OpenMessageBox();
                if (box != null) box.Invoke(new Action(() => Click(box, "OK")));
            };
            typeof(ScraperForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            timer.Dispose();
            // The single log must name the thread-exception handler and carry the thrown message.
            var log = File.ReadAllText(Directory.GetFiles(logs).Single());
            Assert.Contains("Application_ThreadException", log);
            Assert.Contains("Broken handler", log);
        });
    }
}
