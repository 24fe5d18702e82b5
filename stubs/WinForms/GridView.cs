// Stand-in for the maker's WinForms control library (not available): the grid the wizards' grids are
// built on, and the helper that shows a tool tip at a point of a control until it is disposed.
using System;
using System.Windows.Forms;
using Utilities;

namespace WinForms
{
    /// <summary>The grid of the wizards: a plain DataGridView.</summary>
    public class GridView : DataGridView
    {
    }

    /// <summary>Shows tool tips over one control.</summary>
    public class ToolTipManager
    {
        private readonly ToolTip ToolTip = new ToolTip();

        public Control Control { get; }

        public ToolTipManager(Control control) { Control = control; }

        /// <summary>Shows the text at the point of the control; disposing the result hides it.</summary>
        public IDisposable Show(string text, int x, int y)
        {
            ToolTip.Show(text, Control, x, y);
            return ExplicitDisposable.Create(() => ToolTip.Hide(Control));
        }
    }
}
