/*
 * Loads a scraper project and connects the form, its editors and its browsers to it, or resets
 * them all when no project is open. LoadProject goes through SwitchProject. SwitchProject asks on
 * the UI thread whether unsaved changes may be dropped, builds the project off the UI thread, then
 * assigns Project back on the UI thread. OnProjectChanged disposes everything tied to the previous
 * project, registers an editor factory for each project collection and subscribes to project
 * settings. Browser setting changes are queued on SetBrowserCodeQueue instead of being applied
 * directly. SetCurrentFilePath keeps the window title, the recent-files list and each browser's
 * download folder in step with the project file.
 */
using LambdaGUI.Forms;
using LambdaGUI.Lambda;
using LambdaGUI.Utils;
using Newtonsoft.Json;
using System.Web;
using WeifenLuo.WinFormsUI.Docking;
using CefSharp;
using LambdaGUI;
using static System.Environment;
using Utilities;
using Application = System.Windows.Forms.Application;
using CefSharpScraper.Forms;
using CefSharpScraper.TextManipulation;
using CefSharpShared;
using CefSharpShared.Utils;
using static TreeLanguage.Core.EnvironmentManager;
using CefSharpScraper.Project.Serialization;
using CefSharpScraper.Forms.Licensing;
using CefSharpShared.States;
using System.Management;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using TreeLanguage.Core;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CefSharpScraper.Project.Inputs;
using TreeLanguage;
using System.Threading;
using System.Windows.Forms;
using System.Web.UI.WebControls;
using SourceSetExtensions = Utilities.SourceSetExtensions;
using ObservableSetExtensions = Utilities.ObservableSetExtensions;
using System.Collections.Immutable;

namespace CefSharpScraper
{
    public partial class ScraperForm : Form, ITopElementEditor, IMRUClient, IMainForm
    {
        /// <summary>
        /// The whole switch runs on a pool task. The confirmation is marshalled synchronously to
        /// the UI thread, and the exception thrown there ends the task before getProject is ever
        /// called. A caller awaiting the task then gets an exception and no project is replaced.
        /// </summary>
        private Task SwitchProject(Func<Task<ScraperProject>> getProject)
        {
            return Task.Run(async () =>
            {
                this.SyncInvoke(() =>
                {
                    if (!UserAllowsSwitchProject())
                    {
                        throw new OperationCanceledException("User aborted.");
                    }
                });

                // Only the confirmation and the final assignment touch the UI thread. Awaiting the
                // loader here keeps a slow load from freezing the form.
                var project = await getProject();

                this.SyncInvoke(() =>
                {
                    this.Project = project;
                });
            });
        }
        /// <summary>
        /// saveAfter and databaseWasNew are captured by the loader callbacks and the out argument.
        /// They are only read after SwitchProject has finished, when the load has set them.
        /// </summary>
        private async Task LoadProject(string path, bool alertOnNewDatabase, bool ignoreProjectCode = false)
        {
            bool saveAfter = false;
            bool databaseWasNew = false;
            await SwitchProject(() =>
            {
                // The open project holds its file, so reopening it closes it first.
                if (Project != null && Path.GetFullPath(Project.ProjectFilePath) == Path.GetFullPath(path)) SyncInvoke(() => Project = null);
                // The load runs on yet another pool task. The callbacks below therefore run off
                // the UI thread and must marshal any UI work themselves.
                return Task.Run(() =>
                {
                    return ScraperProject.Load(
                        fullPath: path,
                        readOnly: false,
                        openOnBadCode: () =>
                        {
                            // When project code is to be ignored, the project opens without asking
                            // and saveAfter stays false.
                            if (ignoreProjectCode) return true;

                            //We need to wait for this because we CANNOT load the project before making sure we're ok with this!
                            var result = SyncContext.InvokeIfRequired(() => UserAgreesToOpen());
                            // Item2 is true when the user cleared the "show again" box. The
                            // project is then saved once loading finishes.
                            saveAfter = result.Item2;
                            return result.Item1;
                        },
                        alertOnMissingExtensions: (missing) =>
                        {
                            // Picks the grammatical number: two or more missing extensions read
                            // "extensions are", one reads "extension is".
                            string s = missing.Extensions.Count > 1 ? "s are" : " is";

                            // Each missing extension becomes one line such as 'Name' version 1.0,
                            // and the lines are joined with newlines in the message.
                            var names = missing.Extensions.Select(x => "'" + x.Name + "' version " + x.Version);

                            MessageBox.Show(
                                "The following required extension" + s + " either not installed or outdated." +
                                NewLine + "The project may fail to load or not work as expected." +
                                NewLine + NewLine + names.Join(NewLine));
                        },
                        out databaseWasNew
                    );
                });
            });

            // The save happens only if a project actually ended up loaded; a cancelled or failed
            // switch leaves nothing to save.
            if (saveAfter && this.Project != null)
            {
                this.Project.Save();
            }

            // The tip appears only when the caller asked for it, a project is open and the load
            // reported a newly created database. The setting lets the user suppress it.
            if (this.Project != null & alertOnNewDatabase & databaseWasNew)
            {
                TipForm.Show(
                    title: "Warning",
                    message: $"No database file was found and a new database file has been created.",
                    parent: this,
                    askDontShow: () => Properties.Settings.Default.SkipNewDatabaseMessage);
            }
        }
        /// <summary>
        /// Returns whether Yes was pressed, plus dontAsk, which is true when the user unticked
        /// ShowAgain. The dialog is disposed as soon as it closes.
        /// </summary>
        private (bool yesOrNo, bool dontAsk) UserAgreesToOpen()
        {
            using (var form = new TipForm(" The project you are opening seems to come from another location. It could contain code that could  " + Environment.NewLine +
                                          " compromise your private information. " + Environment.NewLine + Environment.NewLine +
                                          " Would you like to continue opening this project? ",

                                          TipForm.TipFormButtons.YesNo,

                                          "Don't show again for this project"))
            {
                form.Text = "Warning";
                var result = form.ShowDialog(this);
                return (result == DialogResult.Yes, !form.ShowAgain);
            }

        }
        /// <summary>
        /// UI entry point: any failure is shown in a message box instead of propagating to the
        /// caller, including the exception raised when the user declines to switch.
        /// </summary>
        private async Task UILoadProject(string path, bool alertOnNewDatabase, bool ignoreProjectCode)
        {
            try
            {
                await LoadProject(path, alertOnNewDatabase, ignoreProjectCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// async void, so callers cannot await it. The field is set before the first await. Setting
        /// the same path again does nothing at all, not even adding it to the recent-files list.
        /// </summary>
        private async void SetCurrentFilePath(string value)
        {


            if (_CurrentFilePath != value)
            {
                _CurrentFilePath = value;

                // The browser list is fetched once, before the branch, so both the set and the
                // clear case update the same browsers.
                ILinkedList<FullRecordingBrowser> nodes = await GetAllBrowsers();
                if (_CurrentFilePath != null)
                {
                    // A non-null path is recorded as recently used, and the title shows only the
                    // file name without its folder.
                    _MRUManager.Add(value);

                    this.Text = "Helium Scraper - " + Path.GetFileName(value);

                    var folder = Path.GetDirectoryName(value);

                    // Downloads go to a folder derived from the project's directory by
                    // GetDownloadsPath, applied to every browser in parallel.
                    await Task.WhenAll(nodes.Select(b => b.ScrapingBrowser.SetRuntimeSettings(new BrowserRuntimeSettings
                    {
                        DownloadPath = ScraperProject.GetDownloadsPath(folder)
                    })));
                }
                else
                {
                    this.Text = "Helium Scraper";

                    // With no file, the download path is cleared to an empty string on every
                    // browser.
                    await Task.WhenAll(nodes.Select(b => b.ScrapingBrowser.SetRuntimeSettings(new BrowserRuntimeSettings
                    {
                        DownloadPath = ""
                    })));
                }

            }


        }
        /// <summary>
        /// Only the job is enqueued; GetBrowsers is called inside it. The script therefore reaches
        /// the browsers that exist when the job runs, not those that existed at enqueue time.
        /// </summary>
        private void SetDynamicInject(string code)
        {
            SetBrowserCodeQueue.Enqueue(async (_) =>
            {
                await Task.WhenAll(GetBrowsers().Select(x => x.ScrapingBrowser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    DynamicJs = code
                })));
            });
        }
        /// <summary>
        /// The pattern list is converted to its indexed form inside the queued job, so the
        /// conversion also happens when the job runs.
        /// </summary>
        private void SetBlockedList(ICountable<UrlPattern> list)
        {
            SetBrowserCodeQueue.Enqueue(async (_) =>
            {
                await Task.WhenAll(GetBrowsers().Select(x => x.ScrapingBrowser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    UrlBlockList = list.ToIndexed()
                })));
            });
        }
        /// <summary>
        /// Takes a settings object with only some fields set, as the subscriptions below build it,
        /// and sends that same instance to each browser.
        /// </summary>
        private void SetRuntimeSettings(BrowserRuntimeSettings settings)
        {
            SetBrowserCodeQueue.Enqueue(async (_) =>
            {
                await Task.WhenAll(GetBrowsers().Select(b => b.ScrapingBrowser.SetRuntimeSettings(settings)));
            });
        }
        /// <summary>
        /// This is the only setter here that returns the queued job, so callers can await the proxy
        /// being applied. TaskCallUntil is used to get a browser list whose count equals
        /// Project.Parallel. For example, with Parallel at 4 the proxy is only applied once four
        /// browsers are listed.
        /// </summary>
        private async Task SetBrowsersProxy(int browserId, ProxyInfo proxyInfo)
        {
            await SetBrowserCodeQueue.Enqueue(async (_) =>
            {
                var browsers =
                    await Extensions.TaskCallUntil(
                        () => { return GetAllBrowsers(); },
                        (ILinkedList<FullRecordingBrowser> nodeList) => { return nodeList.Count() == Project.Parallel; }
                    );

                // Every browser with a matching id gets the proxy; if none match, nothing changes.
                var nodes = browsers.Where(x => x.Id == browserId);

                foreach (var node in nodes)
                    await node.ScrapingBrowser.SetRuntimeSettings(new BrowserRuntimeSettings
                    {
                        Proxy = proxyInfo
                    });
            });
        }
        /// <summary>
        /// Clearing editors and disposing the previous project's subscriptions comes first.
        /// Otherwise handlers bound to the old project would keep pushing its settings to the
        /// browsers.
        /// </summary>
        private void OnProjectChanged(ScraperProject project)
        {
            ProjectEditorManager.Clear();

            ProjectDisposables.RemoveAndDisposeAll();

            ProjectExplorer.Project = project;
            // Proxy settings are built from the project's settings properties, or set to null when
            // there is no project.
            ProxyManager.ProjectSettings = project == null ? null : new CefSharpShared.ProxyProjectSettings(
                Project.Settings.EnableProxiesProperty, Project.Settings.ProxyScopeProperty,
                Project.Settings.ProxyRotationIntervalProperty, Project.Settings.ProxyTestUrlProperty);


            // Save As and project settings need a writable project; plain Save only needs an open
            // project.
            saveAsToolStripMenuItem.Enabled = !ReadOnly && project != null;
            saveToolStripMenuItem.Enabled = project != null;
            projectSettingsToolStripMenuItem.Enabled = !ReadOnly && project != null;
            dynamicInjectToolStripMenuItem.Enabled = project != null;
            blockedURLsToolStripMenuItem.Enabled = project != null;



            if (project != null)
            {
                ProxyManager.Log = Project.Log;
                CurrentLogProperty.Value = project.Log;
                // The proxy server's log handler captures this project, so its messages go to that
                // project's log until it is replaced or cleared.
                CefSharpShared.ProxyServer.Log = ((string msg) =>
                {
                    Logger.Log(project.Log, LogType.Other, -1, msg);
                });
                CodeEditor.EnvPage = project.Code;
                Console.CodeManager = project.EnvManager;
                MainBrowser.Project = this.Project;

                // Console contexts always run against a single browser, the main browser's
                // recorder.
                Console.CreateContext = () => new ScraperContext(
                    converter: HeliumConverter.Instance,
                    project: project,
                    mainForm: this,
                    browsers: Countable.Unit(MainBrowser.Recorder),
                    maxBrowsers: 1,
                    savedElements: SavedElements,
                    temporaryData: TemporaryData);

                // Each project collection is mapped to a factory that builds its docked editor
                // form.
                ProjectEditorManager[project.Kinds] = new EditorContainer(() =>
                    new NamedKindEditor(project.Kinds).CreateEditorForm(dockManager: dockPanel)
                );

                ProjectEditorManager[project.Extractors] = new EditorContainer(() =>
                    new GathererEditor(project.Extractors, MainBrowser, project.Log).CreateEditorForm(dockManager: dockPanel));

                ProjectEditorManager[project.KindGatherers] = new EditorContainer(() =>
                    new GathererEditor(project.KindGatherers, MainBrowser, project.Log).CreateEditorForm(dockManager: dockPanel));

                ProjectEditorManager[project.Scripts] = new EditorContainer(() =>
                    new MetaScriptEditor(project.Scripts, this.MainBrowser, project.Log).CreateEditorForm(dockManager: dockPanel));

                ProjectEditorManager[project.JsonReaders] = new EditorContainer(() =>
                    new JsonSchemaEditor(data =>
                    {
                        // The schema editor reports the old item and the new values. The old JSON
                        // input is replaced by a new one built from Item2 and Item3; the AJAX
                        // readers below work the same way.
                        project.JsonReaders.Replace(data.Item1 as JsonInputItem, new JsonInputItem(data.Item2, data.Item3));
                    }
                    ).CreateEditorForm(dockManager: dockPanel));

                ProjectEditorManager[project.AjaxReaders] = new EditorContainer(() =>
                    new JsonSchemaEditor(
                        data =>
                        {
                            project.AjaxReaders.Replace(data.Item1 as AjaxInputItem, new AjaxInputItem(data.Item2, data.Item3));
                        }
                    ).CreateEditorForm(dockManager: dockPanel));

                ProjectEditorManager[project.TextGatherers] = new EditorContainer(() =>
                {
                    var control = new TextManipulationControl { Browser = MainBrowser, Project = Project }
                        .CreateEditorForm(dockManager: dockPanel);
                    return control;
                });

                // This container receives the element being edited. Assignments that have premade
                // attributes JSON under their name get the premade editor; every other source gets
                // the full assignment editor. Either form is docked left before it is returned.
                ProjectEditorManager[project.Assignments] = new EditorContainer((source) =>
                {
                    WeifenLuo.WinFormsUI.Docking.DockContent CreateAssignmentEditor(object _Source)
                    {
                        WeifenLuo.WinFormsUI.Docking.DockContent dockContent;
                        if (_Source is IAssignmentElement assignmentElement &&
                                        project.GetPremadeAttributesJSON((assignmentElement).Name).HasValue)
                        {
                            dockContent = new PremadeEditor()
                            {
                                Browser = MainBrowser,
                                Project = project
                            }.CreateEditorForm(dockManager: dockPanel);
                        }
                        else
                        {
                            dockContent = new AssignmentEditor
                            {
                                MainForm = this,
                                EditorManager = ProjectEditorManager,
                                MainBrowser = MainBrowser,
                                Project = project,
                                Runner = Runner,
                                ExcludedNamespaces = ExcludedNamespaces,
                                CreateContext = async (debug) =>
                                {
                                    // Each evaluation gets a context, created or reused, and
                                    // installs a fresh LambdaEvaluator bound to the runner's
                                    // current cancellation token.
                                    var scraperContext = await CreateEvaluationContext(project, debug);
                                    BrowserContext.LambdaEvaluator = new LambdaEvaluator(scraperContext, Runner.CancellationToken);
                                    return scraperContext;
                                }
                            }.CreateEditorForm(
                            dockManager: dockPanel);
                        }

                        dockContent.Show(dockPanel, DockState.DockLeft);
                        return dockContent;
                    }

                    return (IEditorForm)CreateAssignmentEditor(source);
                });

                // Flattens the database items of every database element into one set. It is also
                // added to ProjectDisposables, so it is disposed with the project.
                var TableEditors = project.Database.Items.ToSourceSet().SelectMany(element => element.DatabaseItem.ToSourceSet())
                    .Produce();
                ProjectEditorManager[TableEditors] = new EditorContainer(() =>
                {
                    var form = new TableNameEditor { MainForm = this }.CreateEditorForm(dockManager: dockPanel);
                    return form;
                });

                ProjectEditorManager[project.Queries] = new EditorContainer(() =>
                {
                    var form = new QueryEditor
                    {
                        MainForm = this,
                        Database = project.SpecificDatabase,
                        QueryDatabase = project.Queries
                    }.CreateEditorForm(dockManager: dockPanel);
                    return form;
                });

                // Merges five sources into one script value. A change to any gatherer, extractor,
                // kind, dynamic inject code or text transform regenerates the whole script.
                var injectableCode = project.KindGatherers.ToPropertySource()
                    .Merge(project.Extractors.ToPropertySource(), project.Kinds.ToPropertySource(), project.DynamicInjectProperty, project.TextGatherers.ToPropertySource(),
                    (kg, ex, ks, dy, tg) => GenerateInjectableCode(kg, ex, ks, dy, tg));

                // Every subscription goes into ProjectDisposables, so the next project change
                // disposes them and the old project stops driving the browsers.
                ProjectDisposables.AddRange(


                    project.BlockListProperty.Subscribe(x => SetBlockedList(x)),

                    TableEditors,



                    injectableCode.Subscribe(x => SetDynamicInject(x)),

                    project.Settings.AutoWaitProperty.Subscribe(time => SetRuntimeSettings(new BrowserRuntimeSettings { AutoWait = time })),
                    project.Settings.GlobalTimeoutProperty.Subscribe(timeout => SetRuntimeSettings(new BrowserRuntimeSettings { GlobalTimeout = timeout * 1000 })),
                    project.Settings.ElementTimeoutProperty.Subscribe(timeout => SetRuntimeSettings(new BrowserRuntimeSettings { ElementTimeout = timeout * 1000 })),
                    project.Settings.PopupHandlingProperty.Subscribe(handling => SetRuntimeSettings(new BrowserRuntimeSettings { PopupAction = handling })),
                    project.Settings.ClearCookiesProperty.Subscribe(clear => SetRuntimeSettings(new BrowserRuntimeSettings { ClearCookies = clear })),
                    project.Settings.ImageHandlingProperty.Subscribe(handling => SetRuntimeSettings(new BrowserRuntimeSettings { ImageHandling = handling })),

                    project.Settings.BrowsersSizeProperty
                        .Select(BrowserSize.Parse)
                        .BindTo(this.BrowserSizeManager.BrowserSizeProperty),

                    project.Settings.UserAgentProperty.Subscribe(userAgent => SetRuntimeSettings(new BrowserRuntimeSettings { UserAgent = userAgent })),

                    project.TextGatherers.Subscribe(args =>
                    {
                        // The whole transformer dictionary is rebuilt, keyed by name, on any
                        // change. ToDictionary throws if two text gatherers share a name.
                        MainBrowser.TextTransformers = project.TextGatherers.ToDictionary(t => t.Name, t => (Func<string, string>)t.Execute);
                    })
                );

                SqlForm.Control.DataBase = project.SpecificDatabase;


                // The block list and the injected code are also applied once directly, with their
                // current values, alongside the subscriptions.
                SetBlockedList(project.BlockListProperty.Value);

                // The first argument makes the handler run immediately with the current size as
                // well as on later changes; the subscription goes with the project.
                ProjectDisposables.Add(BrowserSizeManager.BrowserSizeProperty.InvokeAndSubscribe(true,
                    (_, size) =>
                    {
                        BrowserTabControl.TabsWidth = size.TabSize.Width;
                        BrowserTabControl.TabsHeight = size.TabSize.Height;
                        BrowserTabControl.AutoSizeTabs = size.AutoSizeTab;
                        if (size.AutoSizeTab)
                            BrowserTabControl.ResizeTabs();
                        else BrowserTabControl.LayoutTabs();
                    }
                ));


                SetDynamicInject(injectableCode.Value);

                // Routes the browsers' runtime logging to RunLog.
                SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    LogInfo = new LogInfo(RunLog)
                });

                DynamicInjectForm.Control.Project = project;
                BlockedListForm.Control.Project = project;

            }
            else
            {
                // With no project, the browsers get neutral values: an empty block list, an empty
                // script, zero timeouts and no image or popup handling.
                ProxyManager.Log = null;

                // Resets the browser size to its default value, which also passes through any
                // handler still bound to this property.
                BrowserSizeManager.BrowserSizeProperty.Value = default;
                CurrentLogProperty.Value = null;

                SetBlockedList(Countable.Empty<UrlPattern>());
                SetDynamicInject("");
                SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    LogInfo = new LogInfo(),
                    GlobalTimeout = 0,
                    AutoWait = 0,
                    ElementTimeout = 0,
                    ImageHandling = ImageHandling.Nothing,
                    PopupAction = PopupBehavior.Ignore
                });

                // The remaining references to the project, such as the code editor, the console
                // and the tool forms, are cleared so none of them keeps the closed project alive.
                CefSharpShared.ProxyServer.Log = null;

                CodeEditor.EnvPage = null;
                Console.CodeManager = null;
                Console.CreateContext = null;
                MainBrowser.Project = null;

                SqlForm.Control.DataBase = null;
                BlockedListForm.Control.Project = null;
                DynamicInjectForm.Control.Project = null;

            }

            // These run for both branches. ProjectChanged is raised last, so listeners see the
            // form already connected to, or reset from, the new project.
            UpdateLogProject();
            UpdateCurrentFilePath();

            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        private async Task<ScraperContext> CreateEvaluationContext(ScraperProject project, bool debug)
        {
            // An existing BrowserContext is reused, in which case the debug flag is not applied;
            // a new one is kept as the BrowserContext. References are reloaded either way so the
            // context sees current project data.
            var scraperContext = BrowserContext = BrowserContext ?? new ScraperContext(
                           converter: HeliumConverter.Instance,
                           project: project,
                           mainForm: this,
                           browsers: Countable.Unit(MainBrowser.Recorder),
                           maxBrowsers: 1,
                           savedElements: SavedElements,
                           temporaryData: TemporaryData,
                           debug: debug);
            await scraperContext.ReloadReferences();
            return scraperContext;
        }
        /// <summary>
        /// Concatenates the gatherer, extractor, kind and transform code, then the dynamic inject
        /// code wrapped in an immediately invoked function. For example, "x=1" ends the script as
        /// "(function(){ x=1 })();", keeping its variables inside that function's scope.
        /// </summary>
        private static string GenerateInjectableCode(
            IImmutableCollection<Gatherer> kg, IImmutableCollection<Gatherer> ex,
            IImmutableCollection<NamedKind> ks, string dy, IImmutableCollection<TextGatherer> tg)
        {
            return kg.GetCode("___gatherers") + " " +
                            ex.GetCode("___extractors") + " " +
                            ks.GetCode() + " " +
                            tg.GetCode("___transforms") +
                            " (function(){ " + dy + " })();";
        }



        /// <summary>
        /// Null elements are ignored; any other element is handed to the editor manager to open its
        /// registered editor.
        /// </summary>
        public void Edit(ITopElement element)
        {
            if (element != null)
            {
                ProjectEditorManager.Edit(element);
            }
        }

        /// <summary>
        /// The prompt appears only when a project with changes is open and IgnoreProjectChanges is
        /// empty. Yes saves and then allows the switch, No allows it without saving, and Cancel or
        /// closing the box returns false.
        /// </summary>
        private bool UserAllowsSwitchProject()
        {
            bool okToCancel = this.Project != null && this.Project.HasChanges && IgnoreProjectChanges.IsEmpty;
            if (okToCancel)
            {
                var result = MessageBox.Show($"Save changes to {this.Project.ProjectName}?", "", MessageBoxButtons.YesNoCancel);

                if (result == DialogResult.Yes)
                {
                    this.Project.Save();

                    return true;
                }
                else if (result == DialogResult.No)
                {
                    return true;
                }

                return false;
            }

            return true;
        }
        /// <summary>
        /// async void handler: exceptions, including failures from SaveProjectAs, are caught and
        /// shown here. The warning tip comes before the dialog, and dismissing the dialog does
        /// nothing.
        /// </summary>
        private async void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                TipForm.Show(
                    title: "Warning",
                    message: $"This will reload the project and close all open editors.",
                    parent: this.ParentForm,
                    askDontShow: () => Properties.Settings.Default.SkipSaveAsMessage);


                using (var dialog = new NewProjectDialog())
                {
                    dialog.Text = "Save Project As";

                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        await SaveProjectAs(dialog.ProjectFolder, dialog.ProjectName);

                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
