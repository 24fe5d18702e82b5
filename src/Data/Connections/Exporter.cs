/*
 * Copies query results row by row into table targets and reports progress. The synchronous methods
 * get row counts first so that progress has a known total. They then read each query through a
 * data reader and write every row to the target. ExportTables creates one target for each table
 * from an ITablesTarget and disposes it after that table is done. Each Async variant runs the
 * matching synchronous call on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utilities;
using CefSharpScraper.Data;
using System.Data.Common;
using CefSharpShared;

namespace CefSharpScraper.Data.Connections
{
    public static class Exporter
    {
        /// <summary>
        /// The header row is written without calling progress.Increment, so progress counts data
        /// rows only. One values array is made before the loop and refilled by GetValues for each
        /// row. The wrapper around it is also made only once.
        /// </summary>
        public static void ExportReaderData(DbDataReader reader, bool addHeaders, ITableTarget target, ITotalProgressOperation progress)
        {
            if (addHeaders)
            {
                var columnNames = Countable.Range(0, reader.FieldCount).SelectLazy(i => reader.GetName(i));
                target.WriteRow(columnNames);
            }

            var values = new object[reader.FieldCount];
            var wrappedValues = values.AsCountable();

            while (reader.Read())
            {
                reader.GetValues(values);
                target.WriteRow(wrappedValues);
                progress.Increment();
            }
        }

        public static void ExportQueryResult(ISpecificDatabase database, string query, bool addHeaders, ITableTarget target, ITotalProgressOperation progress)
        {
            using (var reader = database.ExecuteReader(null, query))
            {
                ExportReaderData(reader, addHeaders, target, progress);
            }
        }

        /// <summary>
        /// The query is wrapped as a subquery in a count() select so the total row count is known
        /// before any row is exported.
        /// </summary>
        public static void ExportQueryResult(ISpecificDatabase database, string query, bool addHeaders, ITableTarget target, IProgressOperation progress)
        {
            var total = (long)database.ExecuteReadonlyScalar("select count() from (" + query + ")");
            ExportQueryResult(database, query, addHeaders, target, progress.AsTotal(total));
        }

        /// <summary>
        /// Names are sorted, and the row counts for all tables are summed first, so a single
        /// progress total covers the whole export. Backticks inside a name are doubled so the name
        /// stays one quoted identifier.
        /// </summary>
        public static void ExportTables(ISpecificDatabase database, IEnumerable<string> tables, bool addHeaders, ITablesTarget target, IProgressOperation progress)
        {
            var list = tables.OrderBy(n => n).ToList();
            long total = 0;
            foreach (var name in list)
                total += (long)database.ExecuteReadonlyScalar("select count() from `" + name?.Replace("`", "``") + "`");
            var totalProgress = progress.AsTotal(total);
            foreach (var name in list)
            {
                // Disposing each table target as soon as its rows are written lets a file-backed
                // target finish that table before the next one starts.
                using (var tableTarget = target.AddTable(name))
                    ExportQueryResult(database, "select * from `" + name?.Replace("`", "``") + "`", addHeaders, tableTarget, totalProgress);
            }
        }

        public static async Task ExportReaderDataAsync(DbDataReader reader, bool addHeaders, ITableTarget target, ITotalProgressOperation progress)
        {
            await Task.Run(() => ExportReaderData(reader, addHeaders, target, progress));
        }

        public static async Task ExportQueryResultAsync(ISpecificDatabase database, string query, bool addHeaders, ITableTarget target, ITotalProgressOperation progress)
        {
            await Task.Run(() => ExportQueryResult(database, query, addHeaders, target, progress));
        }

        public static async Task ExportQueryResultAsync(ISpecificDatabase database, string query, bool addHeaders, ITableTarget target, IProgressOperation progress)
        {
            await Task.Run(() => ExportQueryResult(database, query, addHeaders, target, progress));
        }

        public static async Task ExportTableAsync(ISpecificDatabase database, string name, bool addHeaders, ITableTarget target, ITotalProgressOperation progress)
        {
            await Task.Run(() => ExportQueryResult(database, "select * from `" + name?.Replace("`", "``") + "`", addHeaders, target, progress));
        }

        public static async Task ExportTableAsync(ISpecificDatabase database, string name, bool addHeaders, ITableTarget target, IProgressOperation progress)
        {
            await Task.Run(() => ExportQueryResult(database, "select * from `" + name?.Replace("`", "``") + "`", addHeaders, target, progress));
        }

        public static async Task ExportTablesAsync(ISpecificDatabase database, IEnumerable<string> tables, bool addHeaders, ITablesTarget target, IProgressOperation progress)
        {
            await Task.Run(() => ExportTables(database, tables, addHeaders, target, progress));
        }
    }
}
