/*
 * Binds an editable database table to list controls and handles the list's edit, remove and
 * add-new operations. One pending new row can exist at a time. It is kept in the table manager's
 * NewRow and shown at index RealCount, just after the stored rows. EndNew writes it to the
 * database, while CancelNew, or ending it with no values, drops it and raises ItemDeleted. A
 * change in the list's size commits any pending row first.
 */
using CefSharpScraper.Data;
using System.ComponentModel;
using System.Linq;
using Utilities;

namespace CefSharpScraper.DataBinding
{
    public class EditableBindingData : BindingData, ICancelAddNew
    {
        readonly EditableTableManager TableManager;

        public override bool AllowEdit { get { return true; } }
        public override bool AllowRemove { get { return true; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool AllowNew { get { return true; } }
        public bool HasNew { get { return TableManager.NewRow != null; } }

        public EditableBindingData(EditableTableManager tableManager) : base(tableManager)
        {
            this.TableManager = tableManager;
        }

        public EditableBindingData(ISpecificDatabase database, string tableName, int idIndex) : this(new EditableTableManager(database, tableName, idIndex))
        {
        }

        /// <summary>
        /// Calling EndNew(-1) first makes sure a pending new row is committed or dropped before the
        /// list size is handled.
        /// </summary>
        protected override void ProcessListSizeChanged()
        {
            EndNew(-1);
            base.ProcessListSizeChanged();
        }

        public override void Clear()
        {
            TableManager.Clear();
        }

        /// <summary>
        /// Notices from the table manager are ignored while it removes the row. A single
        /// ItemDeleted is then raised, and only if the removal succeeded.
        /// </summary>
        public override void RemoveAt(int index)
        {
            bool remove = false;
            using (IgnoreChanges.CreateRequest())
            {
                remove = TableManager.RemoveAt(index);
            }
            if (remove)
                FireListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
        }

        /// <summary>
        /// If a new row is already pending, that row is returned and no second row is added.
        /// </summary>
        public override object AddNew()
        {
            if (TableManager.NewRow == null)
            {
                int index = TableManager.RealCount;
                TableManager.NewRow = new EditableBindingRow(TableManager, null, new object[TableManager.FieldCount]);
                OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
            }
            return TableManager.NewRow;
        }

        /// <summary>
        /// An index of -1 matches any pending row. Any other index must equal RealCount, the
        /// pending row's position.
        /// </summary>
        public void CancelNew(int itemIndex)
        {
            if (TableManager.NewRow != null)
            {
                if (itemIndex == TableManager.RealCount || itemIndex == -1)
                {
                    TableManager.NewRow = null;
                    OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, TableManager.RealCount));
                }
            }
        }

        /// <summary>
        /// The id column is left out of the values written, and so are cells that are null or
        /// DBNull. If no values are left, the row is dropped rather than inserted.
        /// </summary>
        public void EndNew(int itemIndex)
        {
            if (TableManager.NewRow != null)
            {
                if (itemIndex == TableManager.RealCount || itemIndex == -1)
                {
                    var row = TableManager.NewRow;
                    TableManager.NewRow = null;

                    var updates =
                        TableManager.ColumnDescriptors.Zip(row.Values, (c, v) => Utilities.NamedPair.Create(c.Name, v)).ExceptAt(TableManager.IdIndex).Where(pair => pair.Value != null && pair.Value != System.DBNull.Value).ToList();

                    if (updates.Count > 0)
                    {
                        // The list already shows the row at this index, so the database's notice
                        // of the insert is not passed on as one more row.
                        int index = TableManager.RealCount;
                        using (IgnoreChanges.CreateRequest())
                        TableManager.UseDatabase(database =>
                        {
                            // If the id cell already holds a long, the row is inserted with that
                            // rowid. Otherwise a blank row is inserted and its new id is used. The
                            // remaining values are then written with an update.
                            long id;
                            var virtualId = row.Values[TableManager.IdIndex];
                            if (virtualId is long)
                            {
                                id = (long)virtualId;
                                try { database.InsertCommand(TableManager.TableName, new[] { Utilities.NamedPair.Create<object>("rowid", id) }); }
                                catch { OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, TableManager.RealCount)); throw; }
                            }
                            else
                            {
                                id = database.InsertBlankRow(TableManager.TableName);
                            }
                            database.UpdateCommand(TableManager.TableName, id, updates);
                        });
                        FireListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index));
                    }
                    else
                    {
                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, TableManager.RealCount));
                    }
                }
            }
        }

        /// <summary>
        /// The paste is done entirely by the table manager. Its return value is passed straight
        /// back to the caller.
        /// </summary>
        public int Paste(int rowIndex, int columnIndex, string clipboardText, char columnSeparator = '\t')
        {
            return TableManager.Paste(rowIndex, columnIndex, clipboardText, columnSeparator);
        }
    }
}
