/*
 * Contract for one concrete database. It covers table creation and removal; inserting, updating,
 * selecting and deleting rows by a long row id; SQL execution through read-only methods; and a
 * DatabaseUpdate event. It builds on two other database contracts and on an observable set of
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using CefSharpShared;
using TreeLanguage.Core.Cache;
using Utilities;
namespace CefSharpScraper.Data
{
    public interface ISpecificDatabase : IDatabase, HeliumExtensionsCore.IDatabase, IDisposable, IObservableSet<string>
    {
        bool ReadOnly { get; }
        event EventHandler<DatabaseUpdateEventArgs> DatabaseUpdate;
        string PrimaryKeyType { get; }
        string ForeignKeyType { get; }
        void DropTable(string tableName);
        void CreateTable(string tableName, IEnumerable<CreateTableColumnInfo> columns);
        /// <summary>
        /// In the paste code, the string values passed to Insert and Update are already escaped and
        /// quoted through EscapeAndQuote, while the Command variants take raw objects.
        /// </summary>
        long Insert(string tableName, IEnumerable<INamedPair<string>> data);
        void InsertMany(string table, InsertMode insertMode, IReadOnlyCollection<IEnumerable<INamedPair<string>>> rows, IProgressOperation progressOperation);
        long InsertCommand(string table, IEnumerable<INamedPair<object>> data);
        void Update(string tableName, long idValue, IEnumerable<INamedPair<string>> data);
        void UpdateCommand(string table, long rowId, IEnumerable<INamedPair<object>> data);
        object[] Select(string table, long idValue, string[] columns);
        object[] Select(string table, long idValue);
        ICountable<object> GetColumn(string tableName, string columnName, ICountable<INamedPair<string>> conditions);
        ICountable<long> GetRowIDs(string table, ICountable<INamedPair<string>> conditions);
        long InsertBlankRow(string tableName);
        string FromSimpleType(UniversalSimpleType universalSimpleType);
        string EscapeAndQuote(string value);
        string PrimaryKey(string tableName);
        int PrimaryKeyIndex(string tableName);
        IReadOnlyList<string> GetColumnNames(string sql);
        IReadOnlyList<(Type type, string name)> GetColumns(string sql);
        void Save();
        /// <summary>
        /// Callers in this document check the returned transaction for null before committing.
        /// </summary>
        DbTransaction BeginTransaction(string tableName);
        void ClearTable(string name);
        bool Remove(string table, long rowId);
        /// <summary>
        /// These run caller-built SQL; the table manager uses them to look up row ids.
        /// </summary>
        object ExecuteReadonlyScalar(string sql);
        DbDataReader ExecuteReadonlyReader(string sql);
        int ExecuteReadonlyNonQuery(string sql);
    }
}
