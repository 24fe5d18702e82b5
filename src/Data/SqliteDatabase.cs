/*
 * Wraps one SQLite connection as a table store whose writes run in savepoint-backed transactions
 * under a shared TransactionLock, and raises DatabaseUpdate after each insert, update or delete. A
 * long-lived top transaction is opened at construction, and Save commits it and opens a new one.
 * Most operations go through PerformSilentTransaction, which takes the lock, runs the statement
 * and commits. BeginTransaction(table) instead opens a ResetTransaction that mutes per-row events
 * until it is disposed and then reports a single Reset. The string-based methods splice row values
 * into SQL as given, so callers pass literals such as the ones EscapeAndQuote produces.
 */
using CefSharpShared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Utilities;

namespace CefSharpScraper.Data
{
    public class SqliteDatabase : Database, ISpecificDatabase
    {
        /// <summary>
        /// Column type text for id columns, as TemporaryDatabase uses for its data table.
        /// </summary>
        public string PrimaryKeyType => "INTEGER PRIMARY KEY AUTOINCREMENT";
        public string ForeignKeyType => "INTEGER";

        public bool ReadOnly { get; }
        private bool IsDisposed;
        /// <summary>
        /// Holds one request per open ResetTransaction; while any request is open, OnDatabaseUpdate
        /// drops events, so a bulk change is reported only by the Reset raised when it is disposed.
        /// </summary>
        private readonly RequestPile Resetting = new RequestPile();

        public event EventHandler<DatabaseUpdateEventArgs> DatabaseUpdate;

        /// <summary>
        /// Outermost transaction, replaced by Save and disposed by Dispose.
        /// </summary>
        private DbTransaction TopTransaction;

        private SqliteDatabase(SQLiteConnection connection, bool readOnly) : base (connection)
        {
            // Opened without taking TransactionLock; readOnly is passed as false here, so even a
            // read-only database gets a savepoint-backed top transaction.
            TopTransaction = BeginSilentTransaction(false, false);
            ReadOnly = readOnly;
        }

        /// <summary>
        /// Read Only=True is appended only when readOnly is set, e.g. path x.db gives "Data
        /// Source=x.db;Version=3;Read Only=True;".
        /// </summary>
        public SqliteDatabase(string databasePath, bool readOnly = false) : this(new SQLiteConnection("Data Source=" + databasePath + ";Version=3;" + (readOnly == true ? "Read Only=True;" : "")), readOnly) { }
        public SqliteDatabase() : this(new SQLiteConnection("FullUri=file:;Version=3;"), false) { }

        private void OnDatabaseUpdate(DatabaseUpdateEventArgs e)
        {
            // Muted while a ResetTransaction is open; that transaction's disposal raises one Reset
            // event covering the changes instead.
            if (Resetting.IsEmpty)
            {
                DatabaseUpdate?.Invoke(this, e);
            }
        }

        // extensions:

        public void SetupAutoCompress()
        {
            // Sent through the read-only path, which uses DummyUnsafeTransactionManager rather
            // than a savepoint.
            ExecuteReadonlyNonQuery($"PRAGMA auto_vacuum = FULL");
        }

        // implementations:

        public void DropTable(string table)
        {
            // The table name is wrapped in backticks but not escaped, so it must not contain a
            // backtick.
            this.PerformTransaction((string)null, t => ExecuteSchema($"DROP TABLE `{table}`;", t));
        }

        public void CreateTable(string table, IEnumerable<CreateTableColumnInfo> columns)
        {
            this.PerformTransaction((string)null, t =>
            {
                // Each column becomes its backticked name followed by its type text, e.g. ("id",
                // PrimaryKeyType) and ("name", "TEXT") give CREATE TABLE `t` (`id` INTEGER PRIMARY
                // KEY AUTOINCREMENT,`name` TEXT);
                ExecuteSchema($"CREATE TABLE `{table}` " + "(" + columns.Select(c => "`" + c.ColumnName + "` " + c.DataType).Join(",") + ");", t);
                var indexeds = columns.Where(c => c.MakeIndex).ToList();
                // All columns flagged MakeIndex share one composite index named table_indexes;
                // when none is flagged, no index is created.
                if (indexeds.Count > 0)
                {
                    ExecuteSchema($"CREATE INDEX `{table}_indexes` ON `{table}` " + "(" + indexeds.Select(c => "`" + c.ColumnName + "`").Join(", ") + ")", t);
                }
            });
        }

        public void InsertMany(string table, InsertMode insertMode, IReadOnlyCollection<IEnumerable<INamedPair<string>>> rows, IProgressOperation progressOperation)
        {
            this.PerformTransaction(table, t =>
            {
                // The progress total is the row count, advanced once per inserted row.
                var progressHandle = progressOperation.AsTotal((long)rows.Count);
                // None adds nothing; any other mode becomes OR plus its upper-cased name, e.g. a
                // mode named Replace gives INSERT OR REPLACE.
                var insertModeText = insertMode == InsertMode.None ? "" : ("OR " + insertMode.ToString().ToUpperInvariant());
                foreach (var data in rows)
                {
                    // Each row is its own statement inside the one transaction; names and values
                    // are paired by position, so the pair sequence must enumerate in the same
                    // order both times.
                    this.ExecuteNonQuery($"INSERT {insertModeText} INTO `{table}` (" + data.Select(p => $"`{p.Name}`").Join(",") + ") VALUES (" + data.Select(p => $"{p.Value}").Join(",") + "); SELECT last_insert_rowid();", t);
                    progressHandle.Increment();
                }
            });
        }

        public long Insert(string table, IEnumerable<INamedPair<string>> data)
        {
            // Values are inserted verbatim, so each one must already be an SQL literal; the
            // trailing SELECT supplies the scalar result.
            var sql = $"INSERT INTO `{table}` (" + data.Select(p => $"`{p.Name}`").Join(",") + ") VALUES (" + data.Select(p => $"{p.Value}").Join(",") + "); SELECT last_insert_rowid();";
            // ExecuteScalar yields the first value of the first result set, which is the new rowid
            // from last_insert_rowid as a long.
            var rowid = (long)this.PerformSilentTransaction(false, t => this.ExecuteScalar(sql, t));

            // Raised only after the silent transaction has committed; a failing insert throws
            // before any event is raised.
            this.OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Insert, rowid));

            return rowid;
        }

        public long InsertCommand(string table, IEnumerable<INamedPair<object>> data)
        {
            // Placeholders are numbered by position, e.g. two pairs give VALUES (@0,@1), and
            // AddIndexedParameters binds the values in the same order.
            var sql = $"INSERT INTO `{table}` (" + data.Select(p => $"`{p.Name}`").Join(",") + ") VALUES (" + data.Select((p, i) => $"@{i}").Join(",") + "); SELECT last_insert_rowid();";
            var rowid = (long)this.PerformSilentTransaction(false, t => this.UseCommand(sql, t, command =>
            {
                command.AddIndexedParameters(data.Select(p => p.Value));
                return command.ExecuteScalar();
            }));

            this.OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Insert, rowid));

            return rowid;
        }

        public void Update(string table, long rowId, IEnumerable<INamedPair<string>> data)
        {
            // The trailing count query checks that the row still has this rowid after the update;
            // zero means the row never existed or the update changed its rowid.
            var sql = $"update `{table}` set {data.Select(p => $"`{p.Name}`={p.Value}").Join(",")} where rowid = {rowId}; select count() from `{table}` where rowid = {rowId};";
            using (var transaction = BeginSilentTransaction(true, false))
            {
                var count = (long)ExecuteScalar(sql, transaction);
                // Throwing before Commit leaves the transaction to be disposed uncommitted, the
                // same path Rollback takes.
                if (count == 0)
                {
                    throw new InvalidOperationException("Update must update an existing row and must not change the row id.");
                }
                transaction.Commit();
            }
            OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Update, rowId));
        }

        public void UpdateCommand(string table, long rowId, IEnumerable<INamedPair<object>> data)
        {
            // Same existence check as Update, with values bound as @0, @1, ... instead of spliced
            // into the SQL.
            var sql = $"update `{table}` set {data.Select((p, i) => $"`{p.Name}`=@{i}").Join(",")} where rowid = {rowId}; select count() from `{table}` where rowid = {rowId};";
            using (var transaction = BeginSilentTransaction(true, false))
            {
                var count = (long)UseCommand(sql, transaction, command =>
                {
                    command.AddIndexedParameters(data.Select(p => p.Value));
                    return command.ExecuteScalar();
                });
                if (count == 0)
                {
                    throw new InvalidOperationException("Update must update an existing row and must not change the row id.");
                }
                transaction.Commit();
            }
            OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Update, rowId));
        }

        public object[] Select(string table, long idValue, string[] columns)
        {
            // The result array has one slot per requested column, in the order given.
            var sql = $"SELECT {columns.Select(c => "`" + c + "`").Join(",")} FROM `{table}` WHERE rowid = {idValue};";
            return PerformSilentTransaction(true, transaction =>
            {
                using (var reader = ExecuteReader(sql, transaction))
                {
                    // A missing rowid throws rather than returning null or an empty array.
                    if (reader.Read() == false)
                    {
                        throw new InvalidOperationException("Did not find any record.");
                    }
                    var array = new object[columns.Length];
                    reader.GetValues(array);
                    return array;
                }
            });
        }

        public object[] Select(string table, long idValue)
        {
            var sql = $"SELECT * FROM `{table}` WHERE rowid = {idValue};";
            return PerformSilentTransaction(true, transaction =>
            {
                using (var reader = ExecuteReader(sql, transaction))
                {
                    if (reader.Read() == false)
                    {
                        throw new InvalidOperationException("Did not find any record.");
                    }
                    // Sized by FieldCount because SELECT * returns every column of the table.
                    var array = new object[reader.FieldCount];
                    reader.GetValues(array);
                    return array;
                }
            });
        }

        public ICountable<object> GetColumn(string table, string column, ICountable<INamedPair<string>> conditions)
        {
            // A null Value becomes IS NULL because = NULL never matches in SQL; e.g. a='x' and
            // b=null give WHERE `a` = 'x' AND `b` is NULL, and an empty condition set gives no
            // WHERE clause.
            var condition = conditions.Count > 0 ? ("WHERE " + conditions.SelectLazy(p => p.Value != null ? ($"`{p.Name}` = {p.Value}") : ($"`{p.Name}` is NULL")).Join(" AND ")) : "";
            var sql = $"SELECT `{column}` FROM `{table}` {condition};";

            var result = new List<object>();
            // Every row is copied into the list while the reader is open, so the result stays
            // usable after the transaction ends.
            PerformSilentTransaction(true, t =>
            {
                using (var reader = ExecuteReader(sql, t))
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetValue(0));
                    }
                }
            });

            return result.AsCountable();
        }

        public ICountable<long> GetRowIDs(string table, ICountable<INamedPair<string>> conditions)
        {
            // Reads the rowid column, which SQLite returns as 64-bit integers, matching the cast
            // to long.
            return GetColumn(table, "rowid", conditions).Cast<long>();
        }

        #region miscellaneous

        public long InsertBlankRow(string table)
        {
            // DEFAULT VALUES fills every column with its default, so the new row holds only its
            // rowid and defaults.
            var rowid = (long)this.PerformSilentTransaction(false, t => this.ExecuteScalar($"INSERT INTO `{table}` DEFAULT VALUES; SELECT last_insert_rowid();", t));
            this.OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Insert, rowid));
            return rowid;
        }

        public string FromSimpleType(TreeLanguage.Core.Cache.UniversalSimpleType universalSimpleType)
        {
            return universalSimpleType.Switch(() => "TEXT", () => "NUMERIC", () => "INTEGER");
        }

        public string EscapeAndQuote(string value)
        {
            if (value == null)
            {
                return "NULL";
            }
            // Single quotes are doubled inside the quotes, e.g. it's becomes 'it''s'.
            return "'" + value.Replace("'", "''") + "'";
        }

        public string PrimaryKey(string tableName)
        {
            return this.PerformSilentTransaction(true, t =>
            {
                using (var reader = this.ExecuteReader("PRAGMA table_info(`" + tableName + "`) ", t))
                {
                    while (reader.Read())
                    {
                        // table_info reports pk as the column's 1-based position within the
                        // primary key and 0 otherwise, so 1 picks the first key column; with no
                        // key column, or an unknown table, null is returned.
                        if (((long)reader["pk"]) == 1L)
                        {
                            return (string)reader["name"];
                        }
                    }
                }
                return null;
            });
        }

        public int PrimaryKeyIndex(string tableName)
        {
            return this.PerformSilentTransaction(true, t =>
            {
                using (var reader = this.ExecuteReader("PRAGMA table_info(`" + tableName + "`) ", t))
                {
                    // i counts table_info rows, which follow column order, so the result is a
                    // zero-based column index, e.g. columns (name, id PRIMARY KEY) give 1; the
                    // result is -1 when no column has pk = 1.
                    var i = 0;
                    while (reader.Read())
                    {
                        if (((long)reader["pk"]) == 1L)
                        {
                            return i;
                        }
                        i++;
                    }
                }
                return -1;
            });
        }

        #endregion

        public bool Remove(string table, long rowId)
        {
            // ExecuteNonQuery returns the affected row count; a missing rowid yields 0, so no
            // event is raised and false is returned.
            var removed = this.PerformSilentTransaction(false, t => this.ExecuteNonQuery($"delete from `{table}` where rowid = {rowId}", t)) > 0;
            if (removed)
            {
                this.OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Delete, rowId));
            }
            return removed;
        }

        public object ExecuteReadonlyScalar(string sql)
        {
            return this.PerformSilentTransaction(true, t => this.ExecuteScalar(sql, t));
        }

        public DbDataReader ExecuteReadonlyReader(string sql)
        {
            // The reader is handed to the caller, who must close it; ReaderEnumerator does so in
            // Dispose.
            return this.PerformSilentTransaction(true, t => this.ExecuteReader(sql, t));
        }

        public int ExecuteReadonlyNonQuery(string sql)
        {
            return this.PerformSilentTransaction(true, t => this.ExecuteNonQuery(sql, t));
        }

        public IReadOnlyList<string> GetColumnNames(string sql)
        {
            return this.PerformSilentTransaction(true, t =>
            {
                // Wrapping the query as a subquery with LIMIT 0 gives its result schema without
                // reading rows, e.g. "select a, b from t" yields the names a and b.
                var limitedSql = $"select * from ({sql}) limit 0";
                using (var reader = this.ExecuteReader(limitedSql, t))
                {
                    return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                }
            });
        }

        public IReadOnlyList<(System.Type type, string name)> GetColumns(string sql)
        {
            return this.PerformSilentTransaction(true, t =>
            {
                var limitedSql = $"select * from ({sql}) limit 0";
                using (var reader = this.ExecuteReader(limitedSql, t))
                {
                    return Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetFieldType(i), reader.GetName(i))).ToList();
                }
            });
        }

        /// <summary>
        /// Maps the transaction steps onto SQLite SAVEPOINT, RELEASE and ROLLBACK TO, each issued
        /// as its own command on the shared connection.
        /// </summary>
        public class SqliteSavepoint : IUnsafeTransactionManager
        {
            private const string SavepointPreffix = nameof(SqliteSavepoint);

            /// <summary>
            /// Shared across all instances and incremented with Interlocked, so each savepoint gets
            /// a distinct name such as SqliteSavepoint1 or SqliteSavepoint2.
            /// </summary>
            private static long StaticId = 0;
            private readonly long Id;
            public string Name => SavepointPreffix + Id;
            private readonly DbConnection Connection;

            public SqliteSavepoint(DbConnection connection)
            {
                this.Id = Interlocked.Increment(ref StaticId);
                this.Connection = connection;
            }

            private void ExecuteCommand(string sql)
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Connection = Connection;
                    command.ExecuteNonQuery();
                }
            }

            #region IUnsafeTransactionManager

            void IUnsafeTransactionManager.BeginTransaction(Transaction transaction)
            {
                ExecuteCommand($"SAVEPOINT {Name};");
            }

            void IUnsafeTransactionManager.CommitTransaction()
            {
                ExecuteCommand($"RELEASE SAVEPOINT {Name};");
            }

            void IUnsafeTransactionManager.RollbackTransaction()
            {
                ExecuteCommand($"ROLLBACK TRANSACTION TO SAVEPOINT {Name};");
            }

            #endregion
        }

        /// <summary>
        /// DbTransaction over a Transaction backed by a SqliteSavepoint, or by
        /// DummyUnsafeTransactionManager when readOnly is set; when given a lock, it holds the
        /// monitor from construction until the inner Transaction raises Disposed.
        /// </summary>
        public class SqliteTransaction : DbTransaction
        {
            protected override DbConnection DbConnection { get; }
            public override System.Data.IsolationLevel IsolationLevel => System.Data.IsolationLevel.Serializable;
            private readonly Transaction Transaction;

            public SqliteTransaction(DbConnection connection, TransactionLock transactionLock, bool readOnly)
            {
                this.DbConnection = connection;

                if (transactionLock != null)
                {
                    // Monitor is re-entrant, so a thread already holding the lock, e.g. inside a
                    // ResetTransaction, can nest silent transactions; Monitor.Exit must run on the
                    // same thread, so disposal has to happen on the creating thread.
                    Monitor.Enter(transactionLock);
                }

                this.Transaction = new Transaction(
                    readOnly ? (IUnsafeTransactionManager)new DummyUnsafeTransactionManager() : new SqliteSavepoint(this.DbConnection),
                    null);

                if (transactionLock != null)
                {
                    this.Transaction.Disposed += (s, e) =>
                    {
                        Monitor.Exit(transactionLock);
                    };
                }
            }

            public override void Commit()
            {
                this.Transaction.Commit();
                this.Transaction.Dispose();
            }

            public override void Rollback()
            {
                // Rollback just disposes the inner Transaction without calling its Commit.
                this.Transaction.Dispose();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the inner Transaction also releases the lock through its Disposed
                    // handler.
                    this.Transaction.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Adds two callbacks to SqliteTransaction, one run after a successful Commit and one run
        /// once on disposal; BeginTransaction(table) uses them to report a Reset only for committed
        /// work.
        /// </summary>
        public class ResetTransaction : SqliteTransaction
        {
            private readonly Action AfterCommit;
            private readonly Action AfterDispose;
            private bool Disposed;

            public ResetTransaction(DbConnection connection, TransactionLock transactionLock, Action afterCommit, Action afterDispose) : base(connection, transactionLock, false)
            {
                this.AfterCommit = afterCommit;
                this.AfterDispose = afterDispose;
            }

            public override void Commit()
            {
                base.Commit();

                this.AfterCommit();
            }

            protected override void Dispose(bool disposing)
            {
                // Base disposal runs first, so the savepoint and the lock are released before
                // AfterDispose raises the Reset event.
                base.Dispose(disposing);

                // Ensures AfterDispose runs only once, even if Dispose is called again.
                if (Disposed == false)
                {
                    if (disposing)
                    {
                        this.AfterDispose();
                    }
                    this.Disposed = true;
                }
            }
        }

        public void Save()
        {
            if (this.ReadOnly)
            {
                throw new InvalidOperationException("Cannot save database on readonly mode.");
            }

            // Taking TransactionLock waits for silent and reset transactions on other threads to
            // finish before the top transaction is swapped.
            lock (this.TransactionLock)
            {
                this.TopTransaction.Commit();
                this.TopTransaction.Dispose();
                // The replacement is opened unlocked like the first one, but inside the lock, so
                // no locked transaction on another thread starts in between.
                this.TopTransaction = this.BeginSilentTransaction(false, false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (this.IsDisposed == false)
            {
                // Set before the top transaction is disposed, so BeginSilentTransaction and
                // BeginTransaction throw ObjectDisposedException from here on.
                this.IsDisposed = true;

                if (disposing)
                {
                    // Disposed without Commit, so work since the last Save is not committed
                    // through it.
                    this.TopTransaction.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void PerformSilentTransaction(bool readOnly, Action<DbTransaction> action)
        {
            this.PerformSilentTransaction<Utilities.Void>(readOnly, action.MakeVoidFunc());
        }

        private T PerformSilentTransaction<T>(bool readOnly, Func<DbTransaction, T> func)
        {
            // Always takes TransactionLock; if func throws, Commit is skipped and disposal ends
            // the transaction uncommitted.
            using (var transaction = BeginSilentTransaction(true, readOnly))
            {
                var result = func(transaction);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Silent transactions create no reset request, so they never mute the events their callers
        /// raise.
        /// </summary>
        private DbTransaction BeginSilentTransaction(bool locked, bool readOnly)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SqliteDatabase));
            }
            return new SqliteTransaction(Connection, locked ? TransactionLock : null, readOnly);
        }

        public override DbTransaction BeginTransaction()
        {
            // A null table makes the eventual Reset reach every handler, since MustHandle accepts
            // a Reset with a null table for any name.
            return BeginTransaction(null);
        }

        public DbTransaction BeginTransaction(string table)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SqliteDatabase));
            }

            // The request mutes DatabaseUpdate until this transaction is disposed.
            var request = this.Resetting.CreateRequest();
            // Set by the commit callback and read by the dispose callback, so an uncommitted
            // transaction raises no Reset.
            var commited = false;
            return new ResetTransaction(
                this.Connection,
                this.TransactionLock,
                () => commited = true,
                () =>
                {
                    // The request is released before the event is raised, otherwise
                    // OnDatabaseUpdate would drop this Reset as well.
                    request.Dispose();
                    if (commited)
                    {
                        OnDatabaseUpdate(new DatabaseUpdateEventArgs(table, DatabaseUpdateEventType.Reset, -1));
                    }
                });
        }

        public void ClearTable(string name)
        {
            using (var transaction = BeginTransaction(name))
            {
                // Inside BeginTransaction(name), the deletion is reported as a single Reset for
                // this table once the transaction is committed and disposed.
                ExecuteNonQuery($"delete from `{name}`", transaction);
                transaction.Commit();
            }
        }
    }
}
