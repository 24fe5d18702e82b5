/*
 * Exposes a SQL query as a lazily read sequence. Each GetEnumerator call runs the query again and
 * opens its own DbDataReader. MoveNext advances that reader, and Current builds a value from the
 * current row through getValue. Disposing the enumerator closes the reader, which foreach does
 * when the loop ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Utilities;

namespace CefSharpScraper.Data
{
    public class ReaderEnumerator<T> : IEnumerator<T>
    {
        private bool Disposed;
        private readonly DbDataReader Reader;
        private readonly Func<DbDataReader, T> GetValue;

        /// <summary>
        /// getValue runs on every access, so reading Current twice converts the same row twice.
        /// </summary>
        public T Current => GetValue(Reader);
        object IEnumerator.Current => GetValue(Reader);

        public ReaderEnumerator(bool isReadonly, string sql, ISpecificDatabase database, Func<DbDataReader, T> getValue)
        {
            this.Reader = isReadonly ? database.ExecuteReadonlyReader(sql) : database.ExecuteReader(null, sql);
            this.GetValue = getValue;
        }

        public void Dispose()
        {
            // The flag lets Dispose be called repeatedly while closing the reader only once.
            if (Disposed == false)
            {
                Reader.Close();
                Disposed = true;
            }
        }

        public bool MoveNext()
        {
            return Reader.Read();
        }

        /// <summary>
        /// A data reader only moves forward, so starting over means calling GetEnumerator again,
        /// which reruns the query.
        /// </summary>
        public void Reset() => throw new NotSupportedException();
    }

    public class ReaderEnumerable<T> : IEnumerable<T>
    {
        private readonly bool IsReadonly;
        private readonly string Sql;
        private readonly ISpecificDatabase Database;
        private readonly Func<DbDataReader, T> GetValue;

        public ReaderEnumerable(bool isReadonly, string sql, ISpecificDatabase database, Func<DbDataReader, T> getValue)
        {
            IsReadonly = isReadonly;
            Sql = sql;
            Database = database;
            GetValue = getValue;
        }

        public IEnumerator<T> GetEnumerator() => new ReaderEnumerator<T>(IsReadonly, Sql, Database, GetValue);

        IEnumerator IEnumerable.GetEnumerator() => new ReaderEnumerator<T>(IsReadonly, Sql, Database, GetValue);
    }
}
