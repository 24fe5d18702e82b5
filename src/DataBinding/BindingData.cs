/*
 * Exposes the rows of a database table or query as an IBindingList that bound controls can page
 * through without loading every row. ReadonlyBindingData answers count and indexer requests
 * through a ReadonlyTableManager. The manager caches the row count and one 32-row window, and
 * fetches misses with SQL text built by a query provider that also holds the current sort.
 * BindingData adds change notification: it subscribes to the database's update event, replays each
 * event on the synchronization context captured at construction, clears the manager's caches and
 * raises ListChanged. Column descriptors read cells out of BindingRow objects by index; a plain
 * BindingRow refuses writes, while an EditableBindingRow passes them to its table manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Collections;
using CefSharpScraper.Data;

namespace CefSharpScraper.DataBinding
{

    /// <summary>
    /// Read-only binding list over one table that follows the database: updates for its table are
    /// turned into ListChanged events after the cached count and rows are adjusted or dropped.
    /// </summary>
    public class BindingData : ReadonlyBindingData
    {

        /// <summary>
        /// The same manager instance handed to the base class, kept here with its derived type for
        /// TableName and GetIndexOf.
        /// </summary>
        private readonly TableManager TableManager;
        /// <summary>
        /// Update events raised on any thread are replayed on whichever context was current when
        /// this object was constructed.
        /// </summary>
        private readonly SynchronizationContext SyncContext;

        private bool Disposed;

        public override bool SupportsChangeNotification => true;
        public override bool IsFixedSize => false;

        /// <summary>
        /// While this holds any request, SyncDatabaseUpdate drops incoming updates; it is protected
        /// so derived classes can pause the reaction to database changes.
        /// </summary>
        protected readonly Utilities.RequestPile IgnoreChanges = new Utilities.RequestPile();

        public BindingData(TableManager tableManager) : base(tableManager)
        {
            TableManager = tableManager;
            SyncContext = SynchronizationContext.Current;
            // The handler is attached through UseDatabase, which swallows exceptions, so a failed
            // subscription leaves the list without notifications instead of failing construction.
            TableManager.UseDatabase(database =>
                database.DatabaseUpdate += Database_DatabaseUpdate);
        }

        public BindingData(ISpecificDatabase database, string tableName) : this(new TableManager(database, tableName)) { }

        protected void FireListChanged(ListChangedEventArgs e)
        {
            // Caches are updated before listeners run, so a control that re-reads Count or rows
            // inside its ListChanged handler sees fresh data.
            TableManager.ProcessListChange(e);
            OnListChanged(e);
            // Reset, ItemAdded and ItemDeleted have enum values below ItemMoved, so only those
            // count as size changes; ItemChanged and property-descriptor events do not call
            // ProcessListSizeChanged.
            if (e.ListChangedType < ListChangedType.ItemMoved)
                ProcessListSizeChanged();
        }

        private void ProcessDelete()
        {
            // A deletion is reported as Reset rather than ItemDeleted, which makes
            // ProcessListChange clear the count and the row window entirely.
            FireListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        private void ProcessInsert(DatabaseUpdateEventArgs e)
        {
            // GetIndexOf finds a position only when the list is ordered by id; with any other sort
            // it yields null and the insert is reported as a full Reset.
            int? index = TableManager.GetIndexOf(e.RowId);
            if (index == null)
                FireListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
            else
                FireListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, index.Value));
        }

        private void ProcessUpdate(DatabaseUpdateEventArgs e)
        {
            int? index = TableManager.GetIndexOf(e.RowId);
            if (index == null)
                FireListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
            else
                FireListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index.Value));
        }

        private void ProcessReset()
        {
            FireListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        private void SyncDatabaseUpdate(DatabaseUpdateEventArgs e)
        {
            // Checked first, so while a request is held even Reset events are ignored and the
            // caches keep their old contents.
            if (!IgnoreChanges.IsEmpty)
                return;
            // Updates for other tables are filtered out by the event's own MustHandle check
            // against this table's name.
            if (!e.MustHandle(TableManager.TableName))
                return;
            switch (e.Event)
            {
                case DatabaseUpdateEventType.Delete:
                    ProcessDelete();
                    break;
                case DatabaseUpdateEventType.Insert:
                    ProcessInsert(e);
                    break;
                case DatabaseUpdateEventType.Update:
                    ProcessUpdate(e);
                    break;
                case DatabaseUpdateEventType.Reset:
                    ProcessReset();
                    break;
            }
        }

        private void Database_DatabaseUpdate(object sender, DatabaseUpdateEventArgs e)
        {
            try
            {
                // Send runs the handler synchronously on the captured context and blocks the
                // raising thread until it returns; an exception thrown by listeners comes back
                // through Send and is logged here instead of reaching the database.
                SyncContext.Send(_ =>
                {
                    SyncDatabaseUpdate(e);
                }, null);
            }
            catch (Exception ex)
            {
                Utilities.SimpleLog.Log(ex);
            }
        }

        /// <summary>
        /// Hook for derived classes, called after the listeners whenever the row count may have
        /// changed.
        /// </summary>
        protected virtual void ProcessListSizeChanged() { }

        protected override void Dispose(bool disposing)
        {

            // The flag makes a repeated call skip unsubscribing; the base implementation is still
            // called on every call.
            if (!Disposed)
                if (disposing)
                {
                    // Release all managed resources
                    TableManager.UseDatabase(database =>
                        database.DatabaseUpdate -= Database_DatabaseUpdate);
                    Disposed = true;
                }
            Disposed = true;

            // Call base class implementation.
            base.Dispose(disposing);

        }

        /// <summary>
        /// A table with a primary key column (index 0 or above) gets an editable list that carries
        /// that column index; a negative index gives the self-updating but read-only BindingData.
        /// </summary>
        public static BindingData CreateForTable(ISpecificDatabase database, string table)
        {
            int index = database.PrimaryKeyIndex(table);
            if (index >= 0)
                return new EditableBindingData(database, table, index);
            else
                return new BindingData(database, table);
        }

        /// <summary>
        /// An arbitrary query gets no update subscription, so the list does not follow later
        /// database changes.
        /// </summary>
        public static ReadonlyBindingData CreateForQuery(ISpecificDatabase database, string query)
        {
            return new ReadonlyBindingData(database, query);
        }

    }

    /// <summary>
    /// One fetched row; its values are positioned by column index, matching the ColumnIndex of the
    /// query's column descriptors.
    /// </summary>
    public class BindingRow
    {
        public IList<object> Values;

        public object this[int fieldIndex]
        {
            get => GetValue(fieldIndex);
            set => SetValue(fieldIndex, value);
        }

        public BindingRow(IList<object> values) { Values = values; }

        private object GetValue(int fieldIndex)
        {
            return Values[fieldIndex];
        }

        /// <summary>
        /// Plain rows refuse writes, so an assignment through the indexer or a
        /// ColumnPropertyDescriptor throws NotSupportedException.
        /// </summary>
        protected virtual void SetValue(int fieldIndex, object value)
        {
            throw new NotSupportedException();
        }
    }

    public class EditableBindingRow : BindingRow
    {

        readonly EditableTableManager TableManager;
        /// <summary>
        /// Null when the first column of the fetched row was not a long.
        /// </summary>
        protected long? RowId;

        public EditableBindingRow(EditableTableManager tableManager, long? rowId, IList<object> values) : base(values)
        {
            TableManager = tableManager;
            RowId = rowId;
        }

        protected override void SetValue(int fieldIndex, object value)
        {
            // The local copy changes only after the manager reports success, so a refused write
            // leaves the displayed value as it was.
            if (TableManager.SetValue(RowId, fieldIndex, value))
                Values[fieldIndex] = value;
        }

    }

    /// <summary>
    /// Describes one result column to data binding; GetValue indexes into a BindingRow and returns
    /// null for any component that is not one.
    /// </summary>
    public class ReadonlyColumnPropertyDescriptor : PropertyDescriptor
    {

        readonly Type ColumnType;
        public readonly int ColumnIndex;

        public override Type ComponentType => typeof(BindingRow);

        public override bool IsReadOnly => false;

        public override Type PropertyType => ColumnType;

        public ReadonlyColumnPropertyDescriptor(int columnIndex, string columnName, Type columnType) : base(columnName, new Attribute[0])
        {
            ColumnIndex = columnIndex;
            ColumnType = columnType;
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override object GetValue(object component)
        {
            return (component as BindingRow)?[ColumnIndex];
        }

        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }

        public override void SetValue(object component, object value)
        {
            throw new NotSupportedException();
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }
    }

    public class ColumnPropertyDescriptor : ReadonlyColumnPropertyDescriptor
    {
        public ColumnPropertyDescriptor(int columnIndex, string columnName, Type columnType) :
            base(columnIndex, columnName, columnType)
        {

        }

        public override void ResetValue(object component)
        {
            // Resetting writes null through the row's indexer, so it follows the same path as
            // SetValue.
            if (component is BindingRow binding)
                binding[ColumnIndex] = null;
        }

        public override void SetValue(object component, object value)
        {
            // Goes through BindingRow's indexer, so the write reaches the table only for an
            // EditableBindingRow; a plain BindingRow throws.
            if (component is BindingRow binding)
                binding[ColumnIndex] = value;
        }

    }

    /// <summary>
    /// Builds SQL text for paging through a query; apart from the column lookup in the constructor
    /// it executes only what callers run through UseDatabase.
    /// </summary>
    public class ReadonlyQueryProvider
    {

        private readonly ISpecificDatabase Database;

        public readonly string Query;

        public readonly ReadonlyColumnPropertyDescriptor[] ColumnDescriptors;

        public readonly int FieldCount;

        public PropertyDescriptor SortProperty { get; set; }
        public ListSortDirection SortDirection { get; set; }

        public bool IsSortedById
        {
            get { return GetIsSortedById(); }
        }

        protected string OrderBy
        {
            get
            {
                // With no sort, rows follow rowid; a descending sort on Name yields order by
                // `Name` desc, while ascending leaves the direction empty so SQL's default
                // ascending order applies.
                if (SortProperty == null)
                    return $"order by rowid";
                else
                    return $"order by `{SortProperty.Name}` {(SortDirection == ListSortDirection.Descending ? "desc" : "")}";
            }
        }

        /// <summary>
        /// Wrapping the query as a subquery lets any select be counted without rewriting it.
        /// </summary>
        public string RowCount => $"select count() from ({Query})";

        public ReadonlyQueryProvider(ISpecificDatabase database, string query)
        {
            Database = database;
            Query = query;
            // Each pair supplies the type as Item1 and the name as Item2; a descriptor's index is
            // its position, the same position the fetched row values use.
            ColumnDescriptors = Database.GetColumns(Query).
                Select((c, i) => CreateColumnDescriptor(i, c.Item2, c.Item1)).ToArray();
            FieldCount = ColumnDescriptors.Length;
        }

        /// <summary>
        /// Any exception from the database call is caught and replaced by the alternative's result,
        /// so callers get a fallback value such as 0 or null rather than an error.
        /// </summary>
        public T UseDatabase<T>(Func<T> alternative, Func<ISpecificDatabase, T> func)
        {
            try
            {
                return func(Database);
            }
            catch
            {
                return alternative();
            }
        }

        public void UseDatabase(Action<ISpecificDatabase> action)
        {
            try
            {
                action(Database);
            }
            catch { }
        }

        protected virtual bool GetIsSortedById()
        {
            return SortProperty == null;
        }

        protected static string MakeLimit(int offset, int count)
        {
            // For example MakeLimit(24, 32) gives limit 24, 32: skip 24 rows and return at most
            // 32.
            return $"limit {offset}, {count}";
        }

        public string GetValuesAt(int index)
        {
            return $"select * from ({Query}) {OrderBy} {MakeLimit(index, 1)}";
        }

        public string GetValueRange(int startIndex, int count)
        {
            // rowid is selected ahead of the query's columns, so each result row carries one more
            // value than the query has columns, with the id first.
            return $"select rowid, * from ({Query}) {OrderBy} {MakeLimit(startIndex, count)}";
        }

        protected virtual ReadonlyColumnPropertyDescriptor CreateColumnDescriptor(int index, string name, Type type)
        {
            return new ReadonlyColumnPropertyDescriptor(index, name, type);
        }

    }

    /// <summary>
    /// Specialises the provider for a single table; the query text is just the backtick-quoted
    /// table name, which is why its own statements use from {Query} without a subquery.
    /// </summary>
    public class QueryProvider : ReadonlyQueryProvider
    {

        public readonly string TableName;

        public string Items => $"select rowid from {Query} {OrderBy}";

        public QueryProvider(ISpecificDatabase database, string tableName) :
            base(database, $"`{tableName}`")
        {
            TableName = tableName;
        }

        public string GetIndexOf(long rowId)
        {
            // Counting rows with a smaller rowid gives the row's zero-based position in rowid
            // order: with rowids 3, 7 and 9, rowId 9 gives 2. TableManager.GetIndexOf runs this
            // only when IsSortedById holds.
            return $"select count() from {Query} where rowid < {rowId}";
        }

        public string GetIdAt(int index)
        {
            return $"select rowid from {Query} {OrderBy} {MakeLimit(index, 1)}";
        }

        public string GetIdAndValuesAt(int index)
        {
            return $"select rowid, * from {Query} {OrderBy} {MakeLimit(index, 1)}";
        }

        protected override ReadonlyColumnPropertyDescriptor CreateColumnDescriptor(int index, string name, Type type)
        {
            // Table columns get descriptors whose SetValue and ResetValue write through the row
            // instead of throwing.
            return new ColumnPropertyDescriptor(index, name, type);
        }

    }

    public class EditableQueryProvider : QueryProvider
    {

        public readonly int IdIndex;

        public EditableQueryProvider(ISpecificDatabase database, string tableName, int idIndex) :
            base(database, tableName)
        {
            IdIndex = idIndex;
        }

        public string GetIdsStartingAt(int index)
        {
            return $"select rowid from {Query} {OrderBy} {MakeLimit(index, -1)}";
        }

        /// <summary>
        /// Besides the unsorted case, the list counts as sorted by id when the sort is ascending on
        /// the descriptor at IdIndex, compared by reference with the stored descriptor.
        /// </summary>
        protected override bool GetIsSortedById()
        {
            if (SortProperty == null)
                return base.GetIsSortedById();
            else
                return ColumnDescriptors[IdIndex] == SortProperty &&
                    SortDirection == ListSortDirection.Ascending;
        }

    }

    /// <summary>
    /// IBindingList facade over a ReadonlyTableManager: Count and the indexers fetch rows on
    /// demand, sorting is delegated to the query provider, and the mutating, searching and indexing
    /// members throw NotSupportedException.
    /// </summary>
    public class ReadonlyBindingData : IBindingList, IList, ITypedList, IDisposable
    {

        readonly ReadonlyTableManager TableManager;

        public virtual bool AllowNew => false;
        public virtual bool AllowEdit => false;
        public virtual bool AllowRemove => false;
        public virtual bool SupportsChangeNotification => false;
        public bool SupportsSearching => false;
        public bool SupportsSorting => true;
        public bool IsSorted => TableManager.SortProperty != null;
        public virtual bool IsReadOnly => true;
        public virtual bool IsFixedSize => true;
        /// <summary>
        /// Served from the manager's cached value; the database is queried again only after the
        /// cache has been cleared.
        /// </summary>
        public int Count => TableManager.GetCount();
        public bool IsSynchronized => false;

        public event ListChangedEventHandler ListChanged;

        public ListSortDirection SortDirection
        {
            get => TableManager.SortDirection;
            set => TableManager.SortDirection = value;
        }

        public PropertyDescriptor SortProperty
        {
            get => TableManager.SortProperty;
            set => TableManager.SortProperty = value;
        }

        object IList.this[int index]
        {
            get => GetItemAt(index);
            set => throw new NotSupportedException();
        }

        public BindingRow this[int index]
        {
            get => GetItemAt(index);
            set => throw new NotSupportedException();
        }

        public ReadonlyBindingData(ReadonlyTableManager tableManager)
        {
            TableManager = tableManager;
        }

        public ReadonlyBindingData(ISpecificDatabase database, string query) :
            this(new ReadonlyTableManager(database, query)) { }

        private BindingRow GetItemAt(int index)
        {
            return TableManager.GetItemAt(index);
        }

        protected void OnListChanged(ListChangedEventArgs e)
        {
            ListChanged?.Invoke(this, e);
        }

        public virtual object AddNew()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A new order moves rows to new positions, so the cached window and count are discarded
        /// and a Reset tells bound controls to re-read everything.
        /// </summary>
        public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            SortProperty = property;
            SortDirection = direction;
            TableManager.ClearCache();
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        public IEnumerator GetEnumerator()
        {
            // Enumeration walks indexes 0 to Count-1 through GetItemAt, so rows load lazily one
            // cache window at a time rather than in a single query.
            return TableManager.GetRows().GetEnumerator();
        }

        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            // The same descriptors are returned whatever listAccessors hold.
            var columnDescriptors = TableManager.ColumnDescriptors;
            return new PropertyDescriptorCollection(columnDescriptors);
        }

        /// <summary>
        /// Sorting falls back to rowid order, and the caches are dropped for the same reason as in
        /// ApplySort.
        /// </summary>
        public void RemoveSort()
        {
            SortProperty = null;
            TableManager.ClearCache();
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return "ReadonlyBindingData";
        }

        public virtual void Clear()
        {
            throw new NotSupportedException();
        }

        public virtual void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public object SyncRoot => throw new NotSupportedException();

        public int Add(object value)
        {
            throw new NotSupportedException();
        }

        public void AddIndex(PropertyDescriptor property)
        {
            throw new NotSupportedException();
        }

        public bool Contains(object value)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        public int Find(PropertyDescriptor property, object key)
        {
            throw new NotSupportedException();
        }

        public int IndexOf(object value)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public void Remove(object value)
        {
            throw new NotSupportedException();
        }

        public void RemoveIndex(PropertyDescriptor property)
        {
            throw new NotSupportedException();
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }

    /// <summary>
    /// A contiguous window of fetched rows: Rows[i] is the row at list index StartIndex + i.
    /// </summary>
    public class BindingRowCache
    {

        public readonly int StartIndex;
        public readonly List<BindingRow> Rows;

        public BindingRowCache(int startIndex, List<BindingRow> rows)
        {
            StartIndex = startIndex;
            Rows = rows;
        }

        private bool ContainsIndex(ref int index)
        {
            // Converts index in place to an offset into Rows and reports whether it falls inside;
            // callers then use the converted value. With StartIndex 24, index 40 becomes 16.
            index = index - StartIndex;
            return index >= 0 && index < Rows.Count;
        }

        public bool RemoveIndex(int index)
        {
            if (ContainsIndex(ref index))
            {
                // Removing shifts each later row down one place while StartIndex stays, matching
                // how list indexes shift after a deletion.
                Rows.RemoveAt(index);
                return true;
            }
            return false;
        }

        public BindingRow GetItemAt(int index)
        {
            if (!ContainsIndex(ref index))
                return null;
            return Rows[index];
        }

    }

    /// <summary>
    /// Holds the cached count and a single row window for one query provider and turns index
    /// requests into paged fetches.
    /// </summary>
    public class ReadonlyTableManager
    {

        readonly ReadonlyQueryProvider QueryProvider;

        static readonly int CacheSize = 32;
        BindingRowCache RowCache;

        /// <summary>
        /// -1 marks an unknown count; any other value is reused until ClearCache runs or a deletion
        /// decrements it.
        /// </summary>
        int CachedCount = -1;

        public ReadonlyColumnPropertyDescriptor[] ColumnDescriptors
        {
            get { return QueryProvider.ColumnDescriptors; }
        }

        public int FieldCount => QueryProvider.FieldCount;

        public PropertyDescriptor SortProperty
        {
            get => QueryProvider.SortProperty;
            set => QueryProvider.SortProperty = value;
        }

        public ListSortDirection SortDirection
        {
            get => QueryProvider.SortDirection;
            set => QueryProvider.SortDirection = value;
        }

        public ReadonlyTableManager(ReadonlyQueryProvider queryProvider)
        {
            QueryProvider = queryProvider;
        }

        public ReadonlyTableManager(ISpecificDatabase database, string query) :
            this(new ReadonlyQueryProvider(database, query)) { }

        public T UseDatabase<T>(Func<T> alternative, Func<ISpecificDatabase, T> func)
        {
            return QueryProvider.UseDatabase(alternative, func);
        }

        public void UseDatabase(Action<ISpecificDatabase> action)
        {
            QueryProvider.UseDatabase(action);
        }

        public virtual int GetCount()
        {
            if (CachedCount == -1)
                CachedCount = UseDatabase(() => 0, d => ((int)(long)d.ExecuteReadonlyScalar(QueryProvider.RowCount)));
            return CachedCount;
        }

        private List<BindingRow> GetValueRange(int startIndex, int count)
        {
            // A failed query yields a null reader and so an empty list; the using block accepts a
            // null reader.
            using (var reader = UseDatabase<System.Data.Common.DbDataReader>(
                () => null, d => d.ExecuteReadonlyReader(QueryProvider.GetValueRange(startIndex, count))))
            {
                var list = new List<BindingRow>();
                if (reader != null)
                    while (reader.Read())
                    {
                        object[] values = new object[QueryProvider.FieldCount + 1];
                        reader.GetValues(values);
                        // values[0] holds the rowid; the segment starting at 1 lets row index 0
                        // address the first query column without copying.
                        var row = CreateBindingRow(values[0] as long?,
                            new ArraySegment<object>(values, 1, values.Length - 1));
                        list.Add(row);
                    }
                return list;
            }
        }

        private BindingRow RebuildCache(int index)
        {
            // The window is centred on the requested index and clamped at zero: index 40 fetches
            // rows 24 to 55, index 5 fetches rows 0 to 31.
            var start = index - CacheSize / 2;
            var startIndex = Math.Max(0, start);
            var rows = GetValueRange(startIndex, CacheSize);
            RowCache = new BindingRowCache(startIndex, rows);
            // If the index lies past the end of the results, the new window does not contain it
            // and null is returned.
            return RowCache.GetItemAt(index);
        }

        public virtual BindingRow GetItemAt(int index)
        {
            // A hit in the current window is served from memory; a miss replaces the whole window,
            // so jumping between distant indexes refetches on each jump.
            return RowCache?.GetItemAt(index) ?? RebuildCache(index);
        }

        public IEnumerable<BindingRow> GetRows()
        {
            return Enumerable.Range(0, GetCount()).Select(GetItemAt);
        }

        /// <summary>
        /// Overridable so derived managers can build rows that keep their rowid; the base ignores
        /// it.
        /// </summary>
        protected virtual BindingRow CreateBindingRow(long? rowId, IList<object> values)
        {
            return new BindingRow(values);
        }

        public void ClearCache()
        {
            CachedCount = -1;
            RowCache = null;
        }

        public void ProcessListChange(ListChangedEventArgs e)
        {
            // Deletions are patched in place: a known count drops by one, and the window loses the
            // row or is dropped if the row lay outside it. Every other change type clears both
            // caches.
            if (e.ListChangedType == ListChangedType.ItemDeleted)
            {
                if (CachedCount != -1)
                    CachedCount--;
                if (RowCache != null)
                    if (!RowCache.RemoveIndex(e.NewIndex))
                        RowCache = null;
            }
            else
                ClearCache();
        }

    }

    /// <summary>
    /// Adds table-specific lookups; the QueryProvider field is the same object the base received,
    /// kept with its derived type.
    /// </summary>
    public class TableManager : ReadonlyTableManager
    {

        readonly QueryProvider QueryProvider;

        public string TableName
        {
            get { return QueryProvider.TableName; }
        }

        public TableManager(QueryProvider queryProvider) : base(queryProvider)
        {
            QueryProvider = queryProvider;
        }

        public TableManager(ISpecificDatabase database, string tableName) :
            this(new QueryProvider(database, tableName)) { }

        public int? GetIndexOf(long rowId)
        {
            long? index = null;
            // A position is computed only when rows are ordered by id; otherwise, or if the query
            // fails, null is returned and BindingData reports a Reset instead.
            if (QueryProvider.IsSortedById)
                index = UseDatabase<long?>(() => null, d => (long)d.ExecuteReadonlyScalar(QueryProvider.GetIndexOf(rowId)));
            return (int?)index;
        }

    }
}
