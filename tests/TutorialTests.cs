/*
 * These tests drive the main window with the Ui steps, and most steps wait until the latest card
 * sent to the tutorial window contains a given text. The static handler added by StartListening
 * saves each card from TutorialIPC.MessageReceived in Card, which every step then reads, so
 * StartListening has to run before Drive starts. The first three tests follow the list tutorial
 * from the Help menu through quitting, restarting, undoing and pointing at controls. The last test
 * calls TutorialStateWatcher directly. It uses a history recorded by MetaProjectHistoryManager and
 * checks the state, step and restore point after each change to the project.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Forms.Tutorials;
using CefSharpScraper.Forms.Tutorials.Cards;
using CefSharpScraper.Licensing;
using CefSharpScraper.Project;
using WinForms;
using WinForms.Nodes;
using Xunit;
using static CefSharpScraper.UnitTests.MainWindowTests;
using static CefSharpScraper.UnitTests.Ui;

namespace CefSharpScraper.UnitTests
{
    /// <summary>The list tutorial, started from the Help menu, its window and the state of its history.</summary>
    public class TutorialTests
    {
        /// <summary>The card the tutorial window was sent last.</summary>
        static CardInfo Card;

        /// <summary>
        /// The handler overwrites Card on every message, so a step only ever sees the newest card
        /// and never a queue of earlier ones.
        /// </summary>
        static void StartListening() => TutorialIPC.MessageReceived += (s, e) => Card = e.Card;

        /// <summary>
        /// The null-conditional plus == true keeps the condition false until the first card
        /// arrives, so the step waits instead of throwing. Because Card keeps the last card,
        /// consecutive steps need texts that the card before them does not contain.
        /// </summary>
        static Func<Action> OnCard(string text, Action act) => When(() => Card?.Html.Contains(text) == true, act);

        /// <summary>
        /// SingleOrDefault gives null once the tutorial window has closed, and the first test's
        /// last step waits for that; it throws if two tutorial windows are open.
        /// </summary>
        static TutorialForm Window() => Application.OpenForms.OfType<TutorialForm>().SingleOrDefault();

        /// <summary>
        /// ToolStripItem.Bounds is relative to its owning strip, so it is converted to screen
        /// coordinates to compare with the card's pointer rectangle.
        /// </summary>
        static Rectangle At(ToolStripItem item) => item.Owner.RectangleToScreen(item.Bounds);

        /// <summary>
        /// Assumes exactly one MainBrowser and one ToolStrip inside it; Single throws otherwise.
        /// </summary>
        static ToolStrip BrowserBar(Form window) => All<ToolStrip>(All<MainBrowser>(window).Single()).Single();

        static AssignmentEditor Editor(Form window) => All<AssignmentEditor>(window).Single();

        /// <summary>
        /// Opening the Shop file by hand on the settings card makes the tutorial ask for a restart.
        /// After the restart, deleting the Price selector makes it ask for an undo, and Undo brings
        /// Price back before Quit closes the tutorial window.
        /// </summary>
        [Fact]
        public void HelpStartsTheListTutorialWhoseWindowQuitsRestartsAndUndoes() => Isolated.Run(() =>
        {
            var window = ShopWindow();
            StartListening();
            Drive(window,
                When(() => window.Visible, () => Menu(window, "Help", "Tutorials", "List Tutorial")),
                OnCard("This tutorial will teach", () =>
                {
                    // Checks that the window itself shows the intro text, not only that the card
                    // HTML contains it.
                    Assert.Contains(All<Label>(Window()), l => l.Text.StartsWith("This tutorial will teach you how to write an agent"));
                    Click(Window(), "Next");
                }),
                OnCard("Go to <b>File &gt; Settings</b>", () => window.OpenMRUFile(ShopFile)),
                OnCard("Press <b>Restart</b>", () => Click(Window(), "Restart")),
                OnCard("This tutorial will teach", () =>
                {
                    // Each explorer TreeNode carries an EditableNode in its Tag, and its NodeInfo
                    // supplies the same buttons the explorer shows for that node.
                    var node = (EditableNode)Ui.Nodes(Explorer(window).Nodes).Single(n => n.Text == "Price").Tag;
                    node.NodeInfo.GetButtons().First(b => b.Text == "Delete Selector").Click(node.NodeInfo);
                }),
                OnCard("Press <b>Undo</b>", () =>
                {
                    // The Shop project holds Price as its only selector, so deleting it leaves
                    // Kinds empty and Undo must restore exactly that one.
                    Assert.Empty(window.Project.Kinds);
                    Click(Window(), "Undo");
                }),
                OnCard("This tutorial will teach", () =>
                {
                    Assert.Equal("Price", window.Project.Kinds.Single().Name);
                    Click(Window(), "Quit");
                }),
                When(() => Window() == null, () => window.Project.Save()));
        });

        /// <summary>
        /// Starts without a project and checks that each card's rectangle matches the screen bounds
        /// of the control it names, from the File menu to the address bar.
        /// </summary>
        [Fact]
        public void CardsFollowTheUserFromTheSettingsToTheAddressBarPointingAtEachControl() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            var window = new ScraperForm();
            StartListening();
            // Set in the "Click File" step and read in the next one; Drive runs steps in order, so
            // it is assigned before it is used.
            ToolStripMenuItem file = null;
            Drive(window,
                When(() => window.Visible, () => Menu(window, "Help", "Tutorials", "List Tutorial")),
                OnCard("This tutorial will teach", () => Click(Window(), "Next")),
                OnCard("Go to <b>File &gt; Settings</b>", () => Menu(window, "File", "Settings...")),
                When(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Settings"), () =>
                {
                    var form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Settings");
                    var settings = All<PropertyGrid>(form).Single().SelectedObject;
                    // Goes through the TypeDescriptor property that the grid edits, as the user
                    // would, rather than assigning the setting object directly; the lookup is
                    // case-sensitive.
                    TypeDescriptor.GetProperties(settings).Find("WizardGenerationMode", false).SetValue(settings, WizardGenerationMode.Unlocked);
                    Click(form, "Close");
                }),
                OnCard("Click <b>File</b>", () =>
                {
                    file = (ToolStripMenuItem)window.MainMenuStrip.Items["fileToolStripMenuItem"];
                    // The card must point exactly at the File menu's screen rectangle before the
                    // drop-down is opened by code.
                    Assert.Equal(At(file), Card.Rectangle.Bounds);
                    file.ShowDropDown();
                }),
                OnCard("press the <b>New</b> item", () =>
                {
                    Assert.Equal(At(file.DropDownItems["newToolStripMenuItem"]), Card.Rectangle.Bounds);
                    file.DropDownItems["newToolStripMenuItem"].PerformClick();
                }),
                OnCard("Enter a name for the project", () =>
                {
                    var dialog = Application.OpenForms.OfType<NewProjectDialog>().Single();
                    // For a top-level dialog, Bounds are already screen coordinates, so they
                    // compare directly with the card rectangle.
                    Assert.Equal(dialog.Bounds, Card.Rectangle.Bounds);
                    CreateIn(dialog, "Jobs");
                }),
                OnCard("browser address bar", () =>
                {
                    // The address bar card is informational, not an action the user must perform.
                    Assert.Equal(CardCat.Info, Card.Category);
                    Assert.Equal(At(BrowserBar(window).Items["urlTextBox"]), Card.Rectangle.Bounds);
                    window.Project.Save();
                }));
        });

        /// <summary>
        /// Unlocks the generation mode through UserSettings instead of the Settings dialog, so the
        /// run goes straight from New to the address bar cards. It adds a Load Page action and
        /// starts a Turn Pages action, until creating a selector needs a browser engine.
        /// </summary>
        [Fact]
        public void TheStepsFollowTheLoadPageActionAndStopWhereTheyNeedThePage() => Isolated.Run(() =>
        {
            TrialManager.StartTrial();
            UserSettings.Current.WizardGenerationMode = WizardGenerationMode.Unlocked;
            var window = new ScraperForm();
            StartListening();
            Drive(window,
                When(() => window.Visible, () =>
                {
                    Menu(window, "Help", "Tutorials", "List Tutorial");
                    Menu(window, "File", "New...");
                }),
                On<NewProjectDialog>(dialog => CreateIn(dialog, "Jobs")),
                OnCard("browser address bar", () => Click(Window(), "Next")),
                OnCard("by typing or copying/pasting the URL", () =>
                {
                    // Typing into the text box and pressing Go is how the user loads a page; the
                    // card waits for that before moving on.
                    BrowserBar(window).Items["urlTextBox"].Text = "https://tutorial.sample-jobs.example/";
                    BrowserBar(window).Items["goButton"].PerformClick();
                }),
                OnCard("The first action must usually load", () => Click(Window(), "Next")),
                OnCard("Expand the <b>Globals</b>", () => DoubleClick(Ui.Nodes(Explorer(window).Nodes).Single(n => n.Text == "Main"))),
                OnCard("Click the wizard button", () => Editor(window).WizardMenu.DropDownItems["Load Page"].PerformClick()),
                OnCard("Press the <b>Done</b> button", () => Editor(window).CurrentWizard.Navigator.FindToolStripItem("toolStrip1", "doneButton").PerformClick()),
                // The project's history now holds the expected commands, so the next step shows.
                OnCard("an action that turns the pages", () => Click(Window(), "Next")),
                OnCard("Click the wizard button", () => Editor(window).WizardMenu.DropDownItems["Turn Pages"].PerformClick()),
                OnCard("Click the <b>Show Selection</b> button", () => BrowserBar(window).Items["selectingButton"].PerformClick()),
                OnCard("When selection mode is on", () => Click(Window(), "Next")),
                OnCard("click the next page link", () => ((Control)Editor(window).CurrentWizard).FindControl<ButtonEx>("newKindButton").PerformClick()),
                OnMessageBox("No browser engine", "OK"),
                Then(() =>
                {
                    // After the engine message box is dismissed, the card must not have advanced,
                    // because the selector step needs the page.
                    Assert.StartsWith("Scroll to the bottom of the page and click the next page link", Card.Html);
                    window.Project.Save();
                }));
        });

        /// <summary>
        /// Expected history: creating the project, then adding A, then adding B. The asserts below
        /// show Step counting how many of those the current project has matched.
        /// </summary>
        [Fact]
        public void TheWatcherComparesRecordedHistoriesStepByStep() => Isolated.Run(() =>
        {
            var window = new ScraperForm();
            var recorder = new MetaProjectHistoryManager(window);
            window.Project = ScraperProject.Create(Isolated.NewHome(), "Shop");
            window.Project.Kinds.Add(new NamedKind("A", "{}"));
            window.Project.Kinds.Add(new NamedKind("B", "{}"));
            // Passing the recorded history through SerializeHistory and DeserializeHistory gives
            // the watcher the same form a stored history takes.
            var expected = MetaProjectHistoryManager.DeserializeHistory(MetaProjectHistoryManager.SerializeHistory(recorder.History), false);
            recorder.Dispose();
            var watcher = new TutorialStateWatcher(window, expected);
            // Comparing the three values as one tuple makes a failure show all of them at once.
            void Is(TutorialMetaState state, int step, bool restorePoint) =>
                Assert.Equal((state, step, restorePoint), (watcher.State.MetaState, watcher.State.Step, watcher.State.HasRestorePoint));

            Is(TutorialMetaState.Running, 0, false);
            // A newly created project matches the first recorded command, so the step moves from 0
            // to 1.
            window.Project = ScraperProject.Create(Isolated.NewHome(), "Shop");
            var project = window.Project;
            Is(TutorialMetaState.Running, 1, false);
            project.Kinds.Add(new NamedKind("C", "{}"));
            // C differs from A, the expected second command, so the step stays at 1 and the
            // watcher asks for an undo.
            Is(TutorialMetaState.NeedsUndo, 1, false);
            watcher.Restore();
            Assert.Empty(project.Kinds);
            // After a forced restore the state reads NeedsUndo again, and only a further Restore
            // returns to Running at step 1.
            watcher.ForceRestore();
            Is(TutorialMetaState.NeedsUndo, 1, false);
            watcher.Restore();
            Is(TutorialMetaState.Running, 1, false);

            // Undo goes back before every restore point of a step already passed.
            project.Kinds.Add(new NamedKind("A", "{}"));
            watcher.FlagRestorePoint(1);
            // Adding A matches step 2; flagging a restore point for step 1 sets HasRestorePoint.
            Is(TutorialMetaState.Running, 2, true);
            watcher.Restore();
            Is(TutorialMetaState.Running, 1, false);
            Assert.Empty(project.Kinds);
            project.Kinds.Add(new NamedKind("A", "{}"));
            project.Kinds.Add(new NamedKind("B", "{}"));
            // Adding B completes all three recorded commands.
            Is(TutorialMetaState.Completed, 3, true);
            watcher.FlagRestorePoint(2);
            Is(TutorialMetaState.Completed, 3, true);
            watcher.Restore();
            Is(TutorialMetaState.Running, 1, false);
            Assert.Empty(project.Kinds);

            // Unloading the project leaves nothing to compare; opening one cannot be undone.
            project.Save();
            // Keeps the path so the same project can be loaded after it is unloaded.
            var file = project.ProjectFilePath;
            window.Project = null;
            // With no project there is nothing to compare, so the state is Unknown at step 0.
            Is(TutorialMetaState.Unknown, 0, false);
            window.Project = ScraperProject.Load(file, false, () => true, _ => { }, out _);
            // A loaded project does not match a history that begins with creating one, so only a
            // restart can bring it back to Running at step 0.
            Is(TutorialMetaState.NeedsRestart, 0, false);
            watcher.Restart();
            Is(TutorialMetaState.Running, 0, false);
            watcher.Dispose();
        });
    }
}
