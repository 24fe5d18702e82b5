using System;
using System.Collections.Generic;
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
    /// The main window's browser: an address bar over the page, with the selection commands of the
    /// project explorer.
    /// </summary>
    public class MainBrowser : UserControl
    {
        private readonly TextBox AddressBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Label Page = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };

        public FullRecordingBrowser Recorder { get; } = new FullRecordingBrowser(new ScrapingBrowser());
        public ScraperProject Project { get; set; }
        public IReadOnlyDictionary<string, Func<string, string>> TextTransformers { get; set; }

        public MainBrowser()
        {
            var go = new Button { Text = "Go", Dock = DockStyle.Right, Width = 40 };
            var bar = new Panel { Dock = DockStyle.Top, Height = AddressBox.PreferredHeight + 4 };
            bar.Controls.Add(AddressBox);
            bar.Controls.Add(go);
            Controls.Add(Page);
            Controls.Add(bar);
            go.Click += async (s, e) => await Navigate();
            AddressBox.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return) await Navigate();
            };
            AddressBox.Text = Recorder.ScrapingBrowser.Address;
        }

        private async Task Navigate()
        {
            await Recorder.ScrapingBrowser.Load(AddressBox.Text);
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
