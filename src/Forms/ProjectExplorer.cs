/*
 * Side-panel user control that shows a loaded scraper project as a tree of categories and offers a
 * context menu of actions on every category and item. The categories are globals, database tables,
 * selectors, scripts and data-flow inputs. Assigning Project builds the whole node tree once
 * through CreateProjectNodes, whose child lists are mapped from the project's collections with
 * ToSourceSet and Select. Menu actions change those collections, open items through the injected
 * editor manager, export data, or call the browser. Keyboard, double-click and Ctrl+click
 * shortcuts find a menu button by its standard type and press it, and ReadOnly plus the presence
 * of a project decide what can be used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Properties;
using System.Diagnostics;
using Utilities;
using WinForms.Nodes;
using CefSharpScraper.Data;
using TreeLanguage.Core.Cache;
using CefSharpScraper.Project;
using TreeLanguage.Core;
using TreeLanguage.Parsing;
using Ookii.Dialogs.WinForms;
using CefSharpShared;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.TextManipulation;
using CefSharpScraper.Data.Connections;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.KindGeneration;
using LambdaGUI;
using LambdaGUI.LambdaTokens.Parsing;
using LambdaGUI.LambdaTokens.LambdaToken;
using LambdaGUI.Lambda;
using System.Collections.Immutable;
using System.Xml.Serialization;

namespace CefSharpScraper.Forms
{
    public partial class ProjectExplorer : UserControl
    {
        /// <summary>
        /// Backing value for ReadOnly; the setter pushes it to the tree editor through
        /// UpdateAbilities, and PressButton passes it to ButtonInfo.CanBeUsed before clicking
        /// anything.
        /// </summary>
        private bool _ReadOnly = false;
        /// <summary>
        /// Selector JSON given to selectors made with Create Manually; they are opened in the
        /// editor right after creation.
        /// </summary>
        private const string EMPTY_SELECTOR = "{}";

        public UILambdaRunner Runner { get; set; } = null;

        /// <summary>
        /// Both injected dependencies are set only by the runtime constructor; an instance made
        /// with the parameterless design-time constructor leaves them null, so actions that open
        /// editors or start progress operations need the runtime constructor.
        /// </summary>
        private readonly LambdaGUI.Utils.IEditorManager EditorManager;
        private readonly IMainForm MainForm;

        /// <summary>
        /// Backing field for Project; only SetProject writes it, so the node tree, wizard
        /// cancellation and toolbar state change together with it.
        /// </summary>
        ScraperProject _Project;
        public ScraperProject Project
        {
            get
            {
                return _Project;
            }
            set
            {
                // Goes through SetProject, which does nothing when the same instance is assigned
                // again.
                SetProject(value);
            }
        }

        public MainBrowser Browser
        {
            get
            {
                return _Browser;
            }
            set
            {
                // A running premade wizard was built with the previous browser, so switching
                // browsers cancels it first; WizardCanceller is non-null only while ImportPremade
                // is awaiting its wizard.
                WizardCanceller?.Cancel();
                _Browser = value;
            }
        }

        MainBrowser _Browser;
        /// <summary>
        /// Set by ImportPremade for the life of its wizard and cleared in its finally block, so
        /// Browser and SetProject can cancel an open wizard and do nothing otherwise.
        /// </summary>
        CancellationTokenSource WizardCanceller;
        public bool ReadOnly
        {
            get
            {
                return _ReadOnly;
            }
            set
            {
                // Stored before UpdateAbilities runs, because that method reads the property to
                // set the tree editor's own ReadOnly.
                _ReadOnly = value;
                UpdateAbilities();
            }
        }

        /// <summary>
        /// Shared constructor body guarded by the license usage mode: the parameterless constructor
        /// passes Designtime and the injecting one passes Runtime, so each throws
        /// InvalidOperationException when used in the other mode.
        /// </summary>
        private ProjectExplorer(LicenseUsageMode allowedUsageMode)
        {
            if (LicenseManager.UsageMode != allowedUsageMode)
            {
                throw new InvalidOperationException("Usage mode not allowed.");
            }

            InitializeComponent();

            // Set after InitializeComponent because the designer code creates the tool strip with
            // its default renderer.
            toolStrip1.Renderer = WinForms.FlatToolStripRenderer.Instance;

            // Menu icons come from the bitmaps named _0, _1 and onward in the menu image
            // resources, so list index n holds resource _n.
            editableNodeEditor.MenuImageList = MakeImageList(ProjectExplorerMenuImages.ResourceManager);
            editableNodeEditor.TreeViewImageList = ProjectExplorerImages.Instance.ProjectTreeImageList;

            // Wired here rather than in InitializeComponent; TreeKeyDown drives the Enter, F2 and
            // Delete shortcuts and NodeLeftClick drives the Ctrl+click preview.
            editableNodeEditor.TreeKeyDown += editableNodeEditor_TreeKeyDown;
            editableNodeEditor.NodeLeftClick += EditableNodeEditor_NodeLeftClick;

            // No project is set yet, so this disables the three toolbar buttons.
            UpdateAbilities();
        }

        /// <summary>
        /// Constructor for the forms designer; at run time the usage-mode check makes it throw.
        /// </summary>
        public ProjectExplorer() : this(LicenseUsageMode.Designtime)
        { }


        /// <summary>
        /// Runtime constructor; the tree stays empty until Project is assigned.
        /// </summary>
        public ProjectExplorer(LambdaGUI.Utils.IEditorManager editorManager, IMainForm mainForm) : this(LicenseUsageMode.Runtime)
        {
            EditorManager = editorManager;
            MainForm = mainForm;
        }

        /// <summary>
        /// Collects bitmaps named _0, _1, _2 and so on, stopping at the first number whose resource
        /// is missing or not a Bitmap. For example, with _0, _1 and _3 present the result holds two
        /// images, because _2 ends the scan and _3 is never read. A resource set without _0 yields
        /// an empty list.
        /// </summary>
        static ICountable<Bitmap> MakeImageList(System.Resources.ResourceManager resourceManager)
        {
            List<Bitmap> images = new List<Bitmap>();

            int num = 0;

            while (true)
            {
                {
                    if (resourceManager.GetObject($"_{num}") is Bitmap img)
                    {
                        images.Add(img);
                        num++;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return images.AsCountable();
        }

        private void DoDispose()
        {
            // Routing through the Project setter cancels any open premade wizard, detaches the
            // node source from the tree and disables the toolbar before the designer components
            // are disposed.
            Project = null;
        }

        private void UpdateAbilities()
        {
            // Pushed on every call so the tree editor's read-only state follows this control's,
            // even when no project is loaded.
            editableNodeEditor.ReadOnly = ReadOnly;

            bool haveProject = _Project != null;

            // Open folder, collapse all and expand all need a project; SetProject and the ReadOnly
            // setter re-evaluate them.
            openProjectFolderButton.Enabled = haveProject;
            collapseAllButton.Enabled = haveProject;
            expandAllButton.Enabled = haveProject;
        }

        /// <summary>
        /// Asks for a name starting from empty text; the validator turns the entry into a valid
        /// global variable name or throws "Invalid name." The accepted name reaches the
        /// continuation, which builds the element through the caller's factory, adds it to
        /// Project.Assignments and opens the editor only when editAfter is true. Used by Create
        /// Global, Paste and Convert to Global.
        /// </summary>
        void CreateAssignment(bool editAfter, Func<string, IAssignmentElement> create)
        {
            EnterNameForm.Prompt("", ParentForm, (text) => LambdaCompiler.FixCompileGlobalVariableName(text).ElseThrow(() => new Exception("Invalid name."))).Then((name) =>
            {
                var assignment = create(name);
                Project.Assignments.Add(assignment);
                if (editAfter) EditorManager.Edit(assignment);
            });
        }

        /// <summary>
        /// Replaces the tree and toolbar with a premade wizard panel until the wizard's
        /// CreateDoBlockItem task ends, then restores them. Cancellation, raised directly or
        /// wrapped in an AggregateException, ends silently; any other failure shows its message,
        /// using the inner exception's message for an AggregateException.
        /// </summary>
        private async Task ImportPremade()
        {
            using var cancellationSource = new CancellationTokenSource();
            using (var panel = new PremadesWizard(Project, Browser, cancellationSource, true))
            {
                panel.Dock = DockStyle.Fill;
                // Published before the await so that changing Browser or Project while the wizard
                // is open cancels it through this source.
                WizardCanceller = cancellationSource;

                try
                {
                    // Layout is suspended so hiding two controls and adding the docked panel
                    // happen in one layout pass.
                    SuspendLayout();

                    // Disable other controls while inputting premade stuffs.
                    toolStrip1.Visible = false;
                    editableNodeEditor.Visible = false;
                    Controls.Add(panel);

                    ResumeLayout();

                    // Awaited so the finally block runs only after the wizard finishes, fails or
                    // is cancelled.
                    await panel.CreateDoBlockItem();
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
                {
                }
                catch (AggregateException ex)
                {
                    MessageBox.Show(ex.InnerException.Message);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    // Cleared before the using declaration disposes the source at method exit, so
                    // later Browser or Project changes no longer reach this source.
                    WizardCanceller = null;

                    SuspendLayout();

                    // The panel is removed before its using block disposes it; the tree and
                    // toolbar come back in the same layout pass.
                    Controls.Remove(panel);
                    editableNodeEditor.Visible = true;
                    toolStrip1.Visible = true;

                    ResumeLayout();
                }
            }
        }

        /// <summary>
        /// Builds the five top-level categories: Globals, Database, Selectors, Scripting and Data
        /// Flow. Each ProjectNodeInfo.Parent takes a caption, an image, a set of child nodes mapped
        /// from a project collection, and a factory for that category's menu; each Child takes a
        /// caption, an image, the item it stands for and a factory for the item's menu. Buttons
        /// tagged with a StandardProjectButtonType are also reachable through PressButton: Edit by
        /// Enter or double-click, Rename by F2, Delete by the Delete key, SelectInBrowser by
        /// Ctrl+click.
        /// </summary>
        IObservableSet<ProjectNodeInfo> CreateProjectNodes()
        {
            return new ObservableSet<ProjectNodeInfo>()
            {
                ProjectNodeInfo.Parent("Globals", ProjectNodeImages.Assignments,
                    Project.Assignments.ToSourceSet().Select((top) =>
                    {
                        // Assignments are listed as top elements, so each is cast back to reach
                        // its name and to edit, rename, copy or delete it.
                        var ass = (IAssignmentElement)top;
                        // Looked up once when this node is produced; the captured value picks the
                        // gear image, guards the Edit button and decides whether Unlock is
                        // offered.
                        var premadeJson = Project.GetPremadeAttributesJSON(ass.Name);

                        return ProjectNodeInfo.Child(ass.Name, premadeJson.HasValue ? ProjectNodeImages.DatabaseGear : ProjectNodeImages.Assignment, ass, () =>
                        {
                            var guiButtons = Countable.Units<ProjectButtonInfo>(
                                new ProjectButton("Edit Global", true, ProjectButtonImages.Edit, () =>
                                {
                                    // A premade global whose attributes report no variables has
                                    // nothing to edit, so a message replaces the editor; plain
                                    // globals go straight to the editor.
                                    var premadeAttributes = premadeJson.ElseNull();

                                    if (premadeAttributes != null)
                                    {
                                        var attributes = Premade.DeserializeAttributes(premadeAttributes);

                                        if (!attributes.HasVariables)
                                        {
                                            MessageBox.Show("This premade doesn't have any editable variables.");
                                            return;
                                        }
                                    }

                                    EditorManager.Edit(ass);
                                }, false, StandardProjectButtonType.Edit),
                                new ProjectButton("Rename Global", false, ProjectButtonImages.Rename, () =>
                                {
                                    // The prompt starts from the current name; the value the
                                    // validator returns is the name the prompt accepts.
                                    EnterNameForm.Prompt(ass.Name, ParentForm, (givenName) =>
                                    {
                                        string newName = LambdaCompiler.FixCompileGlobalVariableName(givenName).ElseThrow(() => new Exception("Invalid name."));

                                        // Blank results from the name fixer are refused as well.
                                        if (string.IsNullOrWhiteSpace(newName))
                                        {
                                            throw new Exception("Invalid name.");
                                        }

                                        // Both renames run inside one transaction of the
                                        // environment manager, so the assignment list and the
                                        // project code receive the new name in the same operation.
                                        Project.EnvManager.PerformTransaction(() =>
                                        {
                                            Project.Assignments.ReplaceGlobals(ass.Name, newName, true);
                                            Project.Code.ReplaceGlobals(ass.Name, newName, false);
                                        });

                                        return newName;
                                    });
                                }, false, StandardProjectButtonType.Rename),
                                new ProjectButton("Copy", true, ProjectButtonImages.Duplicate, () =>
                                {
                                    // The global is turned into a token tree against the project's
                                    // assignments, and the token's hidden text is what gets
                                    // copied.
                                    var tokenRoot = new LambdaTokenRoot(Project.Assignments, ass);
                                    string resultText = tokenRoot.Token.HiddenText;

                                    // Fix line breaks to Windows'.
                                    resultText = resultText.Replace("\n", Environment.NewLine);
                                    _ = WinForms.WindowsFuckupsWorkarounds.Clipboard.TrySetText(resultText);
                                }),
                                new ProjectButton("Delete Global", false, ProjectButtonImages.Delete, () =>
                                {
                                    // Removed without confirmation, unlike Unlock; the Delete key
                                    // reaches this button too.
                                    Project.Assignments.Remove(ass);
                                }, false, StandardProjectButtonType.Delete)
                            );

                            // Premade globals get a separator and an Unlock button after the four
                            // standard buttons; plain globals get nothing more.
                            var guiButtons2 = premadeJson.HasValue
                                ? Countable.Units<ProjectButtonInfo>(ProjectSeparator.Instance,
                                    new ProjectButton("Unlock Global", false, ProjectButtonImages.Unlock, () =>
                                        {
                                            // Nothing changes unless the user answers Yes.
                                            if (MessageBox.Show("This will remove the global from the wizard menu. Continue?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                                            {
                                                // Unassume the global only if both operations weren't unsuccessful.
                                                Project.Assignments.EnvManager.PerformTransaction(() =>
                                                {
                                                    Project.Assignments.Remove(ass);
                                                    // The global is replaced by a new assignment made
                                                    // from the same name and value, so the global and
                                                    // its value remain while the old element leaves the
                                                    // list.
                                                    Project.Assignments.Add(Project.Assignments.Generator.Top.CreateAssignment(ass.Name, ass.Value));

                                                });
                                            }
                                        }
                                    )
                                )
                                : Countable.Empty<ProjectButton>();

                            // LazyConcat joins the standard buttons and the optional Unlock group
                            // into one menu.
                            return guiButtons.LazyConcat(guiButtons2);
                        });
                    }),
                    () => Countable.Units<ProjectButtonInfo>(
                        new ProjectButton("Create Global", false, ProjectButtonImages.PlusSymbol, () =>
                        {
                            // Creates a default assignment under the entered name and opens it in
                            // the editor.
                            CreateAssignment(true, ScraperProject.CreateDefaultAssignment);
                        }),
                        new ProjectButton("Paste", false, ProjectButtonImages.Paste, () =>
                        {
                            // Blank or missing clipboard text is refused by the exception below.
                            // The argument after this action is !Clipboard.ContainsText(), taken
                            // when this menu list is produced.
                            var text = WinForms.WindowsFuckupsWorkarounds.Clipboard.TryGetText();

                            if (string.IsNullOrWhiteSpace(text))
                            {
                                throw new Exception("Text was empty.");
                            }

                            // Compiled before the name prompt, so text that does not compile
                            // throws here and no name is asked for.
                            var expression = IndentLambdaCompiler.CompileDoBlockTerm(Project.Assignments.Generator, text.Trim());

                            // editAfter is false, so the pasted global is added without opening an
                            // editor.
                            CreateAssignment(false, (name) => Project.Assignments.Generator.Top.CreateAssignment(name, expression));

                        }, !Clipboard.ContainsText()),
                        ProjectSeparator.Instance,
                        new ProjectButton("Import Premade...", false, ProjectButtonImages.Wizard, ImportPremade)
                    )
                ),

                ProjectNodeInfo.Parent("Database", ProjectNodeImages.Databases,
                    Project.Database.Items.ToSourceSet().Select((elem) => ProjectNodeInfo.Parent(elem.Name, elem, ProjectNodeImages.Database,
                        elem.DatabaseItem.ToSourceSet().Select((table) => ProjectNodeInfo.Child(table.Name, ProjectNodeImages.Document, table, () => Countable.Units(
                            new ProjectButton("Edit Table", true, ProjectButtonImages.Edit, () =>
                            {
                                // Opens the table editor; table is the child item and elem the
                                // database element that contains it.
                                EditorManager.Edit(table);
                            }, false, StandardProjectButtonType.Edit),
                            new ProjectButton("Export Table", false, ProjectButtonImages.Export, async () =>
                            {
                                // The chosen file name decides the writer through GetTableTarget,
                                // so only .xlsx and .csv names pass; the header setting is read
                                // from the current user settings at click time.
                                using var dialog = new SaveFileDialog();
                                dialog.Filter = "Excel Files|*.xlsx|CSV Files|*.csv";

                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    // The using declarations dispose the progress operation and
                                    // then the target once the export completes or fails, so the
                                    // output file is closed after the await ends.
                                    using var target = GetTableTarget(dialog.FileName, UserSettings.Current.AddHeaders);

                                    using var progress = MainForm.StartProgressOperation(true);

                                    await Exporter.ExportTableAsync(elem.DatabaseItem.Database, table.Name, UserSettings.Current.AddHeaders, target, progress);
                                }
                            })
                        ))),
                        () => Countable.Units<ProjectButtonInfo>(
                            new ProjectButton("Export to Excel", false, ProjectButtonImages.Export, async () =>
                            {
                                // Exports every table of this element into one workbook whose
                                // suggested name is the element's item name; an item named
                                // Products suggests Products.xlsx.
                                using var dialog = new SaveFileDialog();
                                dialog.DefaultExt = "xlsx";
                                dialog.Filter = "Excel Files|*.xlsx";
                                dialog.FileName = elem.ItemName + ".xlsx";

                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    using var target = new ExcelTablesTarget(dialog.FileName, UserSettings.Current.AddHeaders, false, UserSettings.Current.DetectDataType);
                                    using var progress = MainForm.StartProgressOperation(true);

                                    // Each of the element's current tables is passed by name, in
                                    // the element's order.
                                    await Exporter.ExportTablesAsync(elem.DatabaseItem.Database, elem.DatabaseItem.Select((table) => table.Name), UserSettings.Current.AddHeaders, target, progress);
                                }
                            }),
                            new ProjectButton("Export to XML", false, ProjectButtonImages.ExportXML, async () =>
                            {
                                using var dialog = new SaveFileDialog();

                                dialog.DefaultExt = "xml";
                                dialog.Filter = "XML Files|*.xml";
                                dialog.FileName = elem.ItemName + ".xml";

                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    // The reader's Type is given to the XML writer together with
                                    // the element's item name in camel case and the text "item".
                                    var reader = elem.CreateReader();

                                    using (MainForm.StartProgressOperation())
                                    {
                                        using (var writer = new XmlDataWriter(reader.Type, dialog.FileName, GeneratorData.MakeCamelCase(elem.ItemName), "item"))
                                        {
                                            // The copy runs on a thread-pool thread so the UI
                                            // stays responsive; the writer is disposed only after
                                            // that task ends.
                                            await Task.Run(() => UniversalDataReader.WriteTo(reader, writer));
                                        }
                                    }
                                }
                            }),
                            ProjectSeparator.Instance,
                            new ProjectButton("Join Tables", true, ProjectButtonImages.ArrowMerge, () =>
                            {
                                // Builds a join query across this element's tables and hands the
                                // text to the main form to show.
                                string query = HorizontalDatabaseGenerator.CreateJoin(elem);

                                MainForm.ShowQuery(query);
                            }),
                            new ProjectButton("Create Query", false, ProjectButtonImages.PlusSymbolGray, () =>
                            {
                                // Opens a modal join editor seeded with this element's join data;
                                // the dialog is disposed when the action returns.
                                using var inputMaker = new JoinMaker(Project, HorizontalDatabaseGenerator.GetJoinData(elem, false, true, false), EditorManager);
                                inputMaker.ShowDialog();
                            }),
                            ProjectSeparator.Instance,
                            new ProjectButton("Clear All Data", false, ProjectButtonImages.Clear, () =>
                            {
                                // The element's data is cleared only after the user confirms.
                                if (MessageBox.Show("Clear All Data in " + elem.Name + "?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    elem.DatabaseItem.Clear();
                                }
                            }),
                            new ProjectButton("Remove", false, ProjectButtonImages.Delete, () =>
                            {
                                // Removes the element by its item name without a confirmation
                                // prompt; the Delete key reaches this button too.
                                Project.Database.Remove(elem.ItemName);
                            }, false, StandardProjectButtonType.Delete)
                        )
                    )),
                    () => Countable.Units<ProjectButtonInfo>(
                        new ProjectButton("Create Table", false, ProjectButtonImages.PlusSymbol, () =>
                        {
                            // Only a dialog closed with OK produces an element; its first table is
                            // then opened in the editor.
                            using var editor = new TableStructureEditor(Project.Database);

                            if (editor.ShowDialog(ParentForm) == DialogResult.OK)
                            {
                                var db = editor.CreatedElement.DatabaseItem;
                                EditorManager.Edit(db.First());
                            }
                        }),
                        new ProjectButton("Import Table", false, ProjectButtonImages.PlusSymbol, () =>
                        {
                            // The import prompt returns null when no element is produced, and then
                            // no editor opens.
                            var newElement = ImportCsvForm.Prompt(Project.Database, Project.SpecificDatabase, ParentForm);

                            if (newElement != null)
                            {
                                EditorManager.Edit(newElement.DatabaseItem.First());
                            }
                        }),
                        new ProjectButton("Export to Excel", false, ProjectButtonImages.Export, async () =>
                        {
                            using var dialog = new SaveFileDialog();
                            dialog.DefaultExt = "xlsx";
                            dialog.Filter = "Excel Files|*.xlsx";
                            // Whole-database export gathers every table name of every element, in
                            // element order, into one workbook with a fixed suggested name.
                            dialog.FileName = "Database.xlsx";

                            if (dialog.ShowDialog() == DialogResult.OK)
                            {
                                using var target = new ExcelTablesTarget(dialog.FileName, UserSettings.Current.AddHeaders, false, UserSettings.Current.DetectDataType);
                                using var progress = MainForm.StartProgressOperation(true);

                                await Exporter.ExportTablesAsync(Project.SpecificDatabase, Project.Database.Items.SelectMany((item) => item.DatabaseItem.Select((table) => table.Name)), UserSettings.Current.AddHeaders, target, progress);
                            }
                        }),
                        ProjectSeparator.Instance,
                        new ProjectButton("Clear Database", false, ProjectButtonImages.Clear, () =>
                        {
                            // Asks once, then clears the data of every element in turn.
                            if (MessageBox.Show("Clear Database?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                foreach (var item in Project.Database.Items)
                                {
                                    item.DatabaseItem.Clear();
                                }
                            }
                        })
                    )
                ),

                ProjectNodeInfo.Parent("Selectors", ProjectNodeImages.Kinds,
                    Project.Kinds.ToSourceSet().Select((kind) => ProjectNodeInfo.Child(kind.Name, ProjectNodeImages.Document, kind, () => Countable.Units<ProjectButtonInfo>(
                        new ProjectButton("Preview Selector in Browser", false, ProjectButtonImages.SelectKind, async () =>
                        {
                            // Holding Shift while pressing the button is passed to the browser as
                            // SelectKind's second argument; Ctrl+click on the node runs this
                            // button through PressButton.
                            await Browser.SelectKind(kind.Json, Control.ModifierKeys.HasFlag(Keys.Shift));
                        }, false, StandardProjectButtonType.SelectInBrowser),
                        ProjectSeparator.Instance,
                        new ProjectButton("Add Samples to Selector", false, ProjectButtonImages.AddToKind, async () =>
                        {
                            // The browser returns JSON built from the current selector JSON and
                            // the page selection; the kind is replaced by a new NamedKind with the
                            // same name, since the node's item is not changed in place.
                            Project.Kinds.Replace(kind, new NamedKind(kind.Name, await Browser.AddSelectionToKind(kind.Json)));
                        }),
                        new ProjectButton("Reset Selector to Samples", false, ProjectButtonImages.ResetKind, async () =>
                        {
                            // Unlike Add Samples, the old JSON is not passed, so the selector is
                            // rebuilt from the selection alone.
                            Project.Kinds.Replace(kind, new NamedKind(kind.Name, await Browser.CreateKindFromSelection()));
                        }),
                        ProjectSeparator.Instance,
                        new ProjectButton("Edit Selector", true, ProjectButtonImages.Edit, () =>
                        {
                            EditorManager.Edit(kind);
                        }, false, StandardProjectButtonType.Edit),
                        new ProjectButton("Rename Selector", false, ProjectButtonImages.Rename, () =>
                        {
                            // Renames through RenameProjectItem with module "Select", so
                            // references written as Select.<old name> in globals and code are
                            // rewritten; the new kind keeps the old JSON.
                            RenameProjectItem(Project.Kinds, "Select", kind, kind.Name, (name) => new NamedKind(name, kind.Json));
                        }, false, StandardProjectButtonType.Rename),
                        new ProjectButton("Modify Tolerance", false, ProjectButtonImages.Tolerance, () =>
                        {
                            using var inputDialog = new InputDialog();

                            inputDialog.WindowTitle = "Helium Scraper";
                            inputDialog.MainInstruction = "Enter a number between 0 and 100";
                            inputDialog.Content = "The lower the tolerance, the less elements the selector will select.";
                            // Tolerance is stored as a fraction and shown scaled by 1000, so a
                            // stored 0.025 shows as 25; a three-character limit still allows
                            // "100".
                            inputDialog.Input = (kind.Tolerance * 1000).ToString();
                            inputDialog.MaxLength = 3;

                            inputDialog.OkButtonClicked += (_s, _e) =>
                            {
                                try
                                {
                                    // A parse failure or an out-of-range value lands in the catch,
                                    // which shows the message and sets Cancel so the dialog stays
                                    // open for another try.
                                    int val = int.Parse(_e.Input);

                                    if (val < 0 || val > 100)
                                    {
                                        throw new Exception("Value must be between 0 and 100.");
                                    }

                                    // The entry is scaled back and rounded to three decimals: 25
                                    // becomes 0.025 and 100 becomes 0.1, so stored tolerance
                                    // ranges from 0 to 0.1.
                                    var result = kind.SetTolerance(Math.Round(val * 0.001, 3));

                                    Project.Kinds.Replace(kind, result);
                                    // The browser preview is started without awaiting, so the
                                    // dialog closes while the selection is redrawn with the new
                                    // tolerance.
                                    Tasks.Forget(Browser.SelectKind(result.Json, false));
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);
                                    _e.Cancel = true;
                                }
                            };

                            inputDialog.ShowDialog(ParentForm);
                        }),
                        new ProjectButton("Delete Selector", false, ProjectButtonImages.Delete, () =>
                        {
                            // Removed without confirmation; the Delete key reaches this button
                            // too.
                            Project.Kinds.Remove(kind);
                        }, false, StandardProjectButtonType.Delete)
                    ))),
                    () => Countable.Units<ProjectButtonInfo>(
                        new ProjectButton("Create from Samples", false, ProjectButtonImages.CreateKind, async () =>
                        {
                            await Browser.AddSelectorFromSamples();
                        }),
                        new ProjectButton("Create Manually", false, ProjectButtonImages.Edit, () =>
                        {
                            EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                            {
                                // A manual selector starts from the empty JSON object and opens in
                                // the editor at once.
                                var kind = new NamedKind(name, EMPTY_SELECTOR);
                                Project.Kinds.Add(kind);
                                EditorManager.Edit(kind);
                            });
                        }),
                        ProjectSeparator.Instance,
                        new ProjectButton("Remove Unused", false, ProjectButtonImages.Clear, () =>
                        {
                            // Remove items not used by anything.

                            var unusedItems = Project.Kinds.FindUnusedItems(Project.AssignmentElements);
                            // Number of kinds no assignment element uses; 1 asks "Remove 1 item?"
                            // and 3 asks "Remove 3 items?", while zero shows a message instead of
                            // the prompt.
                            int unusedCount = unusedItems.Count;

                            if (unusedCount > 0)
                            {
                                if (MessageBox.Show($"Remove {unusedCount} item{(unusedCount != 1 ? "s" : "")}?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    Project.Kinds.RemoveRange(unusedItems);
                                }
                            }
                            else
                            {
                                MessageBox.Show("No items to remove.");
                            }
                        })
                    )
                ),

                ProjectNodeInfo.Parent("Scripting", ProjectNodeImages.Scripts, new ObservableSet<ProjectNodeInfo>()
                    {
                        // Gatherer subcategory.
                        ProjectNodeInfo.Parent("Gatherers", ProjectNodeImages.Gatherers,
                            Project.Extractors.ToSourceSet().Where((g) => !g.Locked).Select((gi) => ProjectNodeInfo.Child(gi.Name, ProjectNodeImages.Document, gi, () => Countable.Units(
                                new ProjectButton("Edit Gatherer", true, ProjectButtonImages.Edit, () =>
                                {
                                    // Only unlocked extractors are listed, so locked ones have no
                                    // node and cannot be edited or removed from here.
                                    EditorManager.Edit(gi);
                                }, false, StandardProjectButtonType.Edit),
                                new ProjectButton("Remove Gatherer", false, ProjectButtonImages.Delete, () =>
                                {
                                    Project.Extractors.Remove(gi);
                                }, gi.Locked, StandardProjectButtonType.Delete)
                            ))),
                            () => Countable.Units<ProjectButtonInfo>(
                                new ProjectButton("Create Gatherer", false, ProjectButtonImages.PlusSymbol, () =>
                                {
                                    EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                                    {
                                        // New gatherers start with JavaScript that returns the
                                        // element's inner text, and open in the editor at once.
                                        var gi = new Gatherer(name, "return function(element, global) {\r\n\treturn element.innerText;\r\n};", true, false);
                                        Project.Extractors.Add(gi);
                                        EditorManager.Edit(gi);
                                    });
                                })
                            )
                        ),
                        ProjectNodeInfo.Parent("Filters", ProjectNodeImages.JavaScriptGatherer,
                            Project.KindGatherers.ToSourceSet().Where((g) => !g.Locked).Select((kg) => ProjectNodeInfo.Child(kg.Name, ProjectNodeImages.Document, kg, () => Countable.Units<ProjectButton>(
                                new ProjectButton("Edit Filter", true, ProjectButtonImages.Edit, () =>
                                {
                                    // Filters mirror gatherers but come from KindGatherers; locked
                                    // ones are not listed either.
                                    EditorManager.Edit(kg);
                                }, false, StandardProjectButtonType.Edit),
                                new ProjectButton("Remove Filter", false, ProjectButtonImages.Delete, () =>
                                {
                                    Project.KindGatherers.Remove(kg);
                                }, kg.Locked, StandardProjectButtonType.Delete)
                            ))),
                            () => Countable.Units<ProjectButtonInfo>(
                                new ProjectButton("Create Filter", false, ProjectButtonImages.PlusSymbol, () =>
                                {
                                    // Filter names are checked by KindGatherers.ValidateName
                                    // instead of the namespace-member fixer used by the other
                                    // create buttons.
                                    EnterNameForm.PromptMonad("", ParentForm, KindGatherers.ValidateName).Then((name) =>
                                    {
                                        var kg = new Gatherer(name, "return function(element, global) {\r\n\treturn element.innerText;\r\n};", true, false);
                                        Project.KindGatherers.Add(kg);
                                        EditorManager.Edit(kg);
                                    });
                                })
                            )
                        ),
                        ProjectNodeInfo.Parent("Scripts", ProjectNodeImages.Script,
                            // Scripting node.
                            Project.Scripts.ToSourceSet().Select((s) => ProjectNodeInfo.Child(s.Name, s.Type == ScriptType.Raw ? ProjectNodeImages.Script : ProjectNodeImages.JavaScriptSelector, s, () => Countable.LazyConcat(Countable.Units<ProjectButton
                            >(
                                new ProjectButton("Edit Script", true, ProjectButtonImages.Edit, () =>
                                {
                                    // Raw scripts get the script icon and only the three basic
                                    // buttons; other types are selector scripts and also get the
                                    // selector buttons after a separator.
                                    EditorManager.Edit(s);
                                }, false, StandardProjectButtonType.Edit),
                                new ProjectButton("Copy Full Code", true, ProjectButtonImages.Duplicate, () =>
                                {
                                    // Raw scripts copy their code as is; selector scripts are
                                    // rebuilt from their extracted JSON with SetJSON's flag set to
                                    // true, while stored code uses false.
                                    _ = WinForms.WindowsFuckupsWorkarounds.Clipboard.TrySetText(s.Type == ScriptType.Raw ? s.Code : SelectorScript.SetJSON(SelectorScript.GetJSON(s.Code), true));
                                }),
                                new ProjectButton("Remove Script", false, ProjectButtonImages.Delete, () =>
                                {
                                    Project.Scripts.Remove(s);
                                }, false, StandardProjectButtonType.Delete)),
                            s.Type == ScriptType.Raw ? Countable.Empty<ProjectButtonInfo>() : Countable.Units<ProjectButtonInfo>(
                                // Add extra controls if this is a selector script.
                                ProjectSeparator.Instance,
                                new ProjectButton("Preview Selector in Browser", false, ProjectButtonImages.SelectKind, async () =>
                                {
                                    // The selector JSON lives inside the script code, so it is
                                    // extracted before the browser preview.
                                    await Browser.SelectKind(SelectorScript.GetJSON(s.Code), Control.ModifierKeys.HasFlag(Keys.Shift));
                                }, false, StandardProjectButtonType.SelectInBrowser),
                                ProjectSeparator.Instance,
                                new ProjectButton("Add Samples to Selector", false, ProjectButtonImages.AddToKind, async () =>
                                {
                                    // Like a selector's Add Samples, but the JSON is extracted
                                    // from the code, extended by the browser, wrapped again and
                                    // stored in a replacement Script of the same name.
                                    Project.Scripts.Replace(s, new Script(s.Name, SelectorScript.SetJSON(await Browser.AddSelectionToKind(SelectorScript.GetJSON(s.Code)), false)));
                                }),
                                new ProjectButton("Reset Selector to Samples", false, ProjectButtonImages.ResetKind, async () =>
                                {
                                    Project.Scripts.Replace(s, new Script(s.Name, SelectorScript.SetJSON(await Browser.CreateKindFromSelection(), false)));
                                })
                            ))
                        )),
                        () => Countable.Units<ProjectButtonInfo>(
                            new ProjectButton("Create Script", false, ProjectButtonImages.PlusSymbol, () =>
                            {
                                EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                                {
                                    // The default script is read from the program's folder, so a
                                    // missing file makes this button throw.
                                    var s = new Script(name, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms/defaultScript.js")));
                                    // The new script is opened in the editor right after it is
                                    // added.
                                    Project.Scripts.Add(s);
                                    EditorManager.Edit(s);
                                });
                            }),
                            new ProjectButton("Create Selector Script", false, ProjectButtonImages.CreateKind, async () =>
                            {
                                // A null result means no selector was produced, and nothing is
                                // added; a new selector script is not opened in an editor.
                                var item = await Browser.CreateSelectorFromSamples();

                                if (item != null)
                                {
                                    var s = new Script(item.Value.name, SelectorScript.SetJSON(item.Value.json, false));
                                    Project.Scripts.Add(s);
                                }
                            })
                        )
                        )
                    }.ToSourceSet(), () => Enumerable.Empty<ProjectButtonInfo>()

                ),
                // Data flow
                ProjectNodeInfo.Parent("Data Flow", ProjectNodeImages.DataInputs, SourceSet.Units<ProjectNodeInfo>(
                    ProjectNodeInfo.Parent("Text", ProjectNodeImages.Database,
                        Project.TextGatherers.ToSourceSet().Select((gatherer) => ProjectNodeInfo.Child(gatherer.Name, ProjectNodeImages.Document, gatherer, () => Countable.Units(
                            new ProjectButton("Edit", true, ProjectButtonImages.Edit, () =>
                            {
                                EditorManager.Edit(gatherer);
                            }, false, StandardProjectButtonType.Edit),
                            new ProjectButton("Rename", false, ProjectButtonImages.Rename, () =>
                            {
                                // Renamed through module "Text", so Text.<old name> references are
                                // rewritten; steps, text source and visibility carry over to the
                                // new gatherer.
                                RenameProjectItem(Project.TextGatherers, "Text", gatherer, gatherer.Name, (name) => new TextGatherer(gatherer.Steps, gatherer.TextSource, name, gatherer.Visible));
                            }, false, StandardProjectButtonType.Rename),
                            new ProjectButton("Delete", false, ProjectButtonImages.Delete, () =>
                            {
                                Project.TextGatherers.Remove(gatherer);
                            }, false, StandardProjectButtonType.Delete),
                            ProjectSeparator.Instance,
                            new ProjectButton("Convert to Global", false, ProjectButtonImages.AddToKind, () =>
                            {
                                // Produces a global from this gatherer under a newly entered name
                                // and opens it; the gatherer itself is not removed.
                                CreateAssignment(true, (name) => gatherer.ProduceGlobal(Project.Assignments.Generator, name));
                            })
                        ))),
                        () => Countable.Units(
                            new ProjectButton("Create", false, ProjectButtonImages.PlusSymbol, () =>
                            {
                                EnterNameForm.Prompt("", ParentForm, (text) => LambdaCompiler.FixNamespaceMember(text).ElseThrow(() => new Exception("Invalid name."))).Then((name) =>
                                {
                                    // A new text gatherer has no steps and reads from the built-in
                                    // Text extractor.
                                    var gatherer = new TextGatherer(new BindingList<Step>(), ReadOnlyBrowserExtensions.Name(BuiltInExtractorNames.Text), name, true);
                                    Project.TextGatherers.Add(gatherer);
                                    EditorManager.Edit(gatherer);
                                });
                            })
                        )
                    ),
                    ProjectNodeInfo.Parent("Queries", ProjectNodeImages.Database,
                        Project.Queries.ToSourceSet().Select((e) => ProjectNodeInfo.Child(e.Name, ProjectNodeImages.Document, e, () => Countable.Units<ProjectButtonInfo>(
                            new ProjectButton("Edit Query", true, ProjectButtonImages.Edit, () =>
                            {
                                EditorManager.Edit(e);
                            }, false, StandardProjectButtonType.Edit),
                            new ProjectButton("Delete Query", false, ProjectButtonImages.Delete, () =>
                            {
                                Project.Queries.Remove(e);
                            }, false, StandardProjectButtonType.Delete),
                            ProjectSeparator.Instance,
                            new ProjectButton("Export Query", false, ProjectButtonImages.Export, async () =>
                            {
                                using var dialog = new SaveFileDialog();
                                dialog.Filter = "Excel Files|*.xlsx|CSV Files|*.csv";

                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    using var target = GetTableTarget(dialog.FileName, UserSettings.Current.AddHeaders);

                                    using var progress = MainForm.StartProgressOperation(true);

                                    // The query item is turned into a query against the project
                                    // database at click time, and its result is exported like a
                                    // table.
                                    await Exporter.ExportQueryResultAsync(Project.SpecificDatabase, e.Query.ProduceQuery(Project.SpecificDatabase), UserSettings.Current.AddHeaders, target, progress);
                                }
                            })
                        ))),
                        () => Countable.Units(
                            new ProjectButton("Create Query", false, ProjectButtonImages.PlusSymbol, () =>
                            {
                                EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                                {
                                    // New queries start from a default bound to the project
                                    // database and open in the editor.
                                    var e = QueryInputItem.CreateDefault(name, Project.SpecificDatabase);
                                    Project.Queries.Add(e);
                                    EditorManager.Edit(e);
                                });
                            })
                        )
                    ),
                    ProjectNodeInfo.Parent("JSON Parsers", ProjectNodeImages.Database,
                        Project.JsonReaders.ToSourceSet().Select((e) => ProjectNodeInfo.Child(e.Name, ProjectNodeImages.Document, e, () => Countable.Units(
                            new ProjectButton("Edit Parser", true, ProjectButtonImages.Edit, () =>
                            {
                                EditorManager.Edit(e);
                            }, false, StandardProjectButtonType.Edit),
                            new ProjectButton("Delete Parser", false, ProjectButtonImages.Delete, () =>
                            {
                                Project.JsonReaders.Remove(e);
                            }, false, StandardProjectButtonType.Delete)
                        ))),
                        () => Countable.Units<ProjectButtonInfo>(
                            new ProjectButton("Create Parser", false, ProjectButtonImages.PlusSymbol, () =>
                            {
                                EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                                {
                                    // New parsers start from a default and open in the editor.
                                    var e = JsonInputItem.CreateDefault(name);
                                    Project.JsonReaders.Add(e);
                                    EditorManager.Edit(e);
                                });
                            })
                        )
                    ),
                    ProjectNodeInfo.Parent("Ajax", ProjectNodeImages.Database,
                        Project.AjaxReaders.ToSourceSet().Select((e) => ProjectNodeInfo.Child(e.Name, ProjectNodeImages.Document, e, () => Countable.Units(
                            new ProjectButton("Edit", true, ProjectButtonImages.Edit, () =>
                            {
                                EditorManager.Edit(e);
                            }, false, StandardProjectButtonType.Edit),
                            new ProjectButton("Delete", false, ProjectButtonImages.Delete, () =>
                            {
                                Project.AjaxReaders.Remove(e);
                            }, false, StandardProjectButtonType.Delete)
                        ))),
                        () => Countable.Units<ProjectButtonInfo>(
                            new ProjectButton("Create", false, ProjectButtonImages.PlusSymbol, () =>
                            {
                                EnterNameForm.PromptMonad("", ParentForm, LambdaCompiler.FixNamespaceMember).Then((name) =>
                                {
                                    // New Ajax readers start from a default and open in the
                                    // editor.
                                    var e = AjaxInputItem.CreateDefault(name);
                                    Project.AjaxReaders.Add(e);
                                    EditorManager.Edit(e);
                                });
                            })
                        )
                    )
                ), () => Enumerable.Empty<ProjectButtonInfo>()
            )
        };
        }

        /// <summary>
        /// Shared rename for named project items. The entered name is fixed as a namespace member
        /// and blank results are refused; createItem builds the renamed item, and Replace hands
        /// back the data needed for the swap. Inside one transaction, references are rewritten from
        /// module.old to module.new in globals and code; module "Select" renaming Price to Cost
        /// turns Select.Price into Select.Cost. Returning newName gives the prompt its accepted
        /// value.
        /// </summary>
        void RenameProjectItem<TElement, TItem>(ElementDatabase<TElement, TItem> items, string moduleName, TItem oldItem, string oldName, Func<string, TItem> createItem) where TElement : class, INamedTopElement where TItem : class, INamed
        {
            EnterNameForm.Prompt(oldName, ParentForm, (givenName) =>
            {
                string newName = (LambdaCompiler.FixNamespaceMember(givenName)).Value;

                if (string.IsNullOrWhiteSpace(newName))
                {
                    throw new Exception("Invalid name.");
                }

                var newElement = createItem(newName);

                items.Replace(oldItem, newElement, (data) =>
                {
                    Project.EnvManager.PerformTransaction(() =>
                     {
                         string oldLongName = moduleName + "." + oldName;
                         string newLongName = moduleName + "." + newName;

                         Project.Assignments.ReplaceGlobals(oldLongName, newLongName, false);
                         Project.Code.ReplaceGlobals(oldLongName, newLongName, false);

                         // The swap itself is done last, inside the same transaction as the
                         // reference rewrite, using the collection and items supplied by Replace.
                         data.Item1.Replace(data.Item2, data.Item3);
                     });
                });

                return newName;
            });
        }

        /// <summary>
        /// Chooses the writer from the lower-cased extension: Report.XLSX gives an Excel target
        /// writing a sheet named Results, and data.csv gives a CSV writer, which is not given the
        /// header flag. Any other extension, or none, throws ArgumentException before any target is
        /// created.
        /// </summary>
        static ITableTarget GetTableTarget(string fileName, bool addHeader)
        {
            switch (Path.GetExtension(fileName)?.ToLowerInvariant() ?? "")
            {
                case ".xlsx":
                    return new ExcelTableTarget(fileName, "Results", addHeader, false, UserSettings.Current.DetectDataType);
                case ".csv":
                    return new CsvFileWriter(fileName);
                default:
                    throw new ArgumentException("File type not supported.");
            }
        }

        /// <summary>
        /// Reference equality means assigning the same project again does nothing, so the tree
        /// keeps its state. A different project, or null, cancels any open premade wizard, rebuilds
        /// or clears the node source and updates the toolbar.
        /// </summary>
        void SetProject(ScraperProject value)
        {
            if (!object.ReferenceEquals(_Project, value))
            {
                WizardCanceller?.Cancel();
                _Project = value;

                if (_Project != null)
                {
                    editableNodeEditor.NodeSource = CreateProjectNodes().ToSourceSet();
                }
                else
                {
                    editableNodeEditor.NodeSource = null;
                }

                UpdateAbilities();
            }
        }

        /// <summary>
        /// Clicks a <see cref="ProjectButton"/> button of a specific type for a given node without requiring the node's context menu.
        /// </summary>
        /// <param name="nodeInfo">The node to click the button of.</param>
        /// <param name="buttonType">The button type to execute.</param>
        /// <returns><see langword="true"/> if a usable button of the given type was clicked.</returns>
        bool PressButton(INodeInfo nodeInfo, StandardProjectButtonType buttonType)
        {
            // Returns false when the node is not a project node, when no ProjectButton has the
            // requested type, or when that button cannot be used in the current read-only state.
            // Only the first matching button counts. The click's task is started without waiting,
            // so this returns before async actions finish.
            return nodeInfo.WhenAs<ProjectNodeInfo>()
                .And((info) => info.GetMenuButtons()
                    .Select((b) => b.WhenAs<ProjectButton>().If((button) => button.ButtonType == buttonType))
                    .IfFirst())
                .If((b) => ButtonInfo.CanBeUsed(b, ReadOnly))
                .Do((b) => Tasks.Forget(b.Click(nodeInfo)))
                .HasValue;
        }

        private void editableNodeEditor_TreeKeyDown(object sender, KeyEventArgs e)
        {
            // The keys act only when a node is selected.
            editableNodeEditor.SelectedNode.WhenNotNull().Do((selNode) =>
            {
                switch (e.KeyCode)
                {
                    case Keys.Return:

                        // Enter's key press is suppressed only when an edit button actually ran,
                        // so an Enter that does nothing still behaves normally.
                        if (PressButton(selNode.NodeInfo, StandardProjectButtonType.Edit))
                        {
                            // Stop Windows' ding sound from playing.
                            e.SuppressKeyPress = true;
                        }

                        break;

                    case Keys.F2:
                        // F2 and Delete do nothing on nodes without a usable Rename or Delete
                        // button, such as category nodes.
                        PressButton(selNode.NodeInfo, StandardProjectButtonType.Rename);
                        break;

                    case Keys.Delete:
                        PressButton(selNode.NodeInfo, StandardProjectButtonType.Delete);
                        break;
                }
            });
        }

        private void editableNodeEditor_NodeMouseDoubleClick(object sender, NodeEventArgs e)
        {
            // Double-click uses the Edit button, the same as Enter.
            PressButton(e.Node.NodeInfo, StandardProjectButtonType.Edit);
        }

        private void EditableNodeEditor_NodeLeftClick(object sender, NodeEventArgs e)
        {
            // Only Ctrl+click triggers the browser preview button.
            if (Control.ModifierKeys.HasFlag(Keys.Control))
            {
                PressButton(e.Node.NodeInfo, StandardProjectButtonType.SelectInBrowser);
            }
        }

        private void openProjectFolderButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure opening the folder is shown as a message instead of propagating; the
                // button is enabled only while a project is set.
                Process.Start(_Project.FolderPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void collapseAllButton_Click(object sender, EventArgs e)
        {
            // Acts on the whole tree, not only the selected branch.
            editableNodeEditor.CollapseAll();
        }

        private void expandAllButton_Click(object sender, EventArgs e)
        {
            editableNodeEditor.ExpandAll();
        }

        public void SelectItem(object dataSource)
        {
            // Lets other panels select the node whose item is dataSource; the lookup is done by
            // the tree editor.
            editableNodeEditor.SelectItem(dataSource);
        }
    }
}
