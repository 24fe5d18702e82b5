/*
 * Checks that CSV text lands in a SQLite table, that tables and query results go back out to CSV
 * and Excel, and that the binding list over a table sorts and follows it. Each instance owns a new
 * folder holding the database and its people table (id, name, note). Import feeds the importer a
 * reader over a freshly written CSV file, and Rows reads the table back as pipe-joined text so
 * expectations are plain strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using CefSharpScraper.Data;
using CefSharpScraper.Data.Connections;
using CefSharpScraper.DataBinding;
using CefSharpShared;
using OfficeOpenXml;
using Utilities;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own folder and database, and
    /// Dispose runs after it.
    /// </summary>
    public class ImportExportTests : IDisposable
    {
        readonly string Folder = Isolated.NewHome();
        readonly SqliteDatabase Database;
        string PathOf(string name) => Path.Combine(Folder, name);

        public ImportExportTests()
        {
            Database = new SqliteDatabase(PathOf("Data.sqlite"));
            // The id column takes the database's primary-key type, so rows imported without an id
            // are numbered 1, 2 and on.
            Database.CreateTable("people", new CreateTableColumnInfo("id", Database.PrimaryKeyType),
                new CreateTableColumnInfo("name", "TEXT"), new CreateTableColumnInfo("note", "TEXT"));
        }

        public void Dispose()
        {
            Database.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Values are joined as text, so an empty note shows as nothing after the last separator.
        /// </summary>
        List<string> Rows(string table) => Database.ExecuteReadonlyEnumerable($"select * from `{table}`",
            r => string.Join("|", Enumerable.Range(0, r.FieldCount).Select(r.GetValue))).ToList();

        void Import(string csv, bool skipFirstRow, bool firstColumnIsId)
        {
            File.WriteAllText(PathOf("in.csv"), csv);
            using (var source = new CsvFileReader(PathOf("in.csv")))
                Importer.ImportData(Database, "people", skipFirstRow, firstColumnIsId, source);
        }

        [Fact]
        public void CsvIsImportedIntoATable()
        {
            // The header is skipped. The quoted note keeps its comma, its line break and one quote
            // for each doubled one. The last line has no note at all.
            Import("name,note\r\nAda,\"says \"\"hi, there\"\"\r\nand bye\"\r\nBob", true, false);
            // With firstColumnIsId the 7 becomes the id, and the trailing line end adds no row.
            Import("7,x,y\n", false, true);
            Assert.Equal(new[] { "1|Ada|says \"hi, there\"\r\nand bye", "2|Bob|", "7|x|y" }, Rows("people"));
        }

        [Fact]
        public void CsvReaderFollowsTheEmptyLineBehavior()
        {
            string Read(EmptyLineBehavior behavior)
            {
                var rows = new List<string>();
                using (var reader = new CsvFileReader(new StringReader("a;b\n\nc"), behavior) { Delimiter = ';' })
                    while (reader.ReadRow(out var row)) rows.Add(row.Count + ":" + string.Join(",", row));
                return string.Join(" ", rows);
            }
            // Only the empty middle line differs. NoColumns yields a row of 0 fields and
            // EmptyColumn a row with one empty field. Ignore skips the line, and EndOfFile stops
            // there, so the last line is never read.
            Assert.Equal("2:a,b 0: 1:c", Read(EmptyLineBehavior.NoColumns));
            Assert.Equal("2:a,b 1: 1:c", Read(EmptyLineBehavior.EmptyColumn));
            Assert.Equal("2:a,b 1:c", Read(EmptyLineBehavior.Ignore));
            Assert.Equal("2:a,b", Read(EmptyLineBehavior.EndOfFile));
        }

        [Fact]
        public void TablesAndQueriesAreExportedToCsvAndExcel()
        {
            Import("Ada,\"x, y\"\nBob,\n", false, false);
            using (var target = new CsvTablesTarget(PathOf("out.csv"), false))
                Exporter.ExportTables(Database, new[] { "people" }, true, target, ProgressOperation.None);
            // Exporting to the same name again writes "out (2).csv" instead of replacing the first
            // file.
            using (var target = new CsvTablesTarget(PathOf("out.csv"), false))
                Exporter.ExportTables(Database, new[] { "people" }, false, target, ProgressOperation.None);
            using (var target = new CsvFileWriter(PathOf("query.csv")))
                Exporter.ExportQueryResult(Database, "select name from people where note = ''", true, target, ProgressOperation.None);
            Assert.Equal("id,name,note\r\n1,Ada,\"x, y\"\r\n2,Bob,\r\n", File.ReadAllText(PathOf("out.csv")));
            Assert.Equal("1,Ada,\"x, y\"\r\n2,Bob,\r\n", File.ReadAllText(PathOf("out (2).csv")));
            Assert.Equal("name\r\nBob\r\n", File.ReadAllText(PathOf("query.csv")));

            using (var target = new ExcelTablesTarget(PathOf("out.xlsx"), true, false, true))
                Exporter.ExportTables(Database, new[] { "people" }, true, target, ProgressOperation.None);
            using (var package = new ExcelPackage(new FileInfo(PathOf("out.xlsx"))))
            {
                var sheet = package.Workbook.Worksheets["people"];
                // Reads the 3-by-3 block row by row; Excel gives the ids back as doubles.
                Assert.Equal(new object[] { "id", "name", "note", 1d, "Ada", "x, y", 2d, "Bob", "" },
                    Enumerable.Range(1, 3).SelectMany(row => Enumerable.Range(1, 3).Select(col => sheet.Cells[row, col].Value)));
            }
        }

        [Fact]
        public void GridListsSortsAndFollowsTheTable()
        {
            // A plain SynchronizationContext, which runs Send inline and Post on the thread pool,
            // is set before the binding data is made.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            Import("Bob,b\nAda,a\n", false, false);
            using (var rows = BindingData.CreateForTable(Database, "people"))
            {
                var changes = new List<ListChangedType>();
                rows.ListChanged += (s, e) => changes.Add(e.ListChangedType);
                Assert.IsType<EditableBindingData>(rows);
                Assert.Equal(new object[] { "Bob", "Ada" }, rows.Cast<BindingRow>().Select(r => r[1]));

                // RemoveSort restores table order, so the RemoveAt below takes the row with id 1.
                rows.ApplySort(((ITypedList)rows).GetItemProperties(null)["name"], ListSortDirection.Ascending);
                Assert.Equal(new object[] { "Ada", "Bob" }, rows.Cast<BindingRow>().Select(r => r[1]));
                rows.RemoveSort();

                // The row is inserted straight into the database, with the value as a quoted SQL
                // literal; the list still sees it and raises ItemAdded.
                Database.Insert("people", NamedPair.Create("name", "'Cy'"));
                Assert.Equal(3, rows.Count);
                Assert.Equal(ListChangedType.ItemAdded, changes.Last());

                // EndNew(3) commits the new item at index 3, which the table stores with id 4.
                var added = (BindingRow)((IBindingList)rows).AddNew();
                ((ITypedList)rows).GetItemProperties(null)["name"].SetValue(added, "Di");
                ((ICancelAddNew)rows).EndNew(3);
                rows.RemoveAt(0);
                Assert.Equal(new[] { "2|Ada|a", "3|Cy|", "4|Di|" }, Rows("people"));
                Assert.Equal(ListChangedType.ItemDeleted, changes.Last());
            }
        }
    }
}
