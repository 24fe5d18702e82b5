/*
 * Wraps an open SQLite connection. Each call creates a command, runs it through a caller-given
 * function and then disposes it. The set of table names is read once at construction and read
 * again after each schema statement. Those names are exposed as an observable set, and SetChanged
 * carries the names added and removed so that listeners can follow tables as they are created or
 * dropped. Transactions are begun by derived classes through the abstract BeginTransaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Data
{
    /// <summary>
    /// Runs SQL on one connection inside the caller's transaction.
    /// </summary>
    public interface IDatabase
    {
        DbTransaction BeginTransaction();
        T UseCommand<T>(string sql, DbTransaction transaction, Func<DbCommand, T> run);
        int ExecuteSchema(string sql, DbTransaction transaction);
        int ExecuteNonQuery(string sql, DbTransaction transaction);
        object ExecuteScalar(string sql, DbTransaction transaction);
        DbDataReader ExecuteReader(string sql, DbTransaction transaction);
    }

    public static class DatabaseExtensions
    {
        /// <summary>
        /// Adapts an action to the function overload by returning a dummy 0, so implementers write
        /// only the generic UseCommand.
        /// </summary>
        public static void UseCommand(this IDatabase database, string sql, DbTransaction transaction, Action<DbCommand> run) =>
            database.UseCommand(sql, transaction, command =>
            {
                run(command);
                return 0;
            });
    }

    /// <summary>
    /// The connection of a database and its table names. Commands run on the connection under the
    /// transactions that derived classes begin; a schema change refreshes the set of table names and
    /// raises SetChanged.
    /// </summary>
    public abstract class Database : IDatabase, IObservableSet<string>, IDisposable
    {
        protected readonly DbConnection Connection;
        protected readonly TransactionLock TransactionLock = new TransactionLock();
        public bool Disposed { get; private set; }
        private ImmutableHashSet<string> TableNames;

        public event SetChangedEventHandler SetChanged;

        protected Database(DbConnection connection)
        {
            Connection = connection;
            // The connection is opened before the names are read, and it stays open until Dispose.
            Connection.Open();
            TableNames = ReadTableNames();
        }

        public abstract DbTransaction BeginTransaction();

        private ImmutableHashSet<string> ReadTableNames()
        {
            using (var command = Connection.CreateCommand())
            {
                // sqlite_master is SQLite's catalog; SQLite's own internal tables, whose names
                // begin with sqlite, are left out.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'";
                using (var reader = command.ExecuteReader())
                {
                    var names = new List<string>();
                    while (reader.Read()) names.Add(reader.GetString(0));
                    return names.ToImmutableHashSet();
                }
            }
        }

        public T UseCommand<T>(string sql, DbTransaction transaction, Func<DbCommand, T> run)
        {
            using (var command = Connection.CreateCommand())
            {
                command.CommandText = sql;
                // The command is disposed once run returns, so run must finish its work on it
                // before returning.
                return run(command);
            }
        }

        public int ExecuteNonQuery(string sql, DbTransaction transaction) => UseCommand(sql, transaction, c => c.ExecuteNonQuery());
        public object ExecuteScalar(string sql, DbTransaction transaction) => UseCommand(sql, transaction, c => c.ExecuteScalar());
        public DbDataReader ExecuteReader(string sql, DbTransaction transaction) => UseCommand(sql, transaction, c => c.ExecuteReader());

        /// <summary>
        /// Runs a statement that changes tables, then tells which table names came and went.
        /// </summary>
        public int ExecuteSchema(string sql, DbTransaction transaction)
        {
            var result = ExecuteNonQuery(sql, transaction);
            var old = TableNames;
            // The new set replaces the old one rather than changing it, so an enumeration already
            // under way keeps walking the old names.
            TableNames = ReadTableNames();
            // Example: old {A, B} and new {B, C} give Remove A, then Add C; removals always come
            // before additions.
            var changes = old.Except(TableNames).Select(SetChangeInfo.Remove)
                .Concat(TableNames.Except(old).Select(SetChangeInfo.Add)).ToList();
            // No event is raised when the statement left the set of names as it was.
            if (changes.Count > 0) SetChanged?.Invoke(this, new SetChangedEventArgs<string>(changes));
            return result;
        }

        public int Count => TableNames.Count;
        /// <summary>
        /// Anything that is not a string is reported as absent.
        /// </summary>
        public bool Contains(object item) => item is string name && TableNames.Contains(name);
        public IImmutableCollection<string> ToImmutable() => TableNames.AsCollection();
        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)TableNames).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) return;
            // Disposed is set first, so a second call does nothing; the connection is released
            // only on the disposing path.
            Disposed = true;
            if (disposing) Connection.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
