/*
 * Carries one DatabaseUpdate notification: the table, the kind of change and the affected rowid.
 */
using System;
using Utilities;

namespace CefSharpScraper.Data
{
    public class DatabaseUpdateEventArgs : EventArgs
    {
        public readonly string Table;
        public readonly DatabaseUpdateEventType Event;
        public readonly long RowId;

        public DatabaseUpdateEventArgs(string table, DatabaseUpdateEventType @event, long rowId)
        {
            Table = table;
            Event = @event;
            RowId = rowId;
        }

        /// <summary>
        /// A Reset with a null table is a whole-database reset and matches every table name.
        /// </summary>
        public bool MustHandle(string tableName) => Table == tableName || (Event == DatabaseUpdateEventType.Reset && Table == null);
    }
}
