using System;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using LambdaGUI.Forms;
using TreeLanguage.Parsing;
using WinForms.Nodes;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>Copying globals, open editors, and reopening projects, as a user does them in the main window.</summary>
    public class ExplorerMendsTests
    {
        /// <summary>
        /// Single fails the test when no node, or more than one, has this text under this parent. A
        /// top node has no parent, so callers pass null for it.
        /// </summary>
        static TreeNode Node(Form window, string parent, string name) =>
            Ui.Nodes(Explorer(window).Nodes).Single(n => n.Parent?.Text == parent && n.Text == name);

        /// <summary>Clicks an item of the node's menu.</summary>
        static void Press(TreeNode node, string button)
        {
            // The node's Tag holds the EditableNode whose NodeInfo supplies the menu buttons.
            // First throws when no button has this text.
            var info = ((EditableNode)node.Tag).NodeInfo;
            info.GetButtons().First(b => b.Text == button).Click(info);
        }

        /// <summary>
        /// Answers the name dialog by filling its only text box and pressing OK.
        /// </summary>
        static Func<Action> OnName(string name) => On<EnterNameForm>(form =>
        {
            All<TextBox>(form).Single().Text = name;
            Click(form, "OK");
        });

        /// <summary>
        /// The Shop file is opened only once the window is shown.
        /// </summary>
        static Func<Action> WhenOpened(ScraperForm window) => When(() => window.Visible, () => window.OpenMRUFile(ShopFile));

        [Fact]
        public void CopyThenPasteOfAGlobalGivesItsValue() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () =>
                {
                    // The global is added through the project rather than the explorer, so its
                    // node exists before Copy is pressed.
                    window.Project.Assignments.Add(LambdaCompiler.CompileAssignment(window.Project.Assignments.Generator, "Greeting = \"hello world\""));
                    Press(Node(window, "Globals", "Greeting"), "Copy");
                    // Paste goes on the top Globals node, whose parent is null, and asks for a
                    // name; the next step answers it with "Pasted".
                    Press(Node(window, null, "Globals"), "Paste");
                }),
                OnName("Pasted"),
                When(() => window.Project.Assignments.Any(a => a.Name == "Pasted"), () =>
                {
                    // The pasted global keeps the copied value under its new name.
                    Assert.Equal("Pasted = \"hello world\"", window.Project.Assignments.Single(a => a.Name == "Pasted").Code);
                    Menu(window, "File", "Save");
                    // Mono's clipboard would stay owned by this domain's window, and later tests would wait on it.
                    Clipboard.Clear();
                }));
        });

        [Fact]
        public void OpenEditorsFollowTheirItemsCloseWithThemAndComeToTheFront() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // An editor that was closed may still be listed under the same title, so only the one
            // not yet disposed counts. Two live editors with one title fail Single.
            EditorForm Editor(string name) => All<EditorForm>(window).Single(f => f.Text == name && !f.IsDisposed);
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () =>
                {
                    // A second global gives a second editor to switch to before Main is brought
                    // back.
                    window.Project.Assignments.Add(LambdaCompiler.CompileAssignment(window.Project.Assignments.Generator, "Other = 1"));
                    // Price's editor is open before the rename, so the rename has to retitle it.
                    DoubleClick(Node(window, "Selectors", "Price"));
                    Press(Node(window, "Selectors", "Price"), "Rename Selector");
                }),
                OnName("Cost"),
                When(() => window.Project.Kinds.Any(k => k.Name == "Cost"), () =>
                {
                    // The editor is found under the new name, Cost, so it followed the rename.
                    All<TextBox>(Editor("Cost")).Single().Text = "{\"css\":\".cost\"}";
                    Click(Editor("Cost"), "Apply");
                    Assert.Equal("{\"css\":\".cost\"}", window.Project.Kinds.Single().Json);

                    DoubleClick(Node(window, "Globals", "Main"));
                    Click(Editor("Main"), "Apply");
                    DoubleClick(Node(window, "Globals", "Other"));
                    // Opening Main again reuses its editor and makes it the active content of its
                    // pane.
                    DoubleClick(Node(window, "Globals", "Main"));
                    Assert.Same(Editor("Main"), Editor("Main").Pane.ActiveContent);

                    DoubleClick(Node(window, "Gatherers", "Title"));
                    var title = Editor("Title");
                    // The editor is held before the removal, because Editor("Title") skips
                    // disposed editors and would find nothing afterwards.
                    Press(Node(window, "Gatherers", "Title"), "Remove Gatherer");
                    Assert.True(title.IsDisposed);
                    Menu(window, "File", "Save");
                }));
        });

        [Fact]
        public void RenameToANameInUseIsRefusedAndTheSavedProjectOpensAgain() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () =>
                {
                    window.Project.Assignments.Add(LambdaCompiler.CompileAssignment(window.Project.Assignments.Generator, "Zed = 1"));
                    // Renaming Zed to Main is refused with a message. The name dialog then comes
                    // back and is cancelled.
                    Press(Node(window, "Globals", "Zed"), "Rename Global");
                }),
                OnName("Main"),
                OnMessageBox("An element named 'Main' already exists.", "OK"),
                On<EnterNameForm>(form => Click(form, "Cancel")),
                Then(() => Menu(window, "File", "Save")));
            // Reads the saved file from disk. Names are sorted because the order of the
            // assignments is not what is checked.
            using (var project = CefSharpScraper.Project.ScraperProject.Load(ShopFile, false, () => true, _ => { }, out _))
                Assert.Equal(new[] { "Main", "Zed" }, project.Assignments.Select(a => a.Name).OrderBy(n => n));
        });

        [Fact]
        public void CancelOnTheSaveQuestionKeepsTheProjectAndSaysSo() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            CefSharpScraper.Project.ScraperProject first = null;
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () =>
                {
                    first = window.Project;
                    // The added selector leaves the project with unsaved changes, so reopening it
                    // asks whether to save.
                    first.Kinds.Add(new CefSharpScraper.Project.NamedKind("Name", "{}"));
                    Menu(window, "File", "Recent Files", ShopFile);
                }),
                OnMessageBox("Save changes to Shop?", "Cancel"),
                OnMessageBox("User aborted.", "OK"),
                Then(() =>
                {
                    // Cancel means no reload: the same project object stays, and so does its
                    // unsaved selector.
                    Assert.Same(first, window.Project);
                    Assert.Contains(first.Kinds, k => k.Name == "Name");
                    Menu(window, "File", "Save");
                }));
        });

        // A step that finds a dialog open answers it, so that the next step checks in the window's own loop.
        [Fact]
        public void ProjectWithNewGathererAndFilterReopensWithoutWarning() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            // Set only when a tip form shows while the project is being reopened.
            var warned = false;
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () => Press(Node(window, "Scripting", "Gatherers"), "Create Gatherer")),
                OnName("Name"),
                Then(() => Press(Node(window, "Scripting", "Filters"), "Create Filter")),
                OnName("Tag"),
                Then(() =>
                {
                    Menu(window, "File", "Save");
                    Menu(window, "File", "New...");
                }),
                On<NewProjectDialog>(dialog => CreateIn(dialog, "Other")),
                When(() => window.Text == "Helium Scraper - Other.hss", () => Menu(window, "File", "Recent Files", ShopFile)),
                When(() => Application.OpenForms.OfType<TipForm>().Any(f => f.Visible) || window.Text == "Helium Scraper - Shop.hss", () =>
                {
                    // ToList comes first, because pressing "No" closes the tip and changes
                    // OpenForms while it is being read.
                    foreach (var tip in Application.OpenForms.OfType<TipForm>().Where(f => f.Visible).ToList())
                    {
                        warned = true;
                        Click(tip, "No");
                    }
                }),
                Then(() =>
                {
                    Assert.False(warned);
                    // The filter created as Tag is listed among the gatherers after the reopen.
                    Assert.Contains(window.Project.KindGatherers, g => g.Name == "Tag");
                }));
        });

        [Fact]
        public void OpenProjectReopensFromRecentFiles() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            CefSharpScraper.Project.ScraperProject first = null;
            Drive(window,
                WhenOpened(window),
                When(() => window.Project != null, () =>
                {
                    first = window.Project;
                    Menu(window, "File", "Recent Files", ShopFile);
                }),
                When(() => OpenMessageBox() != null || window.Project != null && window.Project != first, () =>
                {
                    // Reopening may or may not show a message box. The step waits for either
                    // outcome, and the box is answered on its own thread through Invoke.
                    if (OpenMessageBox() is Form box) box.Invoke(new Action(() => Click(box, "OK")));
                }),
                Then(() =>
                {
                    // Reopening from recent files loads a new project object.
                    Assert.NotSame(first, window.Project);
                    Assert.Equal("Price", window.Project.Kinds.Single().Name);
                }));
        });
    }
}
