/*
 * Builds a guided tutorial that walks the user through a list-extraction project against a sample
 * jobs site. The user creates a project, adds load-page, turn-pages and extract wizards, tests
 * selectors on pages 2 to 4, and then runs the extraction. Each AddStep call receives one or more
 * lambdas. Each lambda reads the live state of the main form, browser, wizards and dialogs, and
 * returns the card (with an optional on-screen target) for whatever the user must do next, so one
 * lambda yields different cards as the user progresses. The lambdas share no fields: only the UI
 * itself, the url constant and the history loaded from FILE for the base constructor.
 */
using System;
using System.Linq;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.Forms.Wizard.Web;
using CefSharpScraper.Project;
using LambdaGUI;
using WinForms.Arrows;
using RectangleF = System.Drawing.RectangleF;
using Point = System.Drawing.Point;
using SystemIcon = System.Drawing.SystemIcons;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using System.Windows.Forms;
using WinForms;

namespace CefSharpScraper.Forms.Tutorials
{
    /// <summary>
    /// A tutorial for list scraping.
    /// </summary>
    public class ListTutorial : SteppedTutorial
    {
        /// <summary>
        /// The history file.
        /// </summary>
        public const string FILE = @"Forms\\Tutorials\\Contents\\list-tutorial-history.json";

        /// <summary>
        /// Creates the tutorial steps.
        /// </summary>
        public ListTutorial(ScraperForm scraperForm) : base(scraperForm, LoadHistory(FILE))
        {
            // The main url
            const string url = "https://tutorial.sample-jobs.example/";

            // Introduces the tutorial
            AddStep(() => InfoCard("This tutorial will teach you how to write an agent that extracts from a list of results" +
                                   " while turning the pages. It will contain a few common difficultes and show you how to" +
                                   " solve them."),

                // Makes sure wizard-generated actions are directly editable
                () => !(UserSettings.Current.WizardGenerationMode == WizardGenerationMode.Unlocked)
                    ? Card(CardCat.Action, "This tutorial requires wizard-generated actions" +
                                         " to be directly editable. Go to <b>File &gt; Settings</b> and change <b>Editor &gt; " +
                                         "Edit Actions Using</b> to <b>Code Editor</b>.")
                    : !(HeliumControlHelpers.FindForm<NewProjectDialog>() is NewProjectDialog dialog) ? ClickMenuItem((ToolStripMenuItem) MainForm.FindControl<MenuStrip>("menuStrip1").Items
                                .FindToolStripItem("fileToolStripMenuItem"),
                            "newToolStripMenuItem", "Let's start by creating a new project. Click <b>File</b> from the" +
                                                    " main menu.", "And press the <b>New</b> item to create a new project.")
                            : CardInfoHelpers.At(Card(CardCat.Edit, "Enter a name for the project and press <b>OK</b>."), dialog));

            // Points out the address bar
            AddStep(
                () => CardInfoHelpers.At(InfoCard("This is Helium Scraper's browser address bar."), GetAddressBar()),

                // Loads the page
                () =>
                {
                    // The message carries a {0} placeholder alongside the expected URL; this check
                    // runs before the informational card is returned.
                    AssertURL(url, "Visit {0} by typing or copying/pasting the URL.");
                    // Once the browser is on the tutorial URL, the card only explains why a
                    // load-page action comes first.
                    return InfoCard("The first action must usually load" +
                                    " the starting page, so let's begin with an action that loads the current page."
                        );
                },
                () =>
                {
                    // Each lambda repeats its guards because it is evaluated from scratch against
                    // the current UI, not from the previous lambda's outcome.
                    AssertURL(url, "Visit {0} on the browser.");
                    // Requires a minimum browser width of 800 before the wizard is inspected; the
                    // same guard recurs in the turn-pages lambdas.
                    AssertMinWidth(800);
                    // The wizard is looked up in the "Main" editor; Item2 of the returned aliased
                    // pair is the wizard control searched for child controls below.
                    AliasedWizard<LoadPageWizard> alWizard = GetWizardEditor<LoadPageWizard>("Main");

                    // The URL text box is located by its control name inside the wizard.
                    TextBox textBox = alWizard.Item2.FindControl<TextBox>("urlTextBox");
                    if (textBox.Text.Trim() != url)
                    {
                        // MakeTextBox embeds the expected URL in the card text, and the card is
                        // anchored on the text box itself.
                        return Card(CardCat.Edit, $"Enter {MakeTextBox(url)} in the URL text box.",
                            VisualRectangle.At(textBox));
                    }

                    // Reached only when the text box already matches, so the card points at the
                    // wizard's Done navigator button.
                    return CardInfoHelpers.AtWizardNavigatorButton(
                        Card(CardCat.Click, "The URL has been filled up with the current page. Press the <b>Done</b> button" +
                                            " to complete the wizard."), alWizard.Item2, FullWizardButton.Done);
                });

            // Turn pages
            AddStep(() => InfoCard("Now we need an action that turns the pages" +
                                   " so that the extraction runs on all pages."),
                () =>
                {
                    // Same page and width guards as the load-page lambda, since this lambda also
                    // needs the tutorial page in the browser.
                    AssertURL(url, "Visit {0} on the browser.");
                    AssertMinWidth(800);
                    // The returned wizard is not kept here; this lambda only needs the selection
                    // state and the selecting button.
                    GetWizardEditor<TurnPagesWizard>("Main");
                    // The browser's Selecting flag chooses between asking the user to turn
                    // selection on and explaining what selection mode looks like.
                    if (!MainForm.MainBrowser.FullBrowser.Selecting)
                    {
                        // The card is anchored on the Show Selection toolbar button returned by
                        // GetSelectingButton.
                        return CardInfoHelpers.At(Card(CardCat.Click, "Click the <b>Show Selection</b> button to be able to select" +
                                                                      " elements on the page."),
                            GetSelectingButton());
                    }

                    // Shown only after selection mode is on, so the description of the blue border
                    // matches what the user sees.
                    return CardInfoHelpers.At(InfoCard("When selection mode is on, this button will have a blue border," +
                                                       " and you will be able to select elements, but not to interact" +
                                                       " with the page."),
                        GetSelectingButton());
                },
                () =>
                {
                    // Repeats the guards from the previous lambda before walking the user through
                    // creating the Next selector.
                    AssertURL(url, "Visit {0} on the browser.");
                    AssertMinWidth(800);
                    // This time the wizard is kept, because its kind selector button is targeted
                    // further down.
                    AliasedWizard<TurnPagesWizard> alWizard = GetWizardEditor<TurnPagesWizard>("Main");
                    // Selection mode must be on before an element can be picked, so this check
                    // precedes the element check.
                    if (!MainForm.MainBrowser.FullBrowser.Selecting)
                    {
                        return CardInfoHelpers.At(Card(CardCat.Click, "Click the <b>Show Selection</b> button to be able to select" +
                                                                      " elements on the page."),
                            GetSelectingButton());
                    }

                    // Checks the "next" element with 1 as the second argument; later checks pass
                    // 10 for the per-row salary and row selectors.
                    if (!IsElementSelected("next" /* Next */, 1))
                    {
                        // No target is given, because the link sits at the bottom of the page and
                        // may need scrolling first.
                        return Card(CardCat.Click, "Scroll to the bottom of the page and click the next page link" +
                                                  " (<b>&raquo;</b>) to select it.");
                    }

                    // An open EnterNameForm means the user already pressed the create-selector
                    // button; until one appears, the card targets that button.
                    if (!(HeliumControlHelpers.FindForm<EnterNameForm>() is EnterNameForm dialog))
                    {
                        // The button sits inside the wizard's kindSelector control, so it is found
                        // in two steps by control name.
                        ButtonEx button = alWizard.Item2.FindControl<KindSelector>("kindSelector")
                            .FindControl<ButtonEx>("newKindButton");
                        return CardInfoHelpers.At(
                            Card(CardCat.Click, "Click the <b>Create Selector from Samples</b> button" +
                                               " to create a new selector."), button);
                    }
                    // The name typed here must be exactly Next, because later cards look up
                    // ("Selectors", "Next") in the project explorer.
                    return Card(CardCat.Edit, "Type <i>Next</i> to give this name to the selector, and press <b>OK</b>.",
                        VisualRectangle.At(dialog));
                },
                () =>
                    CardInfoHelpers.AtLambdaCode(InfoCard("This action will repeatedly click the <b>Next</b> button"
                                + " so that actions below run on every page. Before continuing, we should make sure our" +
                                " <b>Next</b> selector works as expected, otherwise it'll fail to extract all pages."),
                        GetPlainAssignmentEditor("Main") /* Next */, 2));
            AddStep(() =>
                MainForm.MainBrowser.FullBrowser.ChromeBrowser.Address != url + "?p=2"
                    ? UsePage("Let's see if the" +
                              " selector works in another page. Turn off selection mode so the page becomes usable.",
                        "Go to the" +
                              " second page using a link at the bottom of the page.")
                    : MainForm.MainBrowser.FullBrowser.Selecting
                        ? CardInfoHelpers.At(InfoCard("This should've selected the next page link," +
                                      " but the status bar indicates that no element was selected."),
                            MainForm.StatusStrip.RightStatus.Item)
                        : ClickProjectExplorerContextMenuItem("Selectors", "Next", "Preview Selector in Browser", "select the" +
                                                                                                        " matching elements",
                            "Our selectors can also be found here. "),
                () => IsElementSelected("next" /* Next */, 1)
                    ? ClickProjectExplorerContextMenuItem("Selectors", "Next", "Add Samples to Selector", "fix the selector", "")
                    : Card(CardCat.Action, "To fix this, select the next page link at the bottom of the page."));
            // Repeats the test on page 3 with the branches reversed. If the "next" element is
            // selected the card just confirms it via the status bar; otherwise the user previews
            // the selector from the explorer. The final lambda points at the turn-pages wizard's
            // Done button.
            AddStep(() =>
                MainForm.MainBrowser.FullBrowser.ChromeBrowser.Address != url + "?p=3"
                    ? UsePage("To be safe, let's test it on another page. Turn off" +
                              " selection mode so the page becomes usable.", "Visit the third page using a" +
                                                                              " link on the page.")
                    : IsElementSelected("next" /* Next */, 1)
                        ? CardInfoHelpers.At(
                            InfoCard("This time the status bar indicates that one element was selected, and" +
                                     " the next page link is highlighted at the bottom of the page."),
                            MainForm.StatusStrip.RightStatus.Item
                        )
                        : ClickProjectExplorerContextMenuItem("Selectors", "Next", "Preview Selector in Browser", "test the " +
                                                                                                        "selector here", ""),
                () =>
                    CardInfoHelpers.AtWizardNavigatorButton(
                        Card(CardCat.Click, "Good enough! Press the <b>Done</b> button to" +
                                            " complete this wizard."), GetWizardEditor<TurnPagesWizard>("Main").Item2,
                        FullWizardButton.Done));

            // Extract
            AddStep(() => InfoCard("Now we need an action that extracts data from each page, " +
                                   "so we'll use the <b>Extract</b> wizard to keep it simple."),

                // Describes selectors
                () =>
                {
                    FlagRestorePoint();
                    // Extraction is set up on page 3, where the previous step left the browser.
                    AssertURL(url + "?p=3", "Visit {0} on the browser.");
                    // The first lookup passes 0 and 3 as extra arguments. When the wizard reports
                    // page 2, it is fetched again with only the editor name, and the switch uses
                    // that second result's CurrentPage.
                    AliasedWizard<ExtractWizard> wizard = GetWizardEditor<ExtractWizard>("Main", 0, 3);
                    if (wizard.Item2.CurrentPage == 2)
                    {
                        wizard = GetWizardEditor<ExtractWizard>("Main");
                    }

                    // CurrentPage is compared with ExtractWizardPage values cast to int; any page
                    // outside the three handled ones ends in the exception below.
                    switch (wizard.Item2.CurrentPage)
                    {
                        case (int) ExtractWizardPage.DetectList:
                        {
                            // A leftover selection preview must be cleared before list detection.
                            // The Turn on selection mode card is returned before the Clear
                            // Selection card is offered.
                            if (MainForm.MainBrowser.FullBrowser.SelectionPreview.ElementCount > 0)
                            {
                                if (!MainForm.MainBrowser.FullBrowser.Selecting)
                                {
                                    return CardInfoHelpers.At(Card(CardCat.Action, "Turn on selection mode."),
                                        GetSelectingButton());
                                }

                                // The Clear Selection button is found by name in the browser's
                                // toolStrip.
                                ToolStripItem item = GetMainBrowser().FullBrowser.FindToolStripItem("toolStrip",
                                    "clearSelectionButton");
                                return CardInfoHelpers.At(
                                    Card(CardCat.Click, "Press the <b>Clear Selection</b> button to clear the selection."),
                                    item);
                            }

                            // With nothing in the selection preview, the card targets the wizard's
                            // list-detection button.
                            BigButton button = wizard.Item2
                                .FindControl<BigButton>("selectListButton");

                            return Card(CardCat.Click, "Press this big button to detect the list on the page.",
                                VisualRectangle.At(button));
                        }
                        // Page reached after detection; the rows found are the ones wanted, so
                        // only the Yes button is targeted.
                        case (int) ExtractWizardPage.Detected:
                        {
                            TaskButton button = wizard.Item2
                                .FindControl<TaskButton>("yesRowKindsButton");
                            return Card(CardCat.Click, "Helium has detected the rows on the page, and" +
                                                       " they're the ones we need, so press <b>Yes</b>.",
                                VisualRectangle.At(button));
                        }
                        // Page listing the generated selector names, one row per field.
                        case (int) ExtractWizardPage.SelectorNames:
                        {
                            // The grid lives inside the generatedExtractColumns control, which
                            // differs from the extractColumns grid used in the next step.
                            DataGridView dataGridView = wizard.Item2.FindControl<GeneratedExtractColumns>("generatedExtractColumns")
                                .FindControl<DataGridView>("dataGridView");

                            // Row index 5 (the sixth row) must read exactly JobSalary after
                            // trimming. A null cell gives null through ?. and fails the test, and
                            // "jobSalary" fails too because the comparison is case-sensitive.
                            // Later lambdas assume the salary field sits in that same row.
                            if (dataGridView["selectorNameColumn", 5].Value?.ToString().Trim() != "JobSalary")
                            {
                                // The card is anchored on that exact cell so the user edits the
                                // right name.
                                return CardInfoHelpers.AtDataGridViewCell(Card(CardCat.Edit,
                                    "Selector names for each field have been generated, but this name doesn't seem right." +
                                    " Try editing it and calling it <i>JobSalary</i>, without any spaces and with the" +
                                    " same letter cases. "), dataGridView, "selectorNameColumn", 5);
                            }

                            // Only a correct JobSalary name lets the user move past this page.
                            return CardInfoHelpers.AtWizardNavigatorButton(Card(CardCat.Click,
                                    "Now press the <b>Next</b> button."), wizard.Item2, FullWizardButton.Next);
                        }
                        default:
                            // Any other page value ends here instead of returning a card.
                            throw new Exception("Unexpected page!");
                    }
                });
            AddStep(() =>
                {
                    FlagRestorePoint();
                    // Points at the Selectors category in the project explorer, where the wizard
                    // placed the generated field selectors.
                    return CardInfoHelpers.At(InfoCard("Our field selectors have been generated and added to the " +
                                       "<b>Selectors</b> category."), GetExplorerCategory("Selectors"));
                },
                () => CardInfoHelpers.At(InfoCard("In this step we can determine what to gather from each selector."),
                    GetWizardEditor<ExtractWizard>("Main", 4).Item2),
                () =>
                {
                    // Still requires page 3 so the salary preview shows that page's rows.
                    AssertURL(url + "?p=3", "Visit {0} on the browser.");
                    // Passes 4 as the extra argument, the same as the previous lambda's lookup, to
                    // reach the columns page.
                    AliasedWizard<ExtractWizard> alWizard = GetWizardEditor<ExtractWizard>("Main", 4);

                    // The browser's bottom panel must be expanded first, because the final card of
                    // this lambda targets the grid inside it.
                    if (!MainForm.MainBrowser.FullBrowser.BottomPanelExpanded)
                    {
                        return CardInfoHelpers.At(Card(CardCat.Click, "Expand the selection preview to see the" +
                                                      " selected elements' text."),
                            GetMainBrowser().FullBrowser.FindToolStripItem("toolStrip", "expandButton"));
                    }

                    // This grid belongs to the extractColumns control, not the
                    // generatedExtractColumns grid of the earlier page.
                    DataGridView dataGridView = alWizard.Item2.FindControl<ExtractColumns>("extractColumns").FindControl<DataGridView>(
                        "dataGridView");
                    // A "salary" selection checked with 10 indicates that the JobSalary preview
                    // button has been pressed.
                    if (!IsElementSelected("salary", 10))
                    {
                        // The card targets the preview button cell in row 5, the JobSalary row
                        // named earlier.
                        return CardInfoHelpers.AtDataGridViewCell(Card(CardCat.Click,
                                "Each selector can be quickly previewed by pressing the <b>" +
                                "Preview Selector in Browser</b> button. Try pressing the one for the <b>JobSalary</b>" +
                                " selector."), dataGridView, "previewSelectorColumn", 5);
                    }

                    // Targets the browser's own preview grid rather than the wizard grid, passing
                    // 2 and -1 instead of a column name and row.
                    return CardInfoHelpers.AtDataGridViewCell(
                        InfoCard("Note under the <b>Text</b> column that all salaries have" +
                                 " redundant data, such as the <i>/hr</i> termination."),
                        GetMainBrowser().FullBrowser.FindControl<DataGridView>("dataGridView"), 2, -1);
                },
                () =>
                {
                    // Same page and wizard lookup as the previous lambda, because each lambda runs
                    // independently.
                    AssertURL(url + "?p=3", "Visit {0} on the browser.");
                    AliasedWizard<ExtractWizard> alWizard = GetWizardEditor<ExtractWizard>("Main", 4);

                    DataGridView dataGridView =
                        alWizard.Item2.FindControl<ExtractColumns>("extractColumns").FindControl<DataGridView>("dataGridView");

                    // The pattern fails when the cell holds null or a non-Gatherer value, and the
                    // name check fails for any gatherer other than Number, so each case keeps
                    // showing the instruction card.
                    if (!(dataGridView["gathererColumn", 5].Value is Gatherer gatherer) ||
                        !(gatherer.Name == "Number"))
                    {
                        return CardInfoHelpers.AtDataGridViewCell(Card(CardCat.Action, "To extract the numbers only, select" +
                                                                                   " <b>Number</b> from the" +
                                                                                   " <b>Gatherer / Variable</b> column."),
                            dataGridView, "gathererColumn", 5);
                    }
                    // Done becomes the target only when row 5 uses the Number gatherer.
                    return CardInfoHelpers.AtWizardNavigatorButton(Card(CardCat.Click,
                        "Now press the <b>Done</b> button."), alWizard.Item2, FullWizardButton.Done);
                });
            // A step whose single lambda returns null instead of a card.
            AddStep(() => null);
            AddStep(() =>
            {
                // Requires the exact address url + "?p=4", a page none of the earlier steps
                // visited.
                if (MainForm.MainBrowser.FullBrowser.ChromeBrowser.Address != url + "?p=4")
                {
                    return Card(CardCat.Action, "Before running this, let's do a quick test. Make sure selection" +
                                                " mode is off and visit the fourth page on the browser.");
                }

                // The plain assignment editor for "Main" supplies the token context menu and the
                // code position used below.
                var assignmentEditor = GetPlainAssignmentEditor("Main");
                // Three-way choice on the row selector. If "row" is not selected with 10 and the
                // status strip's right button is hidden or lacks the exact closest-matches text,
                // the user right-clicks the code token at index 4 and previews RowContainer. If
                // that button is showing, the card targets it. Once rows are selected, the user
                // right-clicks again and adds samples. For example: preview on page 4 finds
                // nothing, the button appears, pressing it selects the rows, and the Add Samples
                // card follows.
                return !IsElementSelected("row", 10)
                    ? !MainForm.StatusStrip.RightButton.Visible || !(MainForm.StatusStrip.RightButton.Text ==
                                                                     "Press here to select the closest matches")
                        ? ClickContextMenuItem(assignmentEditor.TokenContextMenu,
                            VisualRectangle.AtLambdaCode(assignmentEditor, 4), "Selectors can also be directly" +
                                                                               " modified in the global editor." +
                                                                               " The <b>RowContainer</b> was" +
                                                                               " generated by the wizard, and its" +
                                                                               " function is to select each of the" +
                                                                               " rows in each page. Try right" +
                                                                               " clicking it to show the context" +
                                                                               " menu.", "Now press",
                            "Preview Selector in Browser")
                        : CardInfoHelpers.At(Card(CardCat.Click, "If this selector doesn't select any element in a page, nothing" +
                                                 " will be extracted from this page, so let's make sure this" +
                                                 " selector works properly. This button appeared because" +
                                                 " although no elements were selected, close matches" +
                                                 " where found. Press this button to select the closest" +
                                                 " matches."), MainForm.StatusStrip.RightButton)
                    : ClickContextMenuItem(assignmentEditor.TokenContextMenu,
                        VisualRectangle.AtLambdaCode(assignmentEditor, 4),
                        "Now right-click <b>Select.RowContainer</b> again.", "And press",
                        "Add Samples to Selector");
            });
            // The Play button is found by name in the assignment editor's toolStrip1.
            AddStep(() => CardInfoHelpers.At(Card(CardCat.Click, "Now press the <b>Play</b> button to start the extraction."),
                GetPlainAssignmentEditor("Main").FindToolStripItem("toolStrip1", "playPauseResumeButton")));
            // Final step. A missing BrowsersDisplay dock form gives null through ?. and then false
            // through ??, so a missing or hidden form leads to the View menu card. Once it is
            // visible, if no TableNameEditor is open, the card targets the Main child under
            // Database > Data.Main. After that editor opens, the last card explains the table and
            // tells the user to quit.
            AddStep(() =>
                !(HeliumControlHelpers.FindDockForm<BrowsersDisplay>(MainForm)?.Visible ?? false)
                    ? ClickMenuItem((ToolStripMenuItem) MainForm.FindControl<MenuStrip>("menuStrip1").Items
                            .FindToolStripItem("viewToolStripMenuItem"),
                        "offscreenBrowsersToolStripMenuItem", "While this is running, click the <b>View</b>" +
                                                              " menu item.", "And press the <b>Offcreen Browsers</b>" +
                                                                             " item to see the extraction process.")
                    : HeliumControlHelpers.FindDockForm<TableNameEditor>(MainForm) == null
                        ? CardInfoHelpers.At(Card(CardCat.Click, "The extracted data will go into a table with the same name as the" +
                                                 " global running, in this case <b>Main</b>. Double-click this table" +
                                                 " to see its contents."), GetEditableNodeChild(
                            GetExplorerCategoryChild("Database", "Data.Main"), "Main"))
                        : Card(CardCat.Info, "This table will be populated as data is being extracted." +
                                             " From here, data can be exported into Excel or CSV." +
                                             " Press <b>Quit</b> to close the tutorial."));
        }
    }
}
