using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using CefSharpShared;
using CefSharpShared.States;
using Utilities;

namespace CefSharpScraper.Forms
{
    /// <summary>
    /// The main window's browser: a tool strip with the address and selection mode over the page,
    /// the preview of the selection below it, and the selection commands of the project explorer.
    /// This build's browser is one control, so it is its own full browser and page.
    /// </summary>
    public class MainBrowser : UserControl
    {
        private readonly ToolStrip toolStrip = new ToolStrip { Name = "toolStrip", GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStripTextBox urlTextBox = new ToolStripTextBox { Name = "urlTextBox" };
        private readonly ToolStripButton expandButton = new ToolStripButton("Selection Preview") { Name = "expandButton", CheckOnClick = true };
        private readonly Label Page = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        /// <summary>The selection preview, shown while expanded; with no browser engine nothing is selected, so it stays empty.</summary>
        private readonly DataGridView dataGridView = new DataGridView { Name = "dataGridView", Dock = DockStyle.Bottom, Height = 150, Visible = false, ReadOnly = true, AllowUserToAddRows = false };

        public FullRecordingBrowser Recorder { get; } = new FullRecordingBrowser(new ScrapingBrowser());
        public ScraperProject Project { get; set; }
        public IReadOnlyDictionary<string, Func<string, string>> TextTransformers { get; set; }
        public MainBrowser FullBrowser => this;
        public MainBrowser ChromeBrowser => this;
        public string Address => Recorder.ScrapingBrowser.Address;
        /// <summary>Pressed, the page is in selection mode: a click selects an element.</summary>
        public ToolStripButton SelectingButton { get; } = new ToolStripButton("Show Selection") { Name = "selectingButton", CheckOnClick = true };
        public bool Selecting => SelectingButton.Checked;
        /// <summary>With no browser engine nothing is ever selected.</summary>
        public SelectionPreview SelectionPreview { get; } = new SelectionPreview(new Dictionary<string, IReadOnlyList<string>>());
        public bool BottomPanelExpanded => expandButton.Checked;

        public MainBrowser()
        {
            toolStrip.Items.AddRange(new ToolStripItem[] { urlTextBox, new ToolStripButton("Go", null, async (s, e) => await Navigate(), "goButton"), SelectingButton, expandButton });
            Controls.Add(Page);
            Controls.Add(dataGridView);
            Controls.Add(toolStrip);
            urlTextBox.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return) await Navigate();
            };
            urlTextBox.Text = Address;
            // Under Mono the window's start hangs now and then, as the box scrolls to its caret, unless it has a width before it is shown.
            urlTextBox.TextBox.Width = 300;
            expandButton.CheckedChanged += (s, e) => dataGridView.Visible = expandButton.Checked;
        }

        private async Task Navigate()
        {
            await Recorder.ScrapingBrowser.Load(urlTextBox.Text);
            var title = await Recorder.ScrapingBrowser.EvaluateJavaScript(-1, "document.title");
            Page.Text = title.Success ? title.Result : title.Message;
        }

        /// <summary>Selects in the page the elements of the selector; all of its matches when all is set.</summary>
        public Task SelectKind(string json, bool all) => Recorder.ScrapingBrowser.SelectKind(json, all);

        /// <summary>The selector with the elements selected in the page added to its samples.</summary>
        public Task<string> AddSelectionToKind(string json) => Recorder.ScrapingBrowser.AddSelectionToKind(json);

        /// <summary>A selector made from the elements selected in the page.</summary>
        public Task<string> CreateKindFromSelection() => Recorder.ScrapingBrowser.CreateKindFromSelection();

        /// <summary>Adds to the project a selector made from the selection, with a name the user gives.</summary>
        public async Task AddSelectorFromSamples()
        {
            var named = await CreateSelectorFromSamples();
            if (named != null) Project.Kinds.Add(new NamedKind(named.Value.name, named.Value.json));
        }

        /// <summary>A selector made from the selection and a name the user gives; null when no name is given.</summary>
        public async Task<(string name, string json)?> CreateSelectorFromSamples()
        {
            var json = await CreateKindFromSelection();
            var name = EnterNameForm.PromptMonad("", ParentForm, TreeLanguage.Parsing.LambdaCompiler.FixNamespaceMember);
            return name.HasValue ? (name.Value, json) : ((string, string)?)null;
        }
    }

    /// <summary>What the selection of the page holds: for each extractor, the value of each selected element.</summary>
    public class SelectionPreview
    {
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Extractors { get; }
        public int ElementCount => Extractors.Values.FirstOrDefault()?.Count ?? 0;

        public SelectionPreview(IReadOnlyDictionary<string, IReadOnlyList<string>> extractors) { Extractors = extractors; }
    }

    /// <summary>The tabs of the browsers; each browser has the tab size, or fills its tab when the tabs size themselves.</summary>
    public class BrowserTabControl : TabControl
    {
        public int TabsWidth { get; set; }
        public int TabsHeight { get; set; }
        public bool AutoSizeTabs { get; set; }

        public void LayoutTabs()
        {
            foreach (TabPage page in TabPages)
                foreach (Control control in page.Controls)
                {
                    control.Dock = DockStyle.None;
                    control.Size = new Size(TabsWidth, TabsHeight);
                }
        }

        public void ResizeTabs()
        {
            foreach (TabPage page in TabPages)
                foreach (Control control in page.Controls)
                    control.Dock = DockStyle.Fill;
        }
    }

    /// <summary>The size of the browsers, as the project's settings give it.</summary>
    public class BrowserSizeManager
    {
        public IProperty<BrowserSize> BrowserSizeProperty { get; } = Property.FromValue(default(BrowserSize), _ => { }, _ => { });
    }
}
