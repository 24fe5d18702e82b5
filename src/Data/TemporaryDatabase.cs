/*
 * Keeps short-lived string values in a throwaway SQLite file. TemporaryDatabase creates the file
 * and a data table of id and text, and each TemporaryData owns one row of that table. Every read,
 * write, creation and finalizer delete takes the shared Locker. Dispose closes the database under
 * that same lock before deleting the file, so a finalizer either finishes first or finds the
 * database already disposed.
 */
using System;
using System.Data.Common;
using System.IO;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Data
{
    public class TemporaryData
    {
        private readonly SqliteDatabase Database;
        private readonly object Locker;
        private readonly long Id;

        public TemporaryData(SqliteDatabase database, object locker)
        {
            this.Database = database;
            this.Locker = locker;

            lock (Locker)
            {
                // The row exists from construction on; its id is the only link back to the stored
                // text, which starts as the column default.
                this.Id = this.Database.InsertBlankRow("data");
            }
        }

        ~TemporaryData()
        {
            lock (Locker)
            {
                // Finalizers can run after the owner is disposed, so the delete is skipped once
                // the database is gone.
                if (this.Database.Disposed == false)
                {
                    this.Database.ExecuteNonQuery("data", $"DELETE FROM `data` WHERE `id` = {Id}");
                }
            }
        }

        public string GetValue()
        {
            lock (Locker)
            {
                return (string)this.Database.ExecuteReadonlyScalar($"SELECT `text` FROM `data` WHERE `id` = {Id}");
            }
        }

        public void SetValue(string value)
        {
            lock (Locker)
            {
                // The value is quoted by EscapeAndQuote before Update splices it into SQL; null
                // stores SQL NULL.
                this.Database.Update("data", this.Id, new INamedPair<string>[] { NamedPair.Create("text", this.Database.EscapeAndQuote(value)) });
            }
        }
    }

    public class TemporaryDatabase : IDisposable
    {
        private readonly object Locker = new object();

        public readonly SqliteDatabase Database;

        private bool _Disposed;

        private string FilePath;

        public TemporaryDatabase()
        {
            FilePath = Path.GetTempFileName();

            this.Database = new SqliteDatabase(FilePath);
            this.Database.CreateTable("data", new CreateTableColumnInfo("id", this.Database.PrimaryKeyType), this.Database.CreateColumn("text", UniversalSimpleType.String));
        }

        public TemporaryData CreateData()
        {
            return new TemporaryData(Database, Locker);
        }

        public TemporaryData[] CreateData(int count)
        {
            var ret = new TemporaryData[count];
            lock (this.Locker)
            {
                // One reset transaction covers the whole batch, so per-row insert events are muted
                // and a single Reset for data is raised after commit. The nested inserts re-enter
                // Locker and TransactionLock on this same thread.
                using (DbTransaction transaction = this.Database.BeginTransaction("data"))
                {
                    for (var i = 0; i < count; i++)
                    {
                        ret[i] = CreateData();
                    }
                    transaction.Commit();
                }
            }
            return ret;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed == false)
            {
                if (disposing)
                {
                    lock (Locker)
                    {
                        Database.Dispose();
                        // Deleted only after the connection has been disposed.
                        File.Delete(FilePath);
                    }
                }
                _Disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
