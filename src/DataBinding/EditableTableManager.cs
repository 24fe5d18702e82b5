/*
 * Adds editing to a table view. Removing a row by position, clearing the table, writing a cell and
 * pasting many lines all go straight to the database through the base class's UseDatabase, with
 * rows located by id through EditableQueryProvider queries. An optional NewRow is shown after the
 * stored rows but is not stored.
 */
using CefSharpScraper.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Utilities;
namespace CefSharpScraper.DataBinding
{
    public class EditableTableManager : TableManager
    {
        readonly EditableQueryProvider QueryProvider;
        public EditableBindingRow NewRow;
        public int RealCount => base.GetCount();
        public int IdIndex => this.QueryProvider.IdIndex;
        public EditableTableManager(EditableQueryProvider queryProvider) : base(queryProvider)
        {
            this.QueryProvider = queryProvider;
        }
        public EditableTableManager(ISpecificDatabase database, string tableName, int idIndex) : this(new EditableQueryProvider(database, tableName, idIndex)) { }
        protected override BindingRow CreateBindingRow(long? rowId, IList<object> values)
        {
            // Stored rows always have an id; a null rowId throws here.
            return new EditableBindingRow(this, rowId.Value, values);
        }

        public bool RemoveAt(int index) //Returns whether it returned a row Id (Which in this case also indicates a successful remove).
        {
            return UseDatabase(() => false, d =>
            {
                // The id at the visible position is looked up by query; a result that is not a
                // long removes nothing and returns false.
                object id = d.ExecuteReadonlyScalar(QueryProvider.GetIdAt(index));
                if (id is long l) return d.Remove(TableName, l);
                return false;
            });
        }
        public void Clear()
        {
            UseDatabase(d => d.ClearTable(TableName));
        }
        public override int GetCount()
        {
            return base.GetCount() + (NewRow == null ? 0 : 1);
        }
        /// <summary>
        /// With 5 stored rows and a NewRow, GetCount is 6 and index 5 yields NewRow.
        /// </summary>
        public override BindingRow GetItemAt(int index)
        {
            if (index == base.GetCount() && NewRow != null)
            {
                return NewRow;
            }
            return base.GetItemAt(index);
        }
        /// <summary>
        /// Returns true without writing when rowId is null, true after writing any non-id field,
        /// and false for the id column, which is never changed.
        /// </summary>
        public bool SetValue(long? rowId, int fieldIndex, object value)
        {
            if (rowId.HasValue)
            {
                if (fieldIndex != IdIndex)
                {
                    UseDatabase(d =>
                    {
                        d.UpdateCommand(this.QueryProvider.TableName, rowId.Value,
                            Countable.Unit(NamedPair.Create(QueryProvider.ColumnDescriptors[fieldIndex].Name, value)));
                    });
                    return true;
                }
            }
            else
                return true;
            return false;
        }
        public int Paste(int startRow, int startCol, string clipboardText, char columnSeparator = '\t')
        {
            // Rows are matched to lines in id order, so any other sort order would overwrite the
            // wrong rows.
            if (!QueryProvider.IsSortedById) throw new InvalidOperationException("Can only paste when not sorted or sorted by Id in ascending order.");
            var lines = clipboardText.Replace("\r", "").Split('\n').AsCountable();
            // A trailing newline leaves an empty last element, which is dropped so it adds no row;
            // empty text leaves no lines, and the method returns startRow.
            if (string.IsNullOrWhiteSpace(lines.Last())) lines = lines.Segment(0, lines.Count - 1);
            int lineIndex = 0;
            UseDatabase(database =>
            {
                using (var transaction = database.BeginTransaction(TableName))
                {
                    using (var reader = database.ExecuteReadonlyReader(QueryProvider.GetIdsStartingAt(startRow)))
                    {
                        // Existing rows from startRow onward are overwritten line by line; an
                        // empty line leaves its row unchanged but still uses it up.
                        while (lineIndex < lines.Count)
                        {
                            if (reader.Read())
                            {
                                string l = lines[lineIndex];
                                if (l.Length > 0)
                                {
                                    var id = (long)reader.GetValue(0);
                                    // Cell i goes to column startCol + i, and cells past the last
                                    // column or on the id column are dropped. For example,
                                    // startCol 2 with 3 cells and 4 fields writes columns 2 and 3.
                                    var kvps = l.Split(columnSeparator).Select((c, i) => (c, startCol + i)).Where(tup => tup.Item2 < FieldCount && tup.Item2 != IdIndex).Select(tup => NamedPair.Create(QueryProvider.ColumnDescriptors[tup.Item2].Name, database.EscapeAndQuote(tup.Item1))).ToCountable();
                                    if (kvps.Count > 0) database.Update(TableName, id, kvps);
                                }
                                ++lineIndex;
                            }
                            else break;
                        }
                    }
                    // Lines left once the reader runs out become new rows; here the id column is
                    // not filtered out.
                    while (lineIndex < lines.Count)
                    {
                        string l = lines[lineIndex];
                        if (l.Length > 0)
                        {
                            var kvps = l.Split(columnSeparator).Select((c, i) => (c, startCol + i)).Where(tup => tup.Item2 < FieldCount).Select(tup => NamedPair.Create(QueryProvider.ColumnDescriptors[tup.Item2].Name, database.EscapeAndQuote(tup.Item1))).ToCountable();
                            if (kvps.Count > 0) database.Insert(TableName, kvps);
                        }
                        ++lineIndex;
                    }
                    if (transaction != null) transaction.Commit();
                }
            });
            // For example, startRow 3 with 4 lines and 2 rows from row 3 on gives two updates and
            // two inserts, and returns 7.
            return startRow + lineIndex;
        }
    }
}
