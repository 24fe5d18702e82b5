/*
 * Adds extension methods on ISpecificDatabase. Most run a single command inside a transaction
 * opened for a table name, committing it only if the work returns without throwing. Others let
 * callers pass columns, pairs or conditions as separate arguments, or build the enumerables and
 * column descriptions that the database methods take.
 */
using HeliumExtensionsCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Data
{
    public static class DataBaseManagerExtensions
    {
        public static T UseCommand<T>(this ISpecificDatabase database, string tableName, string sql, Func<DbCommand, T> run)
        {
            return database.PerformTransaction(tableName, t => database.UseCommand(sql, t, run));
        }

        public static void UseCommand(this ISpecificDatabase database, string tableName, string sql, Action<DbCommand> run)
        {
            database.PerformTransaction(tableName, t => database.UseCommand(sql, t, run));
        }

        /// <summary>
        /// If func throws, Commit is skipped and the using block disposes the transaction
        /// uncommitted.
        /// </summary>
        public static T PerformTransaction<T>(this ISpecificDatabase database, string tableName, Func<DbTransaction, T> func)
        {
            using (DbTransaction transaction = database.BeginTransaction(tableName))
            {
                T result = func.Invoke(transaction);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// This wraps the action as a function returning a dummy 0, so there is only one path that
        /// commits.
        /// </summary>
        public static void PerformTransaction(this ISpecificDatabase database, string tableName, Action<DbTransaction> action)
        {
            database.PerformTransaction(tableName, transaction =>
            {
                action.Invoke(transaction);
                return 0;
            });
        }

        public static int ExecuteSchema(this ISpecificDatabase database, string tableName, string sql)
        {
            return database.PerformTransaction(tableName, t => database.ExecuteSchema(sql, t));
        }

        public static int ExecuteNonQuery(this ISpecificDatabase database, string tableName, string sql)
        {
            return database.PerformTransaction(tableName, t => database.ExecuteNonQuery(sql, t));
        }

        public static object ExecuteScalar(this ISpecificDatabase database, string tableName, string sql)
        {
            return database.PerformTransaction(tableName, t => database.ExecuteScalar(sql, t));
        }

        /// <summary>
        /// The reader is returned after PerformTransaction has committed and disposed its
        /// transaction.
        /// </summary>
        public static DbDataReader ExecuteReader(this ISpecificDatabase database, string tableName, string sql)
        {
            return database.PerformTransaction(tableName, t => database.ExecuteReader(sql, t));
        }

        public static IEnumerable<T> ExecuteEnumerable<T>(this ISpecificDatabase database, string sql, Func<DbDataReader, T> getItem)
        {
            return new ReaderEnumerable<T>(false, sql, database, getItem);
        }

        /// <summary>
        /// This differs from ExecuteEnumerable only in passing true as the first argument to
        /// ReaderEnumerable.
        /// </summary>
        public static IEnumerable<T> ExecuteReadonlyEnumerable<T>(this ISpecificDatabase database, string sql, Func<DbDataReader, T> getItem)
        {
            return new ReaderEnumerable<T>(true, sql, database, getItem);
        }

        public static void CreateTable(this ISpecificDatabase database, string tableName, params CreateTableColumnInfo[] columns)
        {
            database.CreateTable(tableName, columns);
        }

        public static long Insert(this ISpecificDatabase database, string tableName, params INamedPair<string>[] data)
        {
            return database.Insert(tableName, data);
        }

        public static void Update(this ISpecificDatabase database, string tableName, long idValue, params INamedPair<string>[] data)
        {
            database.Update(tableName, idValue, data);
        }

        /// <summary>
        /// Asks for one column of the row with this id and returns the first element of the result.
        /// </summary>
        public static object Select(this ISpecificDatabase database, string table, long idValue, string column)
        {
            return database.Select(table, idValue, new[] { column })[0];
        }

        /// <summary>
        /// The conditions array is wrapped with AsCountable to match the overload that takes an
        /// ICountable.
        /// </summary>
        public static ICountable<object> GetColumn(this ISpecificDatabase database, string tableName, string columnName, params INamedPair<string>[] conditions)
        {
            return database.GetColumn(tableName, columnName, conditions.AsCountable());
        }

        /// <summary>
        /// The third argument is always false here.
        /// </summary>
        public static CreateTableColumnInfo CreateColumn(this ISpecificDatabase database, string name, UniversalSimpleType simpleType)
        {
            return new CreateTableColumnInfo(name, database.FromSimpleType(simpleType), false);
        }
    }
}
