using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Data;
using CefSharpScraper.DataBinding;
using CefSharpScraper.Project;
using CefSharpShared.Utils;
using WeifenLuo.WinFormsUI.Docking;

namespace CefSharpScraper.Forms
{
    /// <summary>A docked window around one control; closing it only hides it.</summary>
    public class ToolForm<T> : DockContent where T : Control, new()
    {
        public T Control { get; } = new T();

        public ToolForm(string text)
        {
            Text = text;
            HideOnClose = true;
            Control.Dock = DockStyle.Fill;
            Controls.Add(Control);
        }
    }

    /// <summary>A grid of database rows; the rows it shows are released when it shows others or is disposed.</summary>
    public class RowsGrid : DataGridView
    {
        public void ShowRows(IDisposable rows)
        {
            (DataSource as IDisposable)?.Dispose();
            DataSource = rows;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) (DataSource as IDisposable)?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Runs SQL on the project's database and shows the rows it gives.</summary>
    public class SqlControl : UserControl
    {
        private readonly TextBox QueryBox = new TextBox { Dock = DockStyle.Top, Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical };
        private readonly RowsGrid Grid = new RowsGrid { Dock = DockStyle.Fill, ReadOnly = true };
        public ISpecificDatabase DataBase { get; set; }

        public string Query
        {
            get => QueryBox.Text;
            set => QueryBox.Text = value;
        }

        public SqlControl()
        {
            var run = new Button { Text = "Run", Dock = DockStyle.Top };
            run.Click += (s, e) => Run();
            Controls.Add(Grid);
            Controls.Add(run);
            Controls.Add(QueryBox);
        }

        public void Run()
        {
            Grid.ShowRows(null);
            try
            {
                if (DataBase == null) throw new InvalidOperationException("No project is open.");
                Grid.ShowRows(BindingData.CreateForQuery(DataBase, Query));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    /// <summary>A project's text, edited in a text box and applied to the project.</summary>
    public abstract class ProjectTextControl : TextItemEditor
    {
        public ScraperProject Project
        {
            get => (ScraperProject)Element;
            set
            {
                if (value != null) Edit(value);
                else TextBox.Text = "";
                Enabled = value != null;
            }
        }
    }

    /// <summary>The script injected in every page of the project.</summary>
    public class DynamicInjectControl : ProjectTextControl
    {
        protected override string GetText(object element) => ((ScraperProject)element).DynamicInject;
        protected override object Apply(object element, string text)
        {
            ((ScraperProject)element).DynamicInject = text;
            return element;
        }
    }

    /// <summary>The URLs the browsers do not load, one pattern per line.</summary>
    public class BlockedListControl : ProjectTextControl
    {
        protected override string GetText(object element) => UrlPattern.Lines(((ScraperProject)element).BlockList);
        protected override object Apply(object element, string text)
        {
            ((ScraperProject)element).BlockList = UrlPattern.Parse(text);
            return element;
        }
    }

    /// <summary>The rows of a project's log.</summary>
    public class LogControl : UserControl
    {
        private readonly RowsGrid Grid = new RowsGrid { Dock = DockStyle.Fill, ReadOnly = true };
        private DatabaseLog _Log;

        public LogControl() { Controls.Add(Grid); }

        public DatabaseLog Log
        {
            get => _Log;
            set
            {
                _Log = value;
                Reload();
            }
        }

        public void Reload()
        {
            Grid.ShowRows(_Log == null ? null : BindingData.CreateForQuery(_Log.Database, "select `time`, `type`, `text` from `" + _Log.TableName + "`"));
        }

        public void ScrollToBottom()
        {
            if (Grid.RowCount > 0) Grid.FirstDisplayedScrollingRowIndex = Grid.RowCount - 1;
        }
    }

    /// <summary>The status bar: a message on the left and progress on the right.</summary>
    public class ScraperStatusStrip : StatusStrip
    {
        public class StatusLabel
        {
            public ToolStripStatusLabel Item { get; } = new ToolStripStatusLabel();
            private readonly Timer PostTimer = new Timer();

            public StatusLabel() { PostTimer.Tick += (s, e) => Set(""); }

            private void Set(string text)
            {
                PostTimer.Stop();
                Item.Text = text;
            }

            /// <summary>Shows the text until the result is disposed.</summary>
            public IDisposable Show(string text)
            {
                Set(text);
                return new Utilities.ActionDisposable(() => { if (Item.Text == text) Set(""); });
            }

            /// <summary>Shows the text for a time, in milliseconds.</summary>
            public void Post(string text, int milliseconds)
            {
                Set(text);
                PostTimer.Interval = milliseconds;
                PostTimer.Start();
            }
        }

        public StatusLabel LeftStatus { get; } = new StatusLabel();
        public StatusLabel RightStatus { get; } = new StatusLabel();
        /// <summary>A button the browser shows beside the status when the user can act on what it found (with no browser engine, never).</summary>
        public ToolStripButton RightButton { get; } = new ToolStripButton { Visible = false };

        public ScraperStatusStrip()
        {
            MinimumSize = new System.Drawing.Size(0, 22);
            LeftStatus.Item.Spring = true;
            LeftStatus.Item.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            Items.Add(LeftStatus.Item);
            Items.Add(RightStatus.Item);
            Items.Add(RightButton);
        }
    }

    /// <summary>
    /// Where the offscreen browsers that run a project's code show their pages. The main window runs
    /// the code in its own browser, so it has none to show.
    /// </summary>
    public class BrowsersDisplay : UserControl
    {
        public BrowsersDisplay()
        {
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "No offscreen browsers: this window runs the project's code in its main browser." });
        }
    }

    /// <summary>The recent files, newest first, kept in the user's settings and listed in a menu.</summary>
    public class MRUManager
    {
        private const int MaxFiles = 10;
        private readonly ToolStripMenuItem Menu;
        private readonly IMRUClient Client;

        public MRUManager(ToolStripMenuItem menu, IMRUClient client)
        {
            Menu = menu;
            Client = client;
            ShowFiles();
        }

        private static List<string> Files => (Properties.Settings.Default.RecentFiles?.Cast<string>() ?? Enumerable.Empty<string>()).ToList();

        public void Add(string fileName)
        {
            var files = Files;
            files.RemoveAll(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
            files.Insert(0, fileName);
            var collection = new StringCollection();
            collection.AddRange(files.Take(MaxFiles).ToArray());
            Properties.Settings.Default.RecentFiles = collection;
            Properties.Settings.Default.Save();
            ShowFiles();
        }

        private void ShowFiles()
        {
            Menu.DropDownItems.Clear();
            foreach (var file in Files)
                Menu.DropDownItems.Add(file, null, (s, e) => Client.OpenMRUFile(file));
            Menu.Enabled = Menu.DropDownItems.Count > 0;
        }
    }
}
