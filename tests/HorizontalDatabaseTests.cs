/*
 * Tests HorizontalDatabase, which stores a list-of-objects value in SQLite as one table per nested
 * path: shop, shop.address and shop.items. ShopType and Shops are the shared schema and two-row
 * sample. The sample has a nested object and a nested list (one of them empty), a quoted name and
 * decimal prices. The tests cover a write and read round trip with reopening, the schema check on
 * load, the rule that the root is a list of objects, and the generated join over all tables. Each
 * test works in a folder of its own that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CefSharpScraper.Data;
using Newtonsoft.Json.Linq;
using TreeLanguage.Core.Cache;
using Utilities;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class HorizontalDatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        readonly string Folder = Isolated.NewHome();
        public void Dispose() => Directory.Delete(Folder, true);

        static UniversalObjectMember Member(string name, UniversalType type) => new UniversalObjectMember(name, type);
        static UniversalObjectType Object(params UniversalObjectMember[] members) => new UniversalObjectType(members.AsCountable());

        static readonly UniversalListType ShopType = new UniversalListType(Object(
            Member("name", UniversalSimpleType.String),
            Member("price", UniversalSimpleType.Number),
            Member("open", UniversalSimpleType.Bool),
            Member("address", Object(Member("city", UniversalSimpleType.String))),
            Member("items", new UniversalListType(Object(Member("sku", UniversalSimpleType.String))))));

        /// <summary>
        /// Json.NET accepts the unquoted property names and single quotes used here. The single
        /// quotes inside the first name exercise quoting in SQL.
        /// </summary>
        static readonly JToken Shops = JToken.Parse(@"[
            { name: ""A 'quoted'"", price: 1.5, open: true, address: { city: 'Oslo' }, items: [ { sku: 'a1' }, { sku: 'a2' } ] },
            { name: 'B', price: 20.25, open: false, address: { city: 'Rome' }, items: [] }]");

        [Fact]
        public void ValueIsWrittenToOneTablePerPathAndReadBackEqual()
        {
            var path = Path.Combine(Folder, "Data.sqlite");
            using (var database = new HorizontalDatabase(new SqliteDatabase(path), true))
            {
                var item = database.Add("shop", ShopType);
                // Add makes one table for the root list, one for the nested address object and one
                // for the nested items list.
                Assert.Equal(new[] { "shop", "shop.address", "shop.items" }, item.Select(t => t.Name).OrderBy(n => n));
                // Numbers are written the same under a culture with a decimal comma.
                var culture = CultureInfo.CurrentCulture;
                // de-DE writes 1.5 as "1,5", so writing under it shows that the stored numbers do
                // not depend on the culture. The finally block restores the culture for other
                // tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try { using (var writer = item.CreateWriter()) UniversalJson.Write(writer, ShopType, Shops); }
                finally { CultureInfo.CurrentCulture = culture; }
                Assert.Equal(Shops.ToString(), UniversalJson.Read(item.CreateReader(), ShopType).ToString());
                // Looking up the shop column of shop.items where sku is 'a2' gives 1, which ties
                // that item to the first shop. The filter value is passed as an SQL literal with
                // its own quotes.
                Assert.Equal(new object[] { 1L }, database.Database.GetColumn("shop.items", "shop", NamedPair.Create("sku", "'a2'")).ToArray());
                database.Save();
            }
            using (var database = new HorizontalDatabase(new SqliteDatabase(path), true))
            {
                // The reopened database learns its items from an object type whose member name,
                // shop, matches the stored table.
                database.LoadItems(false, Object(Member("shop", ShopType)));
                Assert.Equal(Shops.ToString(), UniversalJson.Read(database["shop"].CreateReader(), ShopType).ToString());
            }
        }

        [Fact]
        public void ChangedSchemaIsDetected()
        {
            var path = Path.Combine(Folder, "Data.sqlite");
            using (var database = new HorizontalDatabase(new SqliteDatabase(path), true))
            {
                database.Add("shop", ShopType);
                database.Save();
            }
            using (var database = new HorizontalDatabase(new SqliteDatabase(path), true))
            {
                var changed = new UniversalListType(Object(Member("name", UniversalSimpleType.Number)));
                // The name member stored as String is loaded here as Number, so LoadItems throws
                // DatabaseSchemaException.
                Assert.Throws<DatabaseSchemaException>(() => database.LoadItems(false, Object(Member("shop", changed))));
                // "SHOP" with the original type loads without throwing, so the table name is
                // matched regardless of case.
                database.LoadItems(false, Object(Member("SHOP", ShopType)));
            }
        }

        [Fact]
        public void RootMustBeAListOfObjects()
        {
            using (var database = new HorizontalDatabase(new SqliteDatabase(Path.Combine(Folder, "Data.sqlite")), true))
                Assert.Throws<InvalidOperationException>(() => database.Add("names", new UniversalListType(UniversalSimpleType.String)));
        }

        [Fact]
        public void JoinSelectsTheRowsOfAllTables()
        {
            using (var database = new HorizontalDatabase(new SqliteDatabase(Path.Combine(Folder, "Data.sqlite")), true))
            {
                var item = database.Add("shop", ShopType);
                using (var writer = item.CreateWriter()) UniversalJson.Write(writer, ShopType, Shops);
                var join = HorizontalDatabaseGenerator.GetJoinData(database.Database, "shop", ShopType);
                // Casting price to integer turns 1.5 into 1 and 20.25 into 20, and the alias keeps
                // the column named price.
                join.Columns.Single(c => c.ColumnName == "price").Cast = "integer";
                join.Columns.Single(c => c.ColumnName == "price").Alias = "price";
                var rows = new List<string>();
                using (var reader = database.Database.ExecuteReadonlyReader(HorizontalDatabaseGenerator.CreateJoin(join)))
                    while (reader.Read()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + reader.GetValue(i))));
                // Shop A appears once for each item. Shop B has no items and still appears once
                // with an empty sku, and open reads as 1 or 0.
                Assert.Equal(new[]
                {
                    "name=A 'quoted'|price=1|open=1|city=Oslo|sku=a1",
                    "name=A 'quoted'|price=1|open=1|city=Oslo|sku=a2",
                    "name=B|price=20|open=0|city=Rome|sku=",
                }, rows.OrderBy(r => r));

                // Only sku is marked required, so B, which has no item, drops out.
                foreach (var column in join.Columns) column.Required = column.ColumnName == "sku";
                using (var reader = database.Database.ExecuteReadonlyReader(HorizontalDatabaseGenerator.CreateJoin(join)))
                    Assert.Equal(2, Enumerable.Range(0, 3).Count(_ => reader.Read()));
            }
        }
    }
}
