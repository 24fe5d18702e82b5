using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using CefSharpScraper.Data;
using CefSharpScraper.Lambda;
using TreeLanguage;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    /// <summary>
    /// An input item that executes an SQL query and returns the results as json.
    /// </summary>
    public class QueryInputItem : IUniversalFunctionItem, INamed
    {
        /// <summary>
        /// Gets the name of this item.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the type of the results of this SQL query item.
        /// </summary>
        public ParameterizedUniversalType UniversalType { get; }

        public readonly UniversalObjectType ItemType;
        public readonly SampleParameterizedQuery Query;

        /// <summary>
        /// Instantiates a new instance of the QueryInputItem class.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="universalType">The universal type of the resulting data.</param>
        /// <param name="query">The query to execute.</param>
        public QueryInputItem(string name, ParameterizedUniversalType universalType, SampleParameterizedQuery query)
        {
            this.Name = name;
            this.UniversalType = universalType;
            this.Query = query;

            // Rows are read as a list of objects, so any other result type is refused at
            // construction.
            if (!(universalType.ResultType is UniversalListType listType))
                throw new ArgumentException("Type must be a list.");

            if (listType.ItemType is UniversalObjectType == false)
                throw new ArgumentException("Type must be a list of objoects.");

            this.ItemType = (UniversalObjectType)listType.ItemType;
        }

        public static bool HaveNoParametersAndSameContent(QueryInputItem a, QueryInputItem b)
        {
            // Items with parameters never count as equal, even when their templates are identical.
            if (a.UniversalType.Parameters.Count > 0 || b.UniversalType.Parameters.Count > 0) return false;
            // Templates are compared after trimming, and two null templates count as equal.
            if (a.Query.Template?.Trim() != b.Query.Template?.Trim()) return false;
            if (a.UniversalType.ResultType.IsSameAs(b.UniversalType.ResultType, false) == false) return false;
            return true;
        }

        private static UniversalSimpleType GetSimpleType(string typeName)
        {
            // Only INTEGER and NUMERIC map to numbers. Every other column type, including REAL, is
            // typed as a string.
            switch (typeName)
            {
                case "INTEGER":
                case "NUMERIC":
                    return UniversalSimpleType.Number;
                default:
                    return UniversalSimpleType.String;
            }
        }

        private static ParameterizedUniversalType ProduceUniversalType(ISpecificDatabase database, ParameterizedQuery query)
        {
            // Wrapping the query with limit 0 reads the column names and types without fetching
            // rows. The sample argument values are substituted first so the SQL is valid.
            using (var reader = database.ExecuteReader(null, "select * from (" + query.ProduceQuery(database) + ") limit 0"))
            {
                return new ParameterizedUniversalType(
                    new UniversalListType(new UniversalObjectType(Enumerable.Range(0, reader.FieldCount)
                        .Select(i => new UniversalObjectMember(reader.GetName(i), GetSimpleType(reader.GetDataTypeName(i))))
                        .ToCountable())),

                    query.Arguments.SelectLazy(arg => NamedPair.Create(arg.Name, arg.Type)).ToCountable());
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="QueryInputItem"/> class and loads the data 
        /// type from the database.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="database">The database connection to use in loading the data type.</param>
        /// <param name="query">The query to execute.</param>
        public static QueryInputItem Create(string name, ISpecificDatabase database, SampleParameterizedQuery query)
        {
            var universalType = ProduceUniversalType(database, query);
            return new QueryInputItem(name, universalType, query);
        }

        /// <summary>
        /// Creates a default version of a <see cref="QueryInputItem"/> by executing the test
        /// SQL query on the given database.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="database">The database connection to use in loading the data type.</param>
        public static QueryInputItem CreateDefault(string name, ISpecificDatabase database)
        {
            // The default returns one string column named sample.
            return Create(name, database, new SampleParameterizedQuery("select \"sample\" as `sample`", Countable.Empty<SampleQueryArgument>()));
        }

        public IErrorMonad<IUniversalDataReader> CreateReader(IContext _context, ICountable<ILambdaValue> arguments)
        {
            // This cast throws unless the context is a scraper context, because the project
            // database is needed.
            var context = (IScraperContext)_context;
            var database = context.Project.SpecificDatabase;
            // The arguments must be literal values in the same order as Query.Arguments, or
            // ReplaceValues throws.
            var queryString = this.Query.ReplaceValues(Countable.Cast<ILiteralValue>(arguments)).ProduceQuery(database);

            var data = new List<object[]>();

            try
            {
                using (var reader = database.ExecuteReader(null, queryString))
                {
                    while (reader.Read())
                    {
                        // Only as many columns as the type has members are read, so a query that
                        // now returns fewer columns fails on GetValue.
                        var array = new object[this.ItemType.Members.Count];
                        for (int i = 0; i < this.ItemType.Members.Count; i++)
                        {
                            // Rows are all copied before the JSON tree is built, so the reader is
                            // closed before any data is consumed.
                            array[i] = reader.GetValue(i);
                        }
                        data.Add(array);
                    }
                }

                var root = new ExpJSONRoot(JSONItemFactory.Default, this.UniversalType.ResultType, this.Name);

                root.ExpStartArray(jsonArray =>
                {
                    jsonArray.ExpMembers(LinkedList.Range(0, data.Count), (index, arrayMember) =>
                    {
                        arrayMember.ExpStartObject(jsonObject =>
                        {
                            jsonObject.ExpPropertyName(objMember =>
                            {
                                // The conversions are deferred and run only for the kind the
                                // consumer asks for.
                                objMember.ExpReadString(() => DataConverter.ToString(ReadProperty(data[index], objMember)));
                                objMember.ExpReadNumber(() => DataConverter.ToDouble(ReadProperty(data[index], objMember)));
                                objMember.ExpReadBoolean(() => DataConverter.ToBoolean(ReadProperty(data[index], objMember)));
                            });
                        });
                    });
                });

                return ErrorMonad.Unit<JSONItemReader>(new JSONItemReader(root));
            }
            catch (DbException error)
            {
                // Only database exceptions become errors. Other failures propagate.
                return ErrorMonad.Error<IUniversalDataReader>(error);
            }
        }

        private object ReadProperty(object[] data, JSONMember member)
        {
            if (member is JSONObjectMember objectMember)
            {
                // Members are found by name, and a name missing from MemberIndexes throws.
                int index = this.ItemType.MemberIndexes[objectMember.Name];
                return data[index];
            }
            else
            {
                throw new NotSupportedException("Can only read object members.");
            }
        }
    }
}
