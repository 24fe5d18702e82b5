/*
 * Describes one column for SqliteDatabase.CreateTable: its name, the SQL type text placed after
 * it, and whether it joins the table's single index.
 */
namespace CefSharpScraper.Data
{
    public class CreateTableColumnInfo
    {
        public readonly string ColumnName;
        public readonly string DataType;
        public readonly bool MakeIndex;

        public CreateTableColumnInfo(string columnName, string dataType, bool makeIndex = false)
        {
            this.ColumnName = columnName;
            this.DataType = dataType;
            this.MakeIndex = makeIndex;
        }
    }
}
