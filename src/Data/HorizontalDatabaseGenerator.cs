/*
 * Derives the table layout of a "horizontal" database from a UniversalType, and builds a single
 * left-join query that reads it back. CreateSchema runs Write over a private instance, which
 * pushes a sample document through a JSONItemWriter whose leaf values are DataType codes. Tables,
 * filled only by InsertBlankRow and Update, becomes the schema. CreateTables sends that schema to
 * the real database, and GetJoinData walks its foreign keys outward from the root table. The
 * ISpecificDatabase members this generator does not use throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Linq;
using Utilities;
using CefSharpShared;
using HeliumExtensionsCore;
using TreeLanguage;
using TreeLanguage.Core.Cache;

namespace CefSharpScraper.Data
{
	/// <summary>
	/// Builds the table schema of a "horizontal" database from a universal type,
	/// and the join query that reads the data back as a single result set.
	/// </summary>
	internal class HorizontalDatabaseGenerator : ISpecificDatabase
	{
		public enum DataType
		{
			/// <summary>
			/// Numbers start at MIN_TYPE so that ParseType can tell a type code from a row id: any
			/// value below 2048 is a row id. Error is 2048 and PrimaryKey is 2049.
			/// </summary>
			Error = Data.HorizontalDatabaseGenerator.MIN_TYPE,
			PrimaryKey,

			/// <summary>
			/// Value types are String 2068, Number 2069 and Boolean 2070. GetJoinData always
			/// selects columns whose code is at or above this.
			/// </summary>
			String = Data.HorizontalDatabaseGenerator.FIRST_VALUE_TYPE,
			Number,
			Boolean
		}

		#region Fields

		/// <summary>
		/// Matched case-insensitively, so Update rejects "ID" or "RowId" just as it rejects "id".
		/// </summary>
		private static readonly HashSet<string> ReserverdKeywords;

		/// <summary>
		/// Type holds either a DataType for value and key columns, or the referenced table name for
		/// foreign-key columns. EnumType and ForeignTable read whichever side is set.
		/// </summary>
		public class ColumnInfo : CreateTableColumnInfo
		{
			public readonly IUnion<DataType, string> Type;

			public DataType? EnumType => Type.HasValue ? Type.Value : (DataType?)null;

			public string ForeignTable => !Type.HasValue ? Type.Error : null;

			/// <summary>
			/// The base's third argument is true exactly when the column is a foreign key.
			/// </summary>
			public ColumnInfo(string columnName, string dataType, IUnion<DataType, string> type)
				: base(columnName, dataType, !type.HasValue)
			{
				Type = type;
			}

			public ColumnInfo(string columnName, string dataType, DataType type) :
				this(columnName, dataType, Union.Unit<DataType, string>(type))
			{
				
			}

			public ColumnInfo(string columnName, string dataType, string foreignTable) :
				this(columnName, dataType, Union.Error<DataType, string>(foreignTable))
			{
				
			}
		}

		private const int MIN_TYPE = 2048;
		private const int FIRST_VALUE_TYPE = 2068;

		public const string ID_NAME = "id";

		private readonly ISpecificDatabase ActualDatabase;

		/// <summary>
		/// Maps each table name to its columns in the order they were first seen. The first column
		/// is always the id column that InsertBlankRow adds.
		/// </summary>
		private readonly Dictionary<string,List<ColumnInfo>> Tables = new Dictionary<string, List<ColumnInfo>>();
		/// <summary>
		/// The list index is the row id that InsertBlankRow returned, so ParseType can turn a
		/// numeric value back into the table that row belongs to.
		/// </summary>
		private readonly List<string> ForeignTables = new List<string>();
		#endregion

		#region Instance Properties
		/// <summary>
		/// These three throw, so key types always come from ActualDatabase instead.
		/// </summary>
		public string PrimaryKeyType => throw new NotSupportedException();

		public string ForeignKeyType => throw new NotSupportedException();

		public int Count => throw new NotSupportedException();

		public bool ReadOnly => false;
		#endregion

		public event SetChangedEventHandler SetChanged;
		public event EventHandler<DatabaseUpdateEventArgs> DatabaseUpdate;

		static HorizontalDatabaseGenerator()
		{
			ReserverdKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			ReserverdKeywords.Add(ID_NAME);
			ReserverdKeywords.Add("rowid");
		}

		#region Constructors

		/// <summary>
		/// Only CreateSchema creates instances. Each one collects a single schema and is then
		/// thrown away.
		/// </summary>
		private HorizontalDatabaseGenerator(ISpecificDatabase actualDatabase)
		{
			ActualDatabase = actualDatabase;
		}
		#endregion

		/// <summary>
		/// Backtick-quotes an identifier and doubles any backtick inside it, e.g. a`b becomes
		/// `a``b`.
		/// </summary>
		private static string QuoteName(string name)
		{
			return "`" + name.Replace("`", "``") + "`";
		}

		/// <summary>
		/// The value written for a column is either a row id or a DataType code. For example, "1"
		/// after InsertBlankRow("r") returned 0 and InsertBlankRow("r_items") returned 1 gives a
		/// foreign key to r_items. "2069" gives a Number column.
		/// </summary>
		private ColumnInfo ParseType(string name, string type)
		{
			// Throws FormatException if the value is not an integer.
			var numeric = int.Parse(type);
			if (numeric < MIN_TYPE)
				return new ColumnInfo(name, ActualDatabase.ForeignKeyType, ForeignTables[numeric]);

			var dataType = (DataType)numeric;
			switch (dataType)
			{
				case DataType.String:
					return new ColumnInfo(name, ActualDatabase.FromSimpleType(UniversalSimpleType.String), dataType);
				case DataType.Number:
					return new ColumnInfo(name, ActualDatabase.FromSimpleType(UniversalSimpleType.Number), dataType);
				case DataType.Boolean:
					return new ColumnInfo(name, ActualDatabase.FromSimpleType(UniversalSimpleType.Bool), dataType);
				// Error, PrimaryKey and any undefined code of 2048 or above end up here.
				default:
					throw new Exception("Unexpected type numeric representation.");
			}
		}

		/// <summary>
		/// Every call returns a new id, even for a table already seen. The table's column list is
		/// created only on its first call.
		/// </summary>
		public long InsertBlankRow(string tableName)
		{
			if (!Tables.ContainsKey(tableName))
				Tables[tableName] = new List<ColumnInfo> { new ColumnInfo(ID_NAME, ActualDatabase.PrimaryKeyType, DataType.PrimaryKey) };

			int ret = ForeignTables.Count;
			ForeignTables.Add(tableName);
			return ret;
		}

		/// <summary>
		/// idValue is not read, and no row data is kept: only column names and types are recorded
		/// in Tables. Throws KeyNotFoundException if InsertBlankRow never ran for tableName.
		/// </summary>
		public void Update(string tableName, long idValue, IEnumerable<INamedPair<string>> data)
		{
			var cols = Tables[tableName];
			foreach (var pair in data)
			{
				if (ReserverdKeywords.Contains(pair.Name))
				{
					throw new InvalidOperationException("Column cannot be named '" + pair.Name + "' because it is a reserved column name.");
				}

				// Name matching here is ordinal and case-sensitive, unlike the reserved-name check
				// above.
				var col = cols.FirstOrDefault(c => c.ColumnName == pair.Name);
				var info = ParseType(pair.Name, pair.Value);

				// A conflict is judged on the database type string alone. Two foreign-key columns
				// pointing at different tables share ForeignKeyType, so they do not throw, and the
				// first ForeignTable recorded stays.
				if (col == null)
				{
					cols.Add(info);
				}
				else if (col.DataType != info.DataType)
				{
					throw new InvalidOperationException("Different data types on same column.");
				}
			}
		}

		public static IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>> GetSchema(bool createTables,
			ISpecificDatabase actualDatabase, string rootName, UniversalType type)
		{
			if (!createTables)
				return CreateSchema(actualDatabase, rootName, type);

			return CreateTables(actualDatabase, rootName, type);
		}

		public static IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>> CreateSchema(ISpecificDatabase actualDatabase, string rootName, UniversalType type)
		{
			var db = new HorizontalDatabaseGenerator(actualDatabase);

			var writer = new JSONItemWriter(new HorizontalJSONItemFactory(db, true), type, rootName);

			db.Write(type, writer);

			// Copies the dictionary, but each value is the same List held in Tables, exposed as
			// read-only.
			return db.Tables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value as IReadOnlyList<ColumnInfo>);
		}

		public static IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>> CreateTables(ISpecificDatabase actualDatabase, string rootName, UniversalType type)
		{
			var schema = CreateSchema(actualDatabase, rootName, type);

			// Issues one CreateTable call per table, with the id column first in each.
			foreach (var t in schema)
				actualDatabase.CreateTable(t.Key, t.Value);

			return schema;
		}

		/// <summary>
		/// The join tree comes from foreign keys. A table is joined through the first relation that
		/// reaches it. Relations that reach an already-joined table are not joined, but their key
		/// columns are selected. includeAll and requireAll are copied onto every selected column.
		/// </summary>
		public static JoinData GetJoinData(ISpecificDatabase actualDatabase, string rootName, UniversalType type,
			bool distinct = false, bool includeAll = true, bool requireAll = false)
		{
			var schema = CreateSchema(actualDatabase, rootName, type).ToImmutableDictionary();

			// relations holds every key pair seen, and joinedRelations holds the pairs used as
			// join conditions. joins maps each reached table to its condition.
			var relations = new HashSet<(string table1, string table2)>();
			var joins = new Dictionary<string, string>();
			var joinedRelations = new HashSet<(string table1, string table2)>();


			var columns = new List<JoinData.Column>();

			// Reaches table through column1 = column2. Each pair is sorted so the same link seen
			// from either end counts once. joins is set before recursing, which stops cycles.
			// Example: `r`.`items` = `r_items`.`id`.
			void AddRelation(string table, string table1, string column1, string table2, string column2)
			{
				string c1 = QuoteName(table1) + "." + QuoteName(column1);
				string c2 = QuoteName(table2) + "." + QuoteName(column2);
				var r = string.Compare(c1, c2) < 0 ? (c1, c2) : (c2, c1);
				relations.Add(r);
				if (!joins.ContainsKey(table))
				{
					joins[table] = c1 + " = " + c2;
					GenerateJoin(table);
					joinedRelations.Add(r);
				}
			}

			// Follows this table's own foreign keys to their targets. It then follows, for each
			// other table, the first column of that table referencing this one.
			void GenerateJoin(string tableName)
			{
				foreach (var c in schema[tableName].Where(c => c.ForeignTable != null))
				{
					AddRelation(c.ForeignTable, tableName, c.ColumnName, c.ForeignTable, ID_NAME);
				}
				foreach (var kvp in schema)
				{
					var c = kvp.Value.FirstOrDefault(col => col.ForeignTable == tableName);
					if (c == null)
						continue;

					AddRelation(kvp.Key, tableName, ID_NAME, kvp.Key, c.ColumnName);
				}
			}

			// The root is entered first with no condition, so no relation can join it, and it is
			// removed before returning because it is the FROM table.
			joins.Add(rootName, null);
			GenerateJoin(rootName);
			relations.ExceptWith(joinedRelations);

			// Despite its name, this set holds the quoted columns of relations that were never
			// used as joins, and the filter below selects them.
			var ignoredColumns = new HashSet<string>(relations.SelectMany(r => new[] { r.table1, r.table2 }));

			// add columns from all tables/joins
			foreach (var table in joins)
			{
				// Value columns are always selected. Id and foreign-key columns are selected only
				// when they belong to such an unused relation.
				foreach (var col in schema[table.Key].Where(col =>
				{
					if (col.EnumType.HasValue && (int)col.EnumType.Value >= FIRST_VALUE_TYPE)
						return true;

					return ignoredColumns.Contains(QuoteName(table.Key) + "." + QuoteName(col.ColumnName));
				}))
				{
					columns.Add(new JoinData.Column(table.Key, col.ColumnName, null, includeAll, requireAll));
				}
			}

			joins.Remove(rootName);

			return new JoinData(rootName, distinct, joins.Select(kvp => (kvp.Key, kvp.Value)).ToList(), columns);
		}
		
		/// <summary>
		/// Produces a tab-indented select item, wrapped in cast(... as ...) when Cast is set and
		/// followed by a quoted alias when Alias is set.
		/// </summary>
		internal static string FormatSelectColumn(JoinData.Column c)
		{
			string name = string.IsNullOrWhiteSpace(c.Cast) ? c.SafeName : "cast(" + c.SafeName + " as " + c.Cast + ")";
			string alias = string.IsNullOrWhiteSpace(c.Alias) ? "" : " as " + QuoteName(c.Alias);
			return "\t" + name + alias;
		}

		/// <summary>
		/// Builds "select [distinct]", the included columns one per line, "from" the root, one left
		/// join per entry in Joins, and a where clause that filters out rows where any Required
		/// column is null or empty.
		/// </summary>
		public static string CreateJoin(JoinData joinData)
		{
			string cr = Environment.NewLine;

			var selectList = Utilities.Strings.Join(joinData.Columns.Where(c => c.Include).Select(c => FormatSelectColumn(c)), "," + cr);

			// Without joins nothing is appended, so the from clause ends the query unless there is
			// a where clause.
			string maybeJoins = joinData.Joins.Count > 0 ?
				cr + Utilities.Strings.Join(joinData.Joins.Select(
					j => "\tleft join " + QuoteName(j.table) + " on " + j.condition), cr) : "";

			var reqs = joinData.Columns.Where(c => c.Required).ToList();
			string distinct = joinData.Distinct ? " distinct" : "";
			var wherePart = reqs.Count > 0 ? cr +
										  "where " + Utilities.Strings.Join(reqs.Select(r =>
											  r.SafeName + " is not null and " + r.SafeName + " <> \"\""), " and ")
										: "";
			string sql =
				$"select{distinct}{cr}{selectList}{cr}from {QuoteName(joinData.RootName)}{maybeJoins}{wherePart}";
			return sql;
		}

		/// <summary>
		/// Uses GetJoinData's defaults: not distinct, all columns included, none required.
		/// </summary>
		public static string CreateJoin(ISpecificDatabase actualDatabase, string rootName, UniversalType type)
		{
			var joinData = GetJoinData(actualDatabase, rootName, type);

			return CreateJoin(joinData);
		}

		public static string CreateJoin(DatabaseElement<HorizontalDatabaseItem> databaseElement)
		{
			return CreateJoin(databaseElement.DatabaseItem.Database, databaseElement.ItemName,
				databaseElement.UniversalType);
		}

		public static JoinData GetJoinData(DatabaseElement<HorizontalDatabaseItem> databaseElement,
			bool distinct = false, bool includeAll = true, bool requireAll = false)
		{
			return GetJoinData(databaseElement.DatabaseItem.Database, databaseElement.ItemName,
				databaseElement.UniversalType, distinct, includeAll, requireAll);
		}

		/// <summary>
		/// Writes one sample of the type. A list gets a single item. A tree gets a value and a
		/// children array holding one object with only a value, so the sample goes one level deep.
		/// </summary>
		private void Write(UniversalType type, JSONItemWriter writer)
		{
			type.Switch(
				simple =>
				{
					simple.Switch(
						() => { writer.Value((int)DataType.String); },
						() => { writer.Value((int)DataType.Number); },
						() => { writer.Value((int)DataType.Boolean); }
						);
				},
				list =>
				{
					writer.StartArray();
					Write(list.ItemType, writer);
					writer.EndArray();
				},
				obj =>
				{
					writer.StartObject();
					foreach (var member in obj.Members)
					{
						writer.PropertyName(member.Name);
						Write(member.Type, writer);
					}

					writer.EndObject();
				},
				tree =>
				{
					writer.StartObject();
					writer.PropertyName("value");
					Write(tree.ItemType, writer);
					writer.PropertyName("children");
					writer.StartArray();
					writer.StartObject();
					writer.PropertyName("value");
					Write(tree.ItemType, writer);
					writer.EndObject();
					writer.EndArray();
					writer.EndObject();
				}
				);
		}

		/// <summary>
		/// Wraps in single quotes and doubles any embedded single quote.
		/// </summary>
		public string EscapeAndQuote(string value)
		{
			return "'" + value.Replace("'", "''") + "'";
		}
		/// <summary>
		/// Nothing to release, since the instance holds no connection.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// This and every member below throw NotSupportedException; the generator only collects
		/// schema through InsertBlankRow and Update.
		/// </summary>
		public void DropTable(string tableName)
		{
			throw new NotSupportedException();
		}

		public void CreateTable(string tableName, IEnumerable<CreateTableColumnInfo> columns)
		{
			throw new NotSupportedException();
		}

		public object[] Select(string table, long idValue, string[] columns)
		{
			throw new NotSupportedException();
		}

		public ICountable<object> GetColumn(string tableName, string columnName, ICountable<INamedPair<string>> conditions)
		{
			throw new NotSupportedException();
		}

		public string FromSimpleType(UniversalSimpleType universalSimpleType)
		{
			throw new NotSupportedException();
		}

		public DbTransaction BeginTransaction(string tableName)
		{
			throw new NotSupportedException();
		}

		public T UseCommand<T>(string sql, DbTransaction transaction, Func<DbCommand, T> run)
		{
			throw new NotSupportedException();
		}

		public int ExecuteSchema(string sql, DbTransaction transaction)
		{
			throw new NotSupportedException();
		}

		public int ExecuteNonQuery(string sql, DbTransaction transaction)
		{
			throw new NotSupportedException();
		}

		public object ExecuteScalar(string sql, DbTransaction transaction)
		{
			throw new NotSupportedException();
		}

		public DbDataReader ExecuteReader(string sql, DbTransaction transaction)
		{
			throw new NotSupportedException();
		}



		public bool Contains(object item)
		{
			throw new NotSupportedException();
		}

		public IImmutableCollection<string> ToImmutable()
		{
			throw new NotSupportedException();
		}

		public IEnumerator<string> GetEnumerator()
		{
			throw new NotSupportedException();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			throw new NotSupportedException();
		}
		public string PrimaryKey(string tableName)
		{
			throw new NotSupportedException();
		}

		public IReadOnlyList<string> GetColumnNames(string tableName)
		{
			throw new NotSupportedException();
		}

		public IReadOnlyList<(Type type, string name)> GetColumns(string sql)
		{
			throw new NotSupportedException();
		}
		public void Save()
		{
			throw new NotSupportedException();
		}

		public void ClearTable(string name)
		{
			throw new NotSupportedException();
		}

		public void UpdateCommand(string table, long rowId, IEnumerable<INamedPair<object>> data)
		{
			throw new NotSupportedException();
		}

		public void Reset(string table, Action action)
		{
			throw new NotSupportedException();
		}

		public DbTransaction BeginResetTransaction(string table)
		{
			throw new NotSupportedException();
		}

		public bool Remove(string table, long rowId)
		{
			throw new NotSupportedException();
		}

		public long Insert(string tableName, IEnumerable<INamedPair<string>> data)
		{
			throw new NotSupportedException();
		}

		public void InsertMany(string table, InsertMode insertMode, IReadOnlyCollection<IEnumerable<INamedPair<string>>> rows, IProgressOperation progressOperation)
		{
			throw new NotSupportedException();
		}

		public object ExecuteReadonlyScalar(string sql)
		{
			throw new NotSupportedException();
		}

		public DbDataReader ExecuteReadonlyReader(string sql)
		{
			throw new NotSupportedException();
		}
		
		public long InsertCommand(string table, IEnumerable<INamedPair<object>> data)
		{
			throw new NotSupportedException();
		}

		public object[] Select(string table, long idValue)
		{
			throw new NotSupportedException();
		}

		public ICountable<long> GetRowIDs(string table, ICountable<INamedPair<string>> conditions)
		{
			throw new NotSupportedException();
		}

		public int PrimaryKeyIndex(string tableName)
		{
			throw new NotSupportedException();
		}

		public int ExecuteReadonlyNonQuery(string sql)
		{
			throw new NotSupportedException();
		}

		public DbTransaction BeginTransaction()
		{
			throw new NotSupportedException();
		}
	}
}
