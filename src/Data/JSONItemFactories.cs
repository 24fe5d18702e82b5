/*
 * Maps a JSON-shaped value tree onto SQL tables: each object becomes a row in a table named by its
 * path of member names, and scalar members become columns of that row. HorizontalJSONItemFactory
 * works in one of two modes fixed at construction. Writing inserts a blank row per object,
 * collects SQL literals in a HorizontalJSONObjectWriter and flushes them in EndObject; reading
 * locates rows by id and fetches columns on demand. Rows are linked either by an id column in the
 * parent row, for object members, or by a column in the child row named after the parent table,
 * for list items, which GetIDs follows to enumerate array members.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using TreeLanguage.Core.Cache;
using Utilities;
using TreeLanguage;
namespace CefSharpScraper.Data {
	public class HorizontalJSONItemFactory : JSONItemFactory {
		/// <summary>
		/// Selects insert-and-collect behaviour over lookup behaviour for object, array and value
		/// calls.
		/// </summary>
		private readonly bool Write;
		internal readonly ISpecificDatabase Database;
		public HorizontalJSONItemFactory(ISpecificDatabase database, bool write) {
			Database = database;
			Write = write;
		}
		/// <summary>
		/// Builds the table name for objects under this member: an object member gives its parent's
		/// table, a '.', and the member name, while a root gives just its name. Example: root
		/// 'items' gives 'items', and member 'author' of those objects gives 'items.author'. A
		/// member named 'children' whose parent container has a list type gets only the parent's
		/// table name.
		/// </summary>
		public string GetPath(JSONNamedMember namedMember) {
			var builder = new StringBuilder();
			bool isDiscriminator = (namedMember.Name == "children" && namedMember.ParentContainer.Type.Kind == UniversalTypeKind.List);
			if (namedMember.Kind == JSONItemKind.ObjectMember) {
				builder.Append(((HorizontalJSONObject)namedMember.ParentContainer).RowInfo.TableName);
				if (!isDiscriminator) builder.Append(MemberSeparator);
			}
			if (!isDiscriminator) builder.Append(namedMember.Name);
			return builder.ToString();
		}
		/// <summary>
		/// Walks up through list levels, from an array member to its array and on to that array's
		/// own member, until the kind carries the RootOrObjectMember flag; nested lists therefore
		/// use the table and links of that named member.
		/// </summary>
		public JSONNamedMember ClosestNamedMember(JSONMember member) {
			if (member.Kind.HasFlag(JSONItemKind.RootOrObjectMember)) return (JSONNamedMember)member;
			return ClosestNamedMember(member.ParentContainer.ParentMember);
		}
		/// <summary>
		/// Takes the list's item type: an object or tree type is returned as is, a nested list is
		/// searched recursively, and any other type gives no value.
		/// </summary>
		private static IMaybe<UniversalType> ClosestObjectType(UniversalListType listType) {
			return Maybe
				.Just(listType.ItemType)
				.Switch(
				type => Maybe.WhenAs<UniversalObjectType>(type),
				type => Maybe.WhenAs<UniversalTreeType>(type),
				type => Maybe.WhenAs<UniversalListType>(type).And(ClosestObjectType)
				);
		}
		/// <summary>
		/// Wrapping the type in a list lets the same search accept an object or tree type directly,
		/// or lists nesting down to one; a list of scalars fails.
		/// </summary>
		public static bool HasValidType(UniversalType type) {
			return ClosestObjectType(new UniversalListType(type)).HasValue;
		}
		public override JSONObject CreateObject(UniversalObjectType type, JSONMember parent) {
			var namedParent = ClosestNamedMember(parent);
			var path = GetPath(namedParent);
			// The blank row is inserted first so its id exists before any member value is written,
			// then the link to the parent is recorded according to how this object is reached.
			if (Write) {
				var id = Database.InsertBlankRow(path);
				var result = new HorizontalJSONObjectWriter(this, type, parent, new HorizontalRowInfo(path, id));
				switch (parent.Kind) {
					// Object member: the new id is queued as the value of the parent row's column
					// named after the member and is written when the parent ends.
					case JSONItemKind.ObjectMember:
						((HorizontalJSONObjectWriter)((JSONObjectMember)namedParent).ParentContainer).Values[namedParent.Name] = id.ToString();
						break;
					// List item under an object member: the new row gets the parent row's id in a
					// column named after the parent table, which GetIDs later filters on; lists
					// under the root and the root itself get no link.
					case JSONItemKind.List:
						if (namedParent.Kind == JSONItemKind.ObjectMember) {
							var parentObject = (HorizontalJSONObject)((JSONObjectMember)namedParent).ParentContainer;
							var tableName = parentObject.RowInfo.TableName;
							Database.Update(path, id, NamedPair.Create(tableName, parentObject.RowInfo.Id.ToString()));
						}
						break;
					case JSONItemKind.Root:
						break;
					default:
						throw new NotSupportedException();
				}
				return result;
			}
			long resultId;
			// Reading follows the same links backwards: the parent row's id column, the id GetIDs
			// gave the array member, or for the root the last id GetRowIDs returns for the table.
			switch (parent.Kind) {
				case JSONItemKind.ObjectMember: {
						var parentObject = (HorizontalJSONObject)((JSONObjectMember)namedParent).ParentContainer;
						resultId = (long)Database.Select(parentObject.RowInfo.TableName, parentObject.RowInfo.Id, namedParent.Name);
					}
					break;
				case JSONItemKind.List:
					resultId = ((HorizontalJSONArrayMemberReader)parent).Id;
					break;
				case JSONItemKind.Root:
					var rowids = Database.GetRowIDs(path, Countable.Empty<INamedPair<string>>());
					// An empty root table has no object to read, so reading stops here.
					if (rowids.Count == 0) throw new Exception($"Table '{path}' does not contain any data.");
					resultId = rowids[rowids.Count - 1];
					break;
				default:
					throw new NotSupportedException();
			}
			return new HorizontalJSONObject(this, type, parent, new HorizontalRowInfo(path, resultId));
		}
		public override JSONArray CreateArray(UniversalListType type, JSONMember parent) {
			// Reading arrays uses the database reader so members come from stored rows; writing
			// uses the base array.
			if (!Write) return new HorizontalJSONArrayReader(this, type, parent);
			return base.CreateArray(type, parent);
		}
		public override void EndObject(JSONObject jsonObject) {
			// All columns collected for the object go out in one Update; an object with no values
			// keeps its blank row untouched.
			if (Write) {
				var obj = (HorizontalJSONObjectWriter)jsonObject;
				if (obj.Values.Count > 0) Database.Update(obj.RowInfo.TableName, obj.RowInfo.Id, NamedPair.AsStringDictionary(obj.Values));
			}
		}
		public override JSONRoot CreateRoot(UniversalType type, string name) {
			if (!HasValidType(type)) throw new InvalidOperationException("Root type must be a list that contains objects.");
			return base.CreateRoot(type, name);
		}
		/// <summary>
		/// Gives the row ids, or the placeholder -1, that become the array's members.
		/// </summary>
		internal ILinkedList<long> GetIDs(HorizontalJSONArrayReader array) {
			if (array.Type.ItemType.Kind == UniversalTypeKind.MemberObject || array.Type.ItemType.Kind == UniversalTypeKind.List) {
				var named = ClosestNamedMember(array.ParentMember);
				var path = GetPath(named);
				var whereList = new List<INamedPair<string>>();
				// Under an object member, only rows whose column named after the parent table
				// holds the parent row id belong to this array, matching the link CreateObject
				// writes.
				if (named.Kind == JSONItemKind.ObjectMember) {
					var parentObject = (HorizontalJSONObject)((JSONObjectMember)named).ParentContainer;
					whereList.Add(NamedPair.Create(parentObject.RowInfo.TableName, parentObject.RowInfo.Id.ToString()));
				} else if (array.Type.ItemType.Kind == UniversalTypeKind.List) {
					whereList.Add(NamedPair.Create(path, null as string));
				}
				return Database.GetRowIDs(path, Countable.AsCountable(whereList)).AsLinkedList(0);
			} else if (array.Type.ItemType.Kind == UniversalTypeKind.Tree) {
				return LinkedList.Unit(-1L);
			} else {
				var namedParent = (JSONObjectMember)ClosestNamedMember(array.ParentMember);
				var parentObject = (HorizontalJSONObject)namedParent.ParentContainer;
				var value = Database.Select(parentObject.RowInfo.TableName, parentObject.RowInfo.Id, namedParent.Name);
				return value == null || value == DBNull.Value ? LinkedList.Empty<long>() : LinkedList.Unit(-1L);
			}
		}
		/// <summary>
		/// The value goes into the closest object writer under the named member's column; the first
		/// value set for a column is kept and later ones are ignored, and read mode does nothing.
		/// </summary>
		private void SetMemberValue(JSONMember member, string value) {
			if (Write) {
				var obase = ClosestNamedMember(member);
				if (obase.Kind == JSONItemKind.Root) throw new InvalidOperationException("Cannot write to Root.");
				var omember = (JSONObjectMember)obase;
				var obj = (HorizontalJSONObjectWriter)omember.ParentContainer;
				if (!obj.Values.ContainsKey(omember.Name)) obj.Values[omember.Name] = value;
			}
		}
		/// <summary>
		/// Reads the column named after the closest named member from the parent object's row; the
		/// root has no row, so it throws.
		/// </summary>
		private object ReadMemberValue(JSONMember member) {
			var obase = ClosestNamedMember(member);
			if (obase.Kind == JSONItemKind.Root) throw new NotSupportedException();
			var omember = (JSONObjectMember)obase;
			var obj = (HorizontalJSONObject)omember.ParentContainer;
			return Database.Select(obj.RowInfo.TableName, obj.RowInfo.Id, omember.Name);
		}
		public override void WriteValue(JSONMember member, string value) {
			// The database escapes and quotes strings, so every entry in Values is SQL literal
			// text.
			SetMemberValue(member, Database.EscapeAndQuote(value));
		}
		public override void WriteValue(JSONMember member, double value) {
			// The invariant culture keeps '.' as the decimal separator of the SQL literal.
			SetMemberValue(member, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
		public override void WriteValue(JSONMember member, bool value) {
			// Booleans are stored as the literals 1 and 0.
			SetMemberValue(member, value ? "1" : "0");
		}
		public override void WriteNull(JSONMember member) {
			// The bare SQL keyword, so the column is written as a real null rather than text.
			SetMemberValue(member, "NULL");
		}
		public override string ReadString(JSONMember member) {
			return DataConverter.ToString(ReadMemberValue(member));
		}
		public override double ReadNumber(JSONMember member) {
			return DataConverter.ToDouble(ReadMemberValue(member));
		}
		public override bool ReadBoolean(JSONMember member) {
			return DataConverter.ToBoolean(ReadMemberValue(member));
		}
		private static readonly char MemberSeparator = '.';
	}
	/// <summary>
	/// Identifies the row that backs an object: the table path from GetPath plus the row id.
	/// </summary>
	public struct HorizontalRowInfo {
		public readonly string TableName;
		public readonly long Id;
		public HorizontalRowInfo(string tableName, long id) {
			TableName = tableName;
			Id = id;
		}
	}
	public class HorizontalJSONObject : JSONObject {
		public readonly HorizontalRowInfo RowInfo;
		public new HorizontalJSONItemFactory Factory => (HorizontalJSONItemFactory)base.Factory;
		public HorizontalJSONObject(HorizontalJSONItemFactory factory, UniversalObjectType type, JSONMember parent, HorizontalRowInfo rowInfo)
			: base(factory, type, parent) {
			RowInfo = rowInfo;
		}
	}
	public class HorizontalJSONObjectWriter : HorizontalJSONObject {
		/// <summary>
		/// Maps column name to SQL literal text, filled by value writes and child object ids and
		/// flushed by EndObject.
		/// </summary>
		public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
		public HorizontalJSONObjectWriter(HorizontalJSONItemFactory factory, UniversalObjectType type, JSONMember parent, HorizontalRowInfo rowInfo)
			: base(factory, type, parent, rowInfo) { }
	}
	public class HorizontalJSONArrayReader : JSONArray {
		public new HorizontalJSONItemFactory Factory => (HorizontalJSONItemFactory)base.Factory;
		/// <summary>
		/// Recomputed on each access, so reading Members again queries the database again for
		/// object, list and scalar items.
		/// </summary>
		public override ILinkedList<JSONArrayMember> Members => GetMembers();
		public HorizontalJSONArrayReader(HorizontalJSONItemFactory factory, UniversalListType type, JSONMember parent) : base(factory, type, parent) { }
		private ILinkedList<JSONArrayMember> GetMembers() {
			return Factory.GetIDs(this).Select(id => new HorizontalJSONArrayMemberReader(Factory, Type.ItemType, this, id));
		}
	}
	public class HorizontalJSONArrayMemberReader : JSONArrayMember {
		/// <summary>
		/// A row id in the item objects' table, or -1 for tree and scalar members, which have no
		/// row of their own.
		/// </summary>
		public readonly long Id;
		public HorizontalJSONArrayMemberReader(HorizontalJSONItemFactory factory, UniversalType type, JSONArray parent, long id) : base(factory, type, parent) {
			Id = id;
		}
	}
}
