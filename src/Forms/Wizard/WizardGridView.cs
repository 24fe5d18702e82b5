/*
 * Extends a grid view so the current row can be moved up or down, and makes combo box cells open
 * their lists at once. A move swaps the cell values and ReadOnly flags of two rows. Whether a move
 * is allowed is published through two property sources, which are notified whenever the current
 * cell changes or rows are added or removed. For combo cells, a mouse press records the cell so
 * that entering it starts editing; when the editing control shows, its list is dropped down after
 * a short delay; closing that list clears the current cell. Data errors in combo cells reset the
 * cell's value to null.
 */
using Utilities;

using WinForms;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharpScraper.Forms.Wizard
{
    public class WizardGridView : GridView
    {
        /// <summary>
        /// The value is computed by GetCanMoveUp; NotifyUpDownProperties calls Notify whenever the
        /// inputs may have changed.
        /// </summary>
        private readonly NotifyingPropertySource<bool> _CanMoveUpProperty;
        public IPropertySource<bool> CanMoveUpProperty
        {
            get
            {
                return _CanMoveUpProperty;
            }
        }

        private readonly NotifyingPropertySource<bool> _CanMoveDownProperty;
        public IPropertySource<bool> CanMoveDownProperty
        {
            get
            {
                return _CanMoveDownProperty;
            }
        }

        public bool CanMoveUp
        {
            get
            {
                return _CanMoveUpProperty.Value;
            }
        }

        public bool CanMoveDown
        {
            get
            {
                return _CanMoveDownProperty.Value;
            }
        }

        /// <summary>
        /// Cell last pressed with the mouse, as (row, column), and (-1, -1) before any press; it
        /// lets OnCellEnter tell a mouse entry from keyboard navigation.
        /// </summary>
        private (int row, int column) MouseDownCell = (-1, -1);

        public WizardGridView()
        {
            InitializeComponent();

            DoubleBuffered = true;

            _CanMoveUpProperty = PropertySource.Create(() => GetCanMoveUp());
            _CanMoveDownProperty = PropertySource.Create(() => GetCanMoveDown());

            CurrentCellChanged += (s, e) => NotifyUpDownProperties();
            RowsAdded += (s, e) => NotifyUpDownProperties();
            RowsRemoved += (s, e) => NotifyUpDownProperties();

            EditingControlShowing += WizardGridView_EditingControlShowing;
            
            // Only combo box cells in data rows are reset here; header cells and data errors in
            // other columns are left alone.
            DataError += (s, e) =>
            {
                if (e.ColumnIndex >= 0 && e.RowIndex >= 0 && 
                    Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
                {
                    this[e.ColumnIndex, e.RowIndex].Value = null;
                }
            };
        }

        private void WizardGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (EditingControl is ComboBox combo)
            {
                // The 1 ms delay lets the editing control finish showing, and Invoke sets
                // DroppedDown back on the UI thread.
                Task.Run(async () =>
                {
                    await Task.Delay(1);
                    this.Invoke((Action)(() => combo.DroppedDown = true));
                });
            }
        }

        private bool GetCanMoveUp()
        {
            // The last row never moves and is never moved over. With 5 rows (indexes 0 to 4), up
            // is allowed for rows 1 to 3 and down for rows 0 to 2. Both moves also need a text box
            // cell to be current.
            return CurrentRow != null && CurrentRow.Index > 0 && 
                CurrentRow.Index < Rows.Count - 1 && CurrentCell is DataGridViewTextBoxCell;
        }

        private bool GetCanMoveDown()
        {
            return CurrentRow != null && CurrentRow.Index < Rows.Count - 2 &&
                CurrentCell is DataGridViewTextBoxCell;
        }

        private void NotifyUpDownProperties()
        {
            _CanMoveUpProperty.Notify();
            _CanMoveDownProperty.Notify();
        }

        protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
        {
            // Stored before the base call, since the base handling may move the current cell and
            // so raise OnCellEnter.
            MouseDownCell = (e.RowIndex, e.ColumnIndex);
            base.OnCellMouseDown(e);
        }

        protected override void OnCellEnter(DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                MouseDownCell.row == e.RowIndex && MouseDownCell.column == e.ColumnIndex &&
                Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
            {
                // Starts editing with the text selected, which raises EditingControlShowing and so
                // opens the list.
                BeginEdit(true);
            }

            base.OnCellEnter(e);
        }

        protected override void OnEditingControlShowing(DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is ComboBox combo)
            {
                // Declared as null first so the handler can remove itself, so it runs on one close
                // only.
                EventHandler onDropDownClosed = null;
                onDropDownClosed = (_s, _e) =>
                {
                    combo.DropDownClosed -= onDropDownClosed;
                    // The current cell is cleared after a 1 ms delay, on the UI thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(1);
                        this.Invoke((Action)(() => CurrentCell = null));
                    });
                };
                combo.DropDownClosed += onDropDownClosed;
            }

            base.OnEditingControlShowing(e);
        }

        private void MoveRow(int direction)
        {
            // Example: direction -1 at row 2 swaps the contents of rows 2 and 1, and the current
            // cell moves to row 1 in the same column. Callers must make sure that ir + direction
            // is a valid row, as MoveUp and MoveDown do.
            var ir = this.CurrentRow.Index;
            // The snapshot is needed because the second loop overwrites the current row before its
            // old values are written to the other row.
            var list = new System.Collections.Generic.List<(object value, bool readOnly)>();
            for (int i = 0; i < Columns.Count; ++i)
            {
                list.Add((this[i, ir].Value, this[i, ir].ReadOnly));
            }
            for (int i = 0; i < Columns.Count; ++i)
            {
                this[i, ir].Value = this[i, ir + direction].Value;
                this[i, ir].ReadOnly = this[i, ir + direction].ReadOnly;
            }
            for (int i = 0; i < Columns.Count; ++i)
            {
                this[i, ir + direction].Value = list[i].value;
                this[i, ir + direction].ReadOnly = list[i].readOnly;
            }
            // The row objects stay in place, so the current cell is moved to follow the swapped
            // contents.
            CurrentCell = this[CurrentCell.ColumnIndex, ir + direction];
        }

        public void MoveUp()
        {
            // Does nothing when the move is not allowed.
            if (CanMoveUp)
            { 
                MoveRow(-1);
            }
        }

        public void MoveDown()
        {
            if (CanMoveDown)
            {
                MoveRow(1);
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
