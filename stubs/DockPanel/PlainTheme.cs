// Stand-in for a DockPanelSuite theme package (none is served): a plain theme that takes the parts of
// the panel's built-in default theme, so docked windows can be shown, and draws each pane's windows
// as a row of plain tabs, which the default theme leaves out.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
    public class PlainTheme : ThemeBase
    {
        public PlainTheme()
        {
            var basic = new DockPanel().Theme;
            foreach (var property in typeof(DockPanelExtender).GetProperties().Where(p => p.CanWrite))
                property.SetValue(Extender, property.GetValue(basic.Extender));
            Extender.AutoHideStripFactory = new BackStripFactory(basic.Extender.AutoHideStripFactory);
            Extender.DockPaneStripFactory = new TabStripFactory();
            Skin = new DockPanelSkin();
        }

        /// <summary>
        /// Keeps the auto-hide strip behind the docked windows: it spans the whole panel, and Mono
        /// draws it over them.
        /// </summary>
        private class BackStripFactory : DockPanelExtender.IAutoHideStripFactory
        {
            private readonly DockPanelExtender.IAutoHideStripFactory Basic;
            public BackStripFactory(DockPanelExtender.IAutoHideStripFactory basic) { Basic = basic; }

            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel)
            {
                var strip = Basic.CreateAutoHideStrip(panel);
                panel.Layout += (s, e) =>
                {
                    if (panel.Controls.Contains(strip) && panel.Controls.GetChildIndex(strip) != panel.Controls.Count - 1)
                        strip.SendToBack();
                };
                return strip;
            }
        }

        private class TabStripFactory : DockPanelExtender.IDockPaneStripFactory
        {
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) => new TabStrip(pane);
        }

        /// <summary>One tab per window of the pane, named by its tab text; clicking a tab shows its window.</summary>
        private class TabStrip : DockPaneStripBase
        {
            public TabStrip(DockPane pane) : base(pane) { }

            protected override int MeasureHeight() => Font.Height + 8;
            protected override void EnsureTabVisible(IDockContent content) { }
            protected override void OnRefreshChanges() => Invalidate();

            protected override Rectangle GetTabBounds(Tab tab)
            {
                int x = 0;
                foreach (Tab each in Tabs)
                {
                    int width = TextRenderer.MeasureText(each.Content.DockHandler.TabText ?? "", Font).Width + 16;
                    if (each == tab) return new Rectangle(x, 0, width, Height - 1);
                    x += width;
                }
                return Rectangle.Empty;
            }

            protected override int HitTest(Point point)
            {
                for (int i = 0; i < Tabs.Count; i++)
                    if (GetTabBounds(Tabs[i]).Contains(point)) return i;
                return -1;
            }

            public override GraphicsPath GetOutline(int index)
            {
                var path = new GraphicsPath();
                path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
                return path;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(SystemColors.Control);
                foreach (Tab tab in Tabs)
                {
                    var bounds = GetTabBounds(tab);
                    if (tab.Content == DockPane.ActiveContent) e.Graphics.FillRectangle(SystemBrushes.Window, bounds);
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, bounds);
                    TextRenderer.DrawText(e.Graphics, tab.Content.DockHandler.TabText, Font, bounds, SystemColors.ControlText);
                }
            }
        }
    }
}
