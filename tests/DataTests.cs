/*
 * Exercises SqliteDatabase in a fresh folder per test instance, deleted by Dispose. The tests
 * cover inserting, updating and removing rows with their update events, rows kept in the file only
 * after Save, a transaction disposed uncommitted, a bulk insert that raises a single Reset event,
 * and a database opened read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CefSharpScraper.Data;
using CefSharpShared;
using Utilities;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class DataTests : IDisposable
    {
        readonly string Folder = Isolated.NewHome();
        string PathOf(string name) => Path.Combine(Folder, name);
        public void Dispose() => Directory.Delete(Folder, true);

        static SqliteDatabase NewTable(string path)
        {
            var database = new SqliteDatabase(path);
            // Every test table is "items" with an id of the database's primary key type and a TEXT
            // name.
            database.CreateTable("items", new CreateTableColumnInfo("id", database.PrimaryKeyType), new CreateTableColumnInfo("name", "TEXT"));
            return database;
        }

        [Fact]
        public void TableRowsPersistOnlyOnceSaved()
        {
            var events = new List<(DatabaseUpdateEventType, long)>();
            using (var database = NewTable(PathOf("Data.sqlite")))
            {
                database.DatabaseUpdate += (s, e) => events.Add((e.Event, e.RowId));
                // Values are SQL literals: EscapeAndQuote turns text with an apostrophe into a
                // quoted literal, while 'b' is passed already quoted.
                var a = database.Insert("items", NamedPair.Create("name", database.EscapeAndQuote("it's a")));
                var b = database.Insert("items", NamedPair.Create("name", "'b'"));
                database.Update("items", b, NamedPair.Create("name", "'B'"));
                Assert.Equal("it's a", database.Select("items", a, "name"));
                Assert.Equal(new object[] { b, "B" }, database.Select("items", b));
                Assert.True(database.Remove("items", a));
                Assert.False(database.Remove("items", a));
                // Updating a row that has been removed throws.
                Assert.Throws<InvalidOperationException>(() => database.Update("items", a, NamedPair.Create("name", "'x'")));
                // Enumerating the database yields its table names.
                Assert.Equal(new[] { "items" }, database.ToArray());
                database.Save();
                // Inserted after Save, so it is missing from the file reopened below, though it
                // still raised an Insert event with the next row id, b + 1.
                database.Insert("items", NamedPair.Create("name", "'unsaved'"));
                Assert.Equal(new[] { (DatabaseUpdateEventType.Insert, a), (DatabaseUpdateEventType.Insert, b), (DatabaseUpdateEventType.Update, b), (DatabaseUpdateEventType.Delete, a), (DatabaseUpdateEventType.Insert, b + 1) }, events);
            }
            using (var database = new SqliteDatabase(PathOf("Data.sqlite")))
            {
                // Only the saved row remains, with its updated name.
                Assert.Equal(new object[] { "B" }, database.GetColumn("items", "name").ToArray());
                database.ClearTable("items");
                Assert.Empty(database.GetRowIDs("items", Countable.Empty<INamedPair<string>>()));
                database.DropTable("items");
                Assert.Empty(database);
            }
        }

        [Fact]
        public void TransactionThatIsNotCommittedLeavesNoRowsAndRaisesNoReset()
        {
            using (var database = NewTable(PathOf("Data.sqlite")))
            {
                var events = new List<DatabaseUpdateEventArgs>();
                database.DatabaseUpdate += (s, e) => events.Add(e);
                // The transaction is disposed without a commit, so the insert is rolled back and
                // raises no event.
                using (var transaction = database.BeginTransaction("items"))
                    database.ExecuteNonQuery("insert into items (name) values ('x')", transaction);
                Assert.Empty(database.GetColumn("items", "name"));
                Assert.Empty(events);
                database.InsertMany("items", InsertMode.Default, new[] { new[] { NamedPair.Create("name", "'a'") }, new[] { NamedPair.Create("name", "'b'") } }, ProgressOperation.None);
                Assert.Equal(new object[] { "a", "b" }, database.GetColumn("items", "name").ToArray());
                // InsertMany raises one Reset event for the table rather than one event per row.
                Assert.Single(events);
                Assert.True(events[0].MustHandle("items") && events[0].Event == DatabaseUpdateEventType.Reset);
            }
        }

        [Fact]
        public void ReadOnlyDatabaseCannotBeSaved()
        {
            using (var database = NewTable(PathOf("Data.sqlite"))) database.Save();
            // The second argument opens the file read-only, and Save then throws.
            using (var database = new SqliteDatabase(PathOf("Data.sqlite"), true))
            {
                Assert.True(database.ReadOnly);
                Assert.Throws<InvalidOperationException>(() => database.Save());
            }
        }
    }
}
