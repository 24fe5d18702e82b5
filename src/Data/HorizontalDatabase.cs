/*
 * Keeps named items in one SQL database, each spread over the tables that
 * HorizontalDatabaseGenerator.GetSchema reports for its type, plus a one-row table that holds the
 * serialized schema of the whole database. HorizontalDatabase owns the dictionary of items. Each
 * HorizontalDatabaseItem lists its table names and hands out JSON readers and writers built on
 * HorizontalJSONItemFactory over the shared ISpecificDatabase. When tables are not being created,
 * LoadItems compares the stored schema with the expected one first. Save writes the current schema
 * before saving the database, so the stored copy matches the items present at that call.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.SQLite;
using System.Linq;
using TreeLanguage.Core.Cache;
using Utilities;
using System.Data.Common;
using TreeLanguage;

namespace CefSharpScraper.Data {
	/// <summary>
	/// Pairs a table name with the item whose schema produced it.
	/// </summary>
	public class TableName : INamed {
		private readonly string _Name;
		public readonly HorizontalDatabaseItem Parent;
		public string Name => _Name;
		public TableName(HorizontalDatabaseItem parent, string name) {
			Parent = parent;
			_Name = name;
		}
	}
	public class HorizontalDatabaseItem : IUniversalDatabaseItem, IObservableSet<TableName> {
		/// <summary>
		/// Built once in the constructor from the schema keys and not changed afterwards.
		/// </summary>
		private readonly ImmutableHashSet<TableName> TableNames;
		private readonly string _Name;
		private readonly UniversalType _UniversalType;
		private readonly ISpecificDatabase _Database;
		public string Name => _Name;
		public UniversalType UniversalType => _UniversalType;
		public ISpecificDatabase Database => _Database;
		public HorizontalDatabaseItem(ISpecificDatabase database, bool createTables, string name, UniversalType universalType) {
			_Name = name;
			_UniversalType = universalType;
			_Database = database;
			// Only the keys of the returned schema, the table names, are kept, each wrapped with
			// this item as its parent.
			var schema = HorizontalDatabaseGenerator.GetSchema(createTables, _Database, _Name, _UniversalType);
			TableNames = schema.Keys.Select(tn => new TableName(this, tn)).ToImmutableHashSet();
		}
		/// <summary>
		/// Writer and reader differ only in the factory's write flag, which decides whether objects
		/// insert new rows or look up existing ones.
		/// </summary>
		public IUniversalDataWriter CreateWriter() => new JSONItemWriter(new HorizontalJSONItemFactory(Database, true), UniversalType, Name);
		public IUniversalDataReader CreateReader() => new JSONItemReader(new HorizontalJSONItemFactory(Database, false), UniversalType, Name);
		/// <summary>
		/// Only TableName instances can match, and null gives false; TableName does not override
		/// equality, so a new TableName with the same name is not contained.
		/// </summary>
		public bool Contains(object item) {
			var tn = item as TableName;
			return tn != null && TableNames.Contains(tn);
		}
		public event SetChangedEventHandler SetChanged;
		public IEnumerator<TableName> GetEnumerator() => TableNames.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => TableNames.GetEnumerator();
		public int Count => TableNames.Count;
		public IImmutableCollection<TableName> ToImmutable() => TableNames.AsCollection();
		/// <summary>
		/// Empties each of the item's tables but keeps the tables and the item itself.
		/// </summary>
		public void Clear() {
			foreach (var table in this) {
				Database.ClearTable(table.Name);
			}
		}
	}
	/// <summary>
	/// Stores the serialized object type of the whole database in the single row with id 1 of a
	/// table named ^schema.
	/// </summary>
	public class DatabaseSchemaTable {
		private readonly HorizontalDatabase Parent;
		private static readonly string TableName = "^schema";
		public DatabaseSchemaTable(HorizontalDatabase parent) {
			this.Parent = parent;
			var cols = new[] {
				ValueTuple.Create("id", "INTEGER PRIMARY KEY"),
				ValueTuple.Create("schema", "TEXT")
			};
			// A read-only database skips creation, so the table may not exist; Matches then treats
			// the failing query as a match.
			if (!parent.Database.ReadOnly) {
				parent.Database.ExecuteReadonlyNonQuery($"CREATE TABLE IF NOT EXISTS `{TableName}` (" + cols.Select(col => $"`{col.Item1}` {col.Item2}").Join(", ") + ");");
			}
		}
		/// <summary>
		/// REPLACE on the fixed id 1 overwrites the previous schema, so this code keeps one row;
		/// nothing is written when read-only.
		/// </summary>
		public void Update() {
			if (!Parent.Database.ReadOnly) {
				var serialized = Utilities.SafeXmlSerializer.Serialize(CefSharpScraper.Project.Serialization.SerializableUniversalType.Serialize(Parent.Schema));
				Parent.Database.ExecuteNonQuery(TableName, $"REPLACE INTO `{TableName}` (`id`, `schema`) VALUES (1, {Parent.Database.EscapeAndQuote(serialized)})");
			}
		}
		/// <summary>
		/// Returns true both when the stored schema equals the given one and when reading or
		/// deserializing fails, including a missing table or an empty value; only a schema that is
		/// read successfully and differs returns false.
		/// </summary>
		public bool Matches(UniversalObjectType schema) {
			try {
				var value = (string)Parent.Database.ExecuteReadonlyScalar($"SELECT `schema` FROM `{TableName}` WHERE `id` = 1");
				if (String.IsNullOrWhiteSpace(value)) throw new Exception("Schema is empty.");
				return Utilities.SafeXmlSerializer.DeserializeXML<CefSharpScraper.Project.Serialization.SerializableObjectType>(value).Deserialize().IsSameAs(schema, false);
			} catch {
				return true;
			}
		}
	}
	public class DatabaseSchemaException : Exception {
		public DatabaseSchemaException(string msg) : base(msg) { }
		public DatabaseSchemaException(string msg, Exception innerException) : base(msg, innerException) { }
	}
	public class HorizontalDatabase : IUniversalDatabase<HorizontalDatabaseItem> {
		public readonly DatabaseSchemaTable StoredSchema;
		public readonly ISpecificDatabase Database;
		/// <summary>
		/// When false, the caller keeps ownership of Database and Dispose leaves it open.
		/// </summary>
		private readonly bool DisposeDatabase;
		/// <summary>
		/// Rebuilt on every access from the current items and sorted by name, so the stored and
		/// compared schema does not depend on dictionary order.
		/// </summary>
		public UniversalObjectType Schema =>
			new UniversalObjectType(this.Select(pair =>
				new UniversalObjectMember(pair.Name, pair.Value.UniversalType)).OrderBy(p => p.Name).ToCountable());
		private readonly Dictionary<string, HorizontalDatabaseItem> Items = new Dictionary<string, HorizontalDatabaseItem>();
		public HorizontalDatabaseItem this[string name] => Items[name];
		public HorizontalDatabase(ISpecificDatabase database, bool disposeDatabase) {
			this.Database = database;
			this.DisposeDatabase = disposeDatabase;
			StoredSchema = new DatabaseSchemaTable(this);
		}
		private HorizontalDatabaseItem CreateItem(bool createTables, string name, UniversalType type) {
			// A duplicate name is rejected before the item is built, so a failed call leaves Items
			// unchanged and creates no tables.
			if (Items.ContainsKey(name)) throw new ArgumentException("An item with this name already exists.");
			var item = new HorizontalDatabaseItem(Database, createTables, name, type);
			Items[name] = item;
			return item;
		}
		/// <summary>
		/// With createTables true the stored schema is not checked; otherwise a mismatch throws
		/// DatabaseSchemaException before any item is created.
		/// </summary>
		public void LoadItems(bool createTables, UniversalObjectType expectedType) {
			if (!createTables) {
				if (!StoredSchema.Matches(expectedType)) throw new DatabaseSchemaException("Database type does not match expected type.");
			}
			foreach (var pair in expectedType.Members) {
				CreateItem(createTables, pair.Name, pair.Type);
			}
		}
		/// <summary>
		/// The schema row is updated first, so the saved database carries the schema of the items
		/// present at this call.
		/// </summary>
		public void Save() {
			StoredSchema.Update();
			Database.Save();
		}
		/// <summary>
		/// Load opens existing tables and Add creates them; both throw ArgumentException if the
		/// name is taken.
		/// </summary>
		public HorizontalDatabaseItem Load(string name, UniversalType type) => CreateItem(false, name, type);
		public HorizontalDatabaseItem Add(string name, UniversalType type) => CreateItem(true, name, type);
		/// <summary>
		/// All of the item's tables are dropped inside one transaction before the item leaves the
		/// dictionary; if a drop throws, the item stays registered.
		/// </summary>
		public bool Remove(string name) {
			if (Items.TryGetValue(name, out var item)) {
				Database.PerformTransaction(null, t => {
					foreach (var table in item.Select(table => table.Name)) {
						Database.ExecuteSchema("DROP TABLE `" + table + "`;", t);
					}
				});
				Items.Remove(name);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Drops the tables of any existing item with this name, then creates fresh tables for the
		/// new type.
		/// </summary>
		public HorizontalDatabaseItem Set(string name, UniversalType type) {
			if (Items.ContainsKey(name)) Remove(name);
			return Add(name, type);
		}
		public bool ContainsName(string name) => Items.ContainsKey(name);
		public IMaybe<HorizontalDatabaseItem> TryGetValue(string name) => Items.TryGetValue(name);
		public IEnumerator<INamedPair<HorizontalDatabaseItem>> GetEnumerator() => Items.ToNamedPairs().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		public void Dispose() {
			if (DisposeDatabase) Database.Dispose();
		}
	}
}
