/*
 * Turns a grid button column into one that paints an image centred in each data row's cell, raises
 * its own Click event for button clicks on data rows, and shows a tooltip while the mouse is over
 * one of its cells. The column subscribes to the grid it belongs to: each time the column's grid
 * changes, the handlers are removed from the previous grid and added to the new one, and disposing
 * the column removes them. A tooltip shown through ToolTipManager returns a disposable, which is
 * disposed when the mouse leaves that same cell.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WinForms;

namespace CefSharpScraper.Forms.Wizard
{
    public class WizardButtonColumn : DataGridViewButtonColumn
    {
        /// <summary>
        /// Backing field, set only through SetImage so that a change also repaints the grid.
        /// </summary>
        private Image _Image;
        /// <summary>
        /// Grid whose events are currently subscribed, kept apart from DataGridView so the handlers
        /// can still be removed from it after the column has moved.
        /// </summary>
        private DataGridView HookedDataGridView;

        /// <summary>
        /// The tooltip is shown only when both this and ToolTip are set.
        /// </summary>
        public ToolTipManager ToolTipManager { get; set; }
        public string ToolTip { get; set; }

        [System.ComponentModel.Browsable(false)]
        public Image Image
        {
            get
            {
                return _Image;
            }
            set
            {
                SetImage(value);
            }
        }

        public event ColumnButtonClickEventHandler Click;

        public WizardButtonColumn()
        {
            Disposed += WizardButtonColumn_Disposed;
        }

        /// <summary>
        /// Unhooking on disposal stops the grid from calling handlers on a disposed column.
        /// </summary>
        private void WizardButtonColumn_Disposed(object sender, EventArgs e)
        {
            SetHookedDataGridView(null);
        }

        protected virtual void OnClick(ColumnButtonClickEventArgs e)
        {
            Click?.Invoke(this, e);
        }

        private void SetImage(Image value)
        {
            if (_Image != value)
            {
                _Image = value;
                // DataGridView is null while the column is not in a grid, so there is nothing to
                // repaint.
                DataGridView?.Refresh();
            }
        }

        private void HookedDataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells (row -1) keep the default painting.
            if (e.RowIndex < 0)
            {
                return;
            }

            if ((e.ColumnIndex == this.Index) && (Image != null))
            {
                // The background, border and button are painted first, so the image is drawn on
                // top of them.
                e.Paint(
                    e.CellBounds,
                    DataGridViewPaintParts.All
                );

                int _x = Image.Width;
                int _y = Image.Height;

                // Centring example: a 100-pixel-wide cell and a 16-pixel image give Left + (100 -
                // 16) / 2 = Left + 42; an image wider than the cell gives a negative offset.
                var _xoffset = e.CellBounds.Left + (e.CellBounds.Width - _x) / 2;
                var _yoffset = e.CellBounds.Top + (e.CellBounds.Height - _y) / 2;

                e.Graphics.DrawImage(
                    Image, 
                    new Rectangle(_xoffset, _yoffset, _x, _y)
                );
                // Marking the event handled keeps the grid from painting the cell again over the
                // image.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Passing null only unhooks the old grid.
        /// </summary>
        private void SetHookedDataGridView(DataGridView dataGridView)
        {
            // Target has changed - unhook
            if (HookedDataGridView != null)
            {
                HookedDataGridView.CellPainting -= HookedDataGridView_CellPainting;
                HookedDataGridView.CellContentClick -= HookedDataGridView_CellContentClick;
                HookedDataGridView.CellMouseEnter -= HookedDataGridView_CellMouseEnter;
            }

            // Set member variable dataGridView
            HookedDataGridView = dataGridView;

            // Hook new target - host object
            if (HookedDataGridView != null)
            {
                HookedDataGridView.CellPainting += HookedDataGridView_CellPainting;
                HookedDataGridView.CellContentClick += HookedDataGridView_CellContentClick;
                HookedDataGridView.CellMouseEnter += HookedDataGridView_CellMouseEnter;
            }
        }
 
        private void HookedDataGridView_CellMouseEnter(
            object sender,
            DataGridViewCellEventArgs e
        )
        {
            // Header rows and other columns get no tooltip.
            if (e.RowIndex >= 0 && e.ColumnIndex == Index &&
                ToolTipManager != null && ToolTip != null)
            {
                var _control = ToolTipManager.Control;
                // Passing false returns the whole cell rectangle, even if the cell is partly
                // scrolled out of view.
                var _cell = DataGridView.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
                // The tooltip is placed at the cell's bottom-left corner, treating the grid's and
                // the tooltip control's Location values as if they share one coordinate space.
                var _x = DataGridView.Location.X - _control.Location.X + _cell.Left;
                var _y = DataGridView.Location.Y - _control.Location.Y + _cell.Bottom;

                var disposable = ToolTipManager.Show(ToolTip, _x, _y);
                
                // Declared as null first so the lambda can refer to itself when unsubscribing.
                DataGridViewCellEventHandler onMouseLeave = null;
                onMouseLeave = (_s, _e) =>
                {
                    // Leave events for other cells are ignored, so only leaving the cell that
                    // opened the tooltip closes it.
                    if (_e.RowIndex == e.RowIndex && _e.ColumnIndex == e.ColumnIndex)
                    {
                        DataGridView.CellMouseLeave -= onMouseLeave;
                        disposable.Dispose();
                    }
                };
                DataGridView.CellMouseLeave += onMouseLeave;
            }
        }

        /// <summary>
        /// DataGridView is null once the column has been removed, which leaves the column unhooked.
        /// </summary>
        protected override void OnDataGridViewChanged()
        {
            SetHookedDataGridView(DataGridView);
            base.OnDataGridViewChanged();
        }

        private void HookedDataGridView_CellContentClick(
            object sender, 
            DataGridViewCellEventArgs e
        )
        {
            // A click on the header cell (row -1) is no click of a row's button.
            if (e.ColumnIndex == this.Index && e.RowIndex >= 0)
            {
                if (DataGridView != null)
                {
                    // Clearing the current cell leaves no cell selected after the button is
                    // clicked.
                    DataGridView.CurrentCell = null;
                }

                OnClick(new ColumnButtonClickEventArgs(e.ColumnIndex, e.RowIndex));
            }
        }
    }

    /// <summary>
    /// Carries the clicked cell's column and row, adding nothing to the base class.
    /// </summary>
    public class ColumnButtonClickEventArgs : DataGridViewCellEventArgs
    {
        public ColumnButtonClickEventArgs(int columnIndex, int rowIndex) : base(columnIndex, rowIndex)
        {
        }
    }
}
