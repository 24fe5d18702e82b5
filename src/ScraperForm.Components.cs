/*
 * Builds the main window in code: a docking panel, a status strip and a menu bar whose items open
 * dialogs or show tool windows that are made once and then shown again as needed. It also holds
 * the state that the open project shares with these windows: the browser context, the undo
 * history, the saved elements and a temporary database. Setting Project is the one path for
 * changing projects. It disposes the old browser context, makes a new one around the main
 * browser's recorder, tells the window the project changed, and then disposes the old project.
 * OnLoad lets the window open only if the license check passes, and then starts from the command
 * line. Closing asks UserAllowsSwitchProject first; if that allows it, the project is cleared
 * before the temporary database and the history are disposed.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Data;
using CefSharpScraper.Forms;
using CefSharpScraper.Forms.Licensing;
using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Forms.Tutorials;
using CefSharpScraper.Lambda;
using CefSharpScraper.Licensing;
using CefSharpScraper.Project;
using CefSharpShared;
using CefSharpShared.States;
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using Utilities;
using WeifenLuo.WinFormsUI.Docking;

namespace CefSharpScraper
{
    /// <summary>The main window's controls, menus and docked windows, and the state they share.</summary>
    public partial class ScraperForm
    {
        private DockPanel dockPanel;
        private ScraperStatusStrip statusStrip;
        private MenuStrip menuStrip;
        /// <summary>
        /// These are set inside the Menu and Item calls in InitializeComponent. UpdateUndoRedo
        /// enables or disables the undo and redo items, and the recent files item is handed to the
        /// MRU manager, which fills it.
        /// </summary>
        private ToolStripMenuItem recentFilesToolStripMenuItem, saveToolStripMenuItem, saveAsToolStripMenuItem,
            projectSettingsToolStripMenuItem, dynamicInjectToolStripMenuItem, blockedURLsToolStripMenuItem,
            undoToolStripMenuItem, redoToolStripMenuItem;

        private ProjectExplorer ProjectExplorer;
        /// <summary>
        /// Each window is made once in InitializeComponent, and the View and Project menus show
        /// that same instance again. The DockContent windows and the editor and console windows set
        /// HideOnClose, so closing them only hides them and keeps their contents.
        /// </summary>
        private DockContent ExplorerForm, BrowserForm;
        private BrowserTabControl BrowserTabControl;
        /// <summary>
        /// Its Recorder is the only browser given to the project's context in the Project setter,
        /// and the only one that GetAllBrowsers and GetBrowsers return.
        /// </summary>
        internal MainBrowser MainBrowser;
        private CodeEditorForm CodeEditor;
        private ConsoleForm Console;
        private ToolForm<SqlControl> SqlForm;
        private ToolForm<DynamicInjectControl> DynamicInjectForm;
        private ToolForm<BlockedListControl> BlockedListForm;
        private ToolForm<LogControl> LogForm;
        private ToolForm<BrowsersDisplay> BrowsersForm;
        private MRUManager _MRUManager;
        /// <summary>
        /// Made in the constructor with this window. Its HistoryChanged event keeps the Undo and
        /// Redo items up to date, and it is disposed in OnFormClosed.
        /// </summary>
        private MetaProjectHistoryManager HistoryManager;

        private readonly EditorManager ProjectEditorManager = new EditorManager();
        private readonly DisposableSet ProjectDisposables = new DisposableSet();
        /// <summary>
        /// Made in the constructor with the synchronization context of the thread that builds the
        /// window. Every new ScraperContext receives this same instance.
        /// </summary>
        private readonly SavedState.SavedElements SavedElements;
        /// <summary>
        /// Every ScraperContext gets this same database. It is not disposed when the project
        /// changes, only in OnFormClosed.
        /// </summary>
        private readonly TemporaryDatabase TemporaryData = new TemporaryDatabase();
        private readonly UILambdaRunner Runner = new UILambdaRunner();
        private readonly string[] ExcludedNamespaces = new string[0];
        /// <summary>The context of the main browser, for the open project.</summary>
        private ScraperContext BrowserContext;
        private readonly BrowserSizeManager BrowserSizeManager = new BrowserSizeManager();
        private readonly TaskQueue SetBrowserCodeQueue = new TaskQueue();
        private readonly RequestPile IgnoreProjectChanges = new RequestPile();
        private string _CurrentFilePath;
        private ScraperProject _Project;

        public ISyncContext SyncContext { get; }
        public readonly IProperty<DatabaseLog> CurrentLogProperty = Property.FromValue<DatabaseLog>(null, _ => { }, _ => { });
        public bool ReadOnly => false;
        public event EventHandler ProjectChanged;
        public DockPanel DockPanel => dockPanel;
        public ScraperStatusStrip StatusStrip => statusStrip;
        /// <summary>
        /// A single manager for the whole process. The constructor gives it the saved proxy list
        /// and the callback it uses to change a browser's proxy.
        /// </summary>
        private ProxyManager ProxyManager => ProxyManager.Instance;

        public ScraperForm()
        {
            // Runs first because the lines below use the controls it makes: UpdateUndoRedo needs
            // the undo and redo items, and the Project setter needs MainBrowser.
            InitializeComponent();
            SyncContext = new ControlSyncContext(this);
            // Read after InitializeComponent has made controls on this thread, so it is the UI
            // thread's context.
            SavedElements = new SavedState.SavedElements(SynchronizationContext.Current);
            HistoryManager = new MetaProjectHistoryManager(this);
            // Goes through SyncInvoke, so a history change raised off the UI thread still updates
            // the menu items on the UI thread.
            HistoryManager.HistoryChanged += (s, e) => SyncInvoke(UpdateUndoRedo);
            // Sets the items for the empty history, before any change has been made.
            UpdateUndoRedo();
            ProxyManager.Proxies = ProxySettings.Current.Proxies.ToImmutableList();
            // The manager calls back with a browser id and a proxy. No cancellation token is
            // passed on, so a proxy change started this way cannot be cancelled.
            ProxyManager.SetBrowsersProxy = (browserId, proxyInfo) => UpdateBrowserProxy(proxyInfo, browserId, CancellationToken.None);
            // The callback that CreateEnvironmentLoadedCallback makes runs on a pool thread and is
            // not awaited, so the constructor returns before it finishes.
            Task.Run(CreateEnvironmentLoadedCallback());
            // Sets the window up for having no project. _Project is already null, so the setter
            // would have nothing to close.
            OnProjectChanged(null);
        }

        /// <summary>Setting it closes the project that was open and sets the window up for the new one.</summary>
        public ScraperProject Project
        {
            get => _Project;
            set
            {
                // The new value is stored first, so code run from OnProjectChanged sees the new
                // Project. The old context is disposed before the new one is made. The old project
                // is disposed last, and only if it is a different object, so setting the same
                // project again rebuilds the context but keeps the project. Setting null leaves
                // BrowserContext null.
                var old = _Project;
                _Project = value;
                BrowserContext?.Dispose();
                // The context gets the main browser's recorder as its only browser, and the same
                // SavedElements and TemporaryData as every earlier context.
                BrowserContext = value == null ? null : new ScraperContext(HeliumConverter.Instance, value, this, Countable.Unit(MainBrowser.Recorder), 1, SavedElements, TemporaryData);
                OnProjectChanged(value);
                if (old != value) old?.Dispose();
            }
        }

        /// <summary>
        /// Builds the menus with the Menu and Item helpers, so each item's Name follows the pattern
        /// of ItemName. Recent Files gets no click handler; the MRU manager fills it. Menu handlers
        /// refer to windows that are made further down in this method; this works because the
        /// handlers run only when an item is clicked. The dock panel is added before the strips, so
        /// it sits at the front of the docking order and fills the space the strips leave. At start
        /// only the browser and the project explorer are shown.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Helium Scraper";
            Size = new System.Drawing.Size(1200, 800);
            dockPanel = new DockPanel { Dock = DockStyle.Fill, Theme = new PlainTheme(), DocumentStyle = DocumentStyle.DockingWindow };
            statusStrip = new ScraperStatusStrip();
            menuStrip = new MenuStrip { Name = "menuStrip1" };

            menuStrip.Items.Add(Menu("&File",
                Item("&New...", NewProject),
                Item("&Open...", OpenProject),
                recentFilesToolStripMenuItem = Item("Recent Files", null),
                new ToolStripSeparator(),
                saveToolStripMenuItem = Item("&Save", SaveProject),
                saveAsToolStripMenuItem = Item("Save &As...", saveAsToolStripMenuItem_Click),
                new ToolStripSeparator(),
                Item("Se&ttings...", ShowSettings),
                Item("&Proxies...", (s, e) =>
                {
                    using (var form = new ProxyListForm()) form.ShowDialog(this);
                }),
                new ToolStripSeparator(),
                Item("E&xit", (s, e) => Close())));
            menuStrip.Items.Add(Menu("&Edit",
                undoToolStripMenuItem = Item("&Undo", (s, e) => UndoOrRedo(() => HistoryManager.Undo())),
                redoToolStripMenuItem = Item("&Redo", (s, e) => UndoOrRedo(() => HistoryManager.Redo()))));
            undoToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Z;
            redoToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Y;
            menuStrip.Items.Add(Menu("&Project",
                projectSettingsToolStripMenuItem = Item("Project &Settings...", ShowProjectSettings),
                dynamicInjectToolStripMenuItem = Item("&Dynamic Inject", (s, e) => DynamicInjectForm.Show(dockPanel, DockState.DockBottom)),
                blockedURLsToolStripMenuItem = Item("&Blocked URLs", (s, e) => BlockedListForm.Show(dockPanel, DockState.DockBottom))));
            menuStrip.Items.Add(Menu("&View",
                Item("Project &Explorer", (s, e) => ExplorerForm.Show(dockPanel, DockState.DockLeft)),
                Item("&Browser", (s, e) => BrowserForm.Show(dockPanel, DockState.Document)),
                Item("&Code", (s, e) => CodeEditor.Show(dockPanel, DockState.Document)),
                Item("C&onsole", (s, e) => Console.Show(dockPanel, DockState.DockBottom)),
                Item("&SQL", (s, e) => SqlForm.Show(dockPanel, DockState.DockBottom)),
                Item("&Log", (s, e) => ShowLog(true)),
                Item("&Offscreen Browsers", (s, e) => BrowsersForm.Show(dockPanel, DockState.DockBottom))));
            menuStrip.Items.Add(Menu("&Help",
                Item("&License...", (s, e) =>
                {
                    using (var form = new LicensingForm()) form.ShowDialog(this);
                }),
                Menu("&Tutorials", Item("&List Tutorial", (s, e) => new ListTutorial(this).Start()))));
            _MRUManager = new MRUManager(recentFilesToolStripMenuItem, this);

            Controls.Add(dockPanel);
            Controls.Add(statusStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;

            MainBrowser = new MainBrowser { Dock = DockStyle.Fill };
            BrowserTabControl = new BrowserTabControl { Dock = DockStyle.Fill };
            BrowserTabControl.TabPages.Add(new TabPage("Main") { Controls = { MainBrowser } });
            BrowserForm = new DockContent { Text = "Browser", HideOnClose = true, Controls = { BrowserTabControl } };

            ProjectExplorer = new ProjectExplorer(ProjectEditorManager, this) { Dock = DockStyle.Fill, Browser = MainBrowser, Runner = Runner };
            ExplorerForm = new DockContent { Text = "Project Explorer", HideOnClose = true, Controls = { ProjectExplorer } };

            CodeEditor = new CodeEditorForm { HideOnClose = true };
            Console = new ConsoleForm { HideOnClose = true };
            SqlForm = new ToolForm<SqlControl>("SQL");
            DynamicInjectForm = new ToolForm<DynamicInjectControl>("Dynamic Inject");
            BlockedListForm = new ToolForm<BlockedListControl>("Blocked URLs");
            LogForm = new ToolForm<LogControl>("Log");
            BrowsersForm = new ToolForm<BrowsersDisplay>("Offscreen Browsers");

            BrowserForm.Show(dockPanel, DockState.Document);
            ExplorerForm.Show(dockPanel, DockState.DockLeft);
        }

        /// <summary>
        /// A menu's name comes from ItemName too, so "&amp;File" becomes fileToolStripMenuItem.
        /// </summary>
        private static ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
        {
            var menu = new ToolStripMenuItem(text) { Name = ItemName(text) };
            menu.DropDownItems.AddRange(items);
            return menu;
        }

        /// <summary>
        /// Passing a null handler adds no click handler. That is why Recent Files does nothing when
        /// clicked until the MRU manager gives it sub-items.
        /// </summary>
        private static ToolStripMenuItem Item(string text, EventHandler click) => new ToolStripMenuItem(text, null, click, ItemName(text));

        /// <summary>An item's name as its field is named: "Save &amp;As..." is saveAsToolStripMenuItem.</summary>
        private static string ItemName(string text)
        {
            // Only "&", "." and spaces are removed. "E&xit" gives "Exit" and then
            // exitToolStripMenuItem. Text that is empty after removal throws at words[0].
            var words = text.Replace("&", "").Replace(".", "").Replace(" ", "");
            return char.ToLower(words[0]) + words.Substring(1) + "ToolStripMenuItem";
        }

        /// <summary>Shows the licensing form while the license or the trial does not allow the program to run.</summary>
        internal static bool LicenseAllows()
        {
            // The check runs a second time after the dialog closes, because the user may have
            // entered a license in it. The result is false if the dialog ends without the check
            // passing.
            if (!Authenticator.CanContinue())
                using (var form = new LicensingForm()) form.ShowDialog();
            return Authenticator.CanContinue();
        }

        /// <summary>The main window opens only while the license or the trial allows it.</summary>
        protected override void OnLoad(EventArgs e)
        {
            // The splash closes before the license dialog can appear.
            SplashScreen.CloseSplash();
            if (!LicenseAllows())
            {
                // Returning before base.OnLoad means the Load event is never raised for a window
                // that failed the license check.
                Close();
                return;
            }
            // The last use is recorded only after the license check has passed.
            TrialManager.SaveLastUsed();
            base.OnLoad(e);
            // Not awaited, so OnLoad returns and the window can show while the command line is
            // still being handled.
            StartFromCommandLine().Forget();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // If the user does not allow the switch, closing is cancelled. Otherwise setting
            // Project to null disposes the project and its context while the window still exists.
            // base.OnFormClosing runs in both cases and sees e.Cancel.
            if (!UserAllowsSwitchProject())
                e.Cancel = true;
            else
                Project = null;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposed only here because every project's context shares it.
            TemporaryData.Dispose();
            HistoryManager.Dispose();
            base.OnFormClosed(e);
        }

        private async void NewProject(object sender, EventArgs e)
        {
            using (var dialog = new NewProjectDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Read on the UI thread, before the pool thread runs. The task below then uses
                    // only these strings, not the dialog.
                    string folder = dialog.ProjectFolder, name = dialog.ProjectName;
                    // SwitchProject receives a factory. The folder and the project are created on
                    // a pool thread, and an exception from either reaches the catch below.
                    await SwitchProject(() => Task.Run(() =>
                    {
                        Directory.CreateDirectory(folder);
                        return ScraperProject.Create(folder, name);
                    }));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private async void OpenProject(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Projects (*.hss)|*.hss", InitialDirectory = Globals.ProjectsFolder })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await UILoadProject(dialog.FileName, true, false);
        }

        /// <summary>
        /// Not awaited; the task is handed to Forget.
        /// </summary>
        public void OpenMRUFile(string fileName) => UILoadProject(fileName, true, false).Forget();

        private void SaveProject(object sender, EventArgs e)
        {
            try
            {
                Project.Save();
                // Shown only after Save has returned without throwing.
                statusStrip.LeftStatus.Post("Saved", 3000);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>Copies the saved project to a new folder and name, and opens the copy.</summary>
        private async Task SaveProjectAs(string folder, string name)
        {
            // Both lists are read before the switch, while Project is still open. Files are paired
            // by index, so GetProjectFiles must list the same files in the same order for the old
            // and the new names.
            var oldFiles = ScraperProject.GetProjectFiles(Project.FolderPath, Project.ProjectName).ToList();
            var newFiles = ScraperProject.GetProjectFiles(folder, name).ToList();
            Project.Save();
            // Closes the current project before the files are copied. If a copy throws after this
            // point, the method ends with no project open.
            await SwitchProject(() => Task.FromResult<ScraperProject>(null));
            Directory.CreateDirectory(folder);
            // File.Copy does not overwrite, so a file that already exists at the new path throws.
            for (int i = 0; i < oldFiles.Count; i++)
                File.Copy(oldFiles[i], newFiles[i]);
            // The first file in the list is the one that is loaded as the new project.
            await LoadProject(newFiles[0], false, true);
            // Saves again under the new name, but only if a project is open after the load.
            Project?.Save();
        }

        private void ShowProjectSettings(object sender, EventArgs e) => ShowPropertyGrid("Project Settings", Project.Settings);

        /// <summary>The user's settings, saved when the window closes.</summary>
        private void ShowSettings(object sender, EventArgs e)
        {
            // The grid edits UserSettings.Current directly. ShowDialog blocks until the window
            // closes, so Save writes what the user left in the grid.
            ShowPropertyGrid("Settings", UserSettings.Current);
            UserSettings.Current.Save();
        }

        private void ShowPropertyGrid(string title, object settings)
        {
            using (var form = new Form { Text = title, Size = new System.Drawing.Size(450, 550), StartPosition = FormStartPosition.CenterParent })
            {
                // The only button closes the window with Cancel, and so does Escape through
                // CancelButton. Changes made in the grid are already in the object and are not
                // undone.
                var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = settings });
                form.Controls.Add(close);
                form.CancelButton = close;
                form.ShowDialog(this);
            }
        }

        private void UpdateUndoRedo()
        {
            // Runs in the constructor and on each HistoryChanged.
            undoToolStripMenuItem.Enabled = HistoryManager.CanUndo;
            redoToolStripMenuItem.Enabled = HistoryManager.CanRedo;
        }

        /// <summary>A command that cannot be run again, such as the undo of a database change, says why and changes nothing.</summary>
        private void UndoOrRedo(Func<bool> act)
        {
            try
            {
                // The returned bool is not used. Only an exception changes what the user sees.
                act();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public IProgressOperation StartProgressOperation(bool changesPercentage = false, string text = null)
        {
            // The left status shows this text until the end callback disposes it.
            var status = statusStrip.LeftStatus.Show(text ?? "Working...");
            return new ProgressOperation(
                changesPercentage ? fraction => SyncInvoke(() => statusStrip.RightStatus.Show($"{fraction:P0}")) : (Action<double>)null,
                () => SyncInvoke(() =>
                {
                    status.Dispose();
                    statusStrip.RightStatus.Show("");
                }));
        }

        public void ShowQuery(string query)
        {
            // The query is set before Run, so Run uses it, and the window is shown before the
            // query runs.
            SqlForm.Control.Query = query;
            SqlForm.Show(dockPanel, DockState.DockBottom);
            SqlForm.Control.Run();
        }

        public void ShowLog(bool scrollToBottom)
        {
            // Reloads before the window is shown. Scrolling happens after the window is shown.
            LogForm.Control.Reload();
            LogForm.Show(dockPanel, DockState.DockBottom);
            if (scrollToBottom) LogForm.Control.ScrollToBottom();
        }

        public void SelectItem(object dataSource) => ProjectExplorer.SelectItem(dataSource);

        /// <summary>
        /// With no project, the log control gets null.
        /// </summary>
        private void UpdateLogProject() => LogForm.Control.Log = Project?.Log;

        private void UpdateCurrentFilePath() => SetCurrentFilePath(Project?.ProjectFilePath);

        /// <summary>
        /// Both methods return the main browser's recorder as the only browser. This one wraps it
        /// in a task that has already completed.
        /// </summary>
        private Task<ILinkedList<FullRecordingBrowser>> GetAllBrowsers() => Task.FromResult(LinkedList.Unit(MainBrowser.Recorder));

        private ICountable<FullRecordingBrowser> GetBrowsers() => Countable.Unit(MainBrowser.Recorder);

        /// <summary>
        /// Runs the action now if this is the UI thread; otherwise it is passed to the UI thread.
        /// </summary>
        private void SyncInvoke(Action action) => SyncContext.InvokeIfRequired(action);

        /// <summary>Stops the processes this program started, such as those of the browser engine.</summary>
        public static void KillProcesses()
        {
            try
            {
                // The WMI query matches only direct children of this process, not their children.
                // The first failure, such as a child that exits between the query and Kill, ends
                // the loop and is logged, so any children after it are left running.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + Process.GetCurrentProcess().Id))
                    foreach (var process in searcher.Get())
                        Process.GetProcessById(Convert.ToInt32(process["ProcessId"])).Kill();
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
            }
        }
    }
}
