using System.Collections.Generic;

namespace CefSharpScraper.Data
{
    /// <summary>
    /// What a join query over the tables of a database item selects: the root table, the tables
    /// left-joined to it with their conditions, and the columns.
    /// </summary>
    public class JoinData
    {
        public class Column
        {
            public string Table { get; }
            public string ColumnName { get; }
            public string Alias { get; set; }
            /// <summary>
            /// The SQL type the column is cast to; blank for none.
            /// </summary>
            public string Cast { get; set; }
            public bool Include { get; set; }
            /// <summary>
            /// Rows whose value in this column is null or empty are left out.
            /// </summary>
            public bool Required { get; set; }

            public Column(string table, string column, string alias, bool include, bool required)
            {
                Table = table;
                ColumnName = column;
                Alias = alias;
                Include = include;
                Required = required;
            }

            [System.ComponentModel.Browsable(false)]
            public string SafeName => "`" + Table.Replace("`", "``") + "`.`" + ColumnName.Replace("`", "``") + "`";
        }

        public readonly string RootName;
        public bool Distinct { get; set; }
        public readonly IReadOnlyList<(string table, string condition)> Joins;
        public readonly IReadOnlyList<Column> Columns;

        public JoinData(string rootName, bool distinct, IReadOnlyList<(string table, string condition)> joins, IReadOnlyList<Column> columns)
        {
            RootName = rootName;
            Distinct = distinct;
            Joins = joins;
            Columns = columns;
        }
    }
}
