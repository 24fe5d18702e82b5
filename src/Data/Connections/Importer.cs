/*
 * Loads rows from a table source into an existing table in one transaction, by running a
 * parameterised insert that names no columns. CsvFileCommon holds the delimiter, quote and
 * line-break characters in one array, which the delimiter and quote properties read and write.
 */
using System;
using System.Data;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Data.Connections
{
    public class Importer
    {
        public static void ImportData(ISpecificDatabase database, string tableName, bool skipFirstRow,
            bool firstColumnIsId, ITableSource source)
        {
            database.PerformTransaction(tableName, t =>
            {
                var quotedName = "`" + tableName?.Replace("`", "``") + "`";
                var columns = database.GetColumnNames(quotedName);
                var sql = "insert into " + quotedName + " values (" +
                    Strings.Join(Enumerable.Range(0, columns.Count).Select(i => string.Format("@{0}", i)), ",")
                    + ")";
                // When skipFirstRow is set, the first row is read and thrown away. If the source
                // has no rows at all, the method returns before inserting anything.
                if (skipFirstRow && !source.ReadRow(out ICountable<object> _)) return;
                while (source.ReadRow(out ICountable<object> row))
                {
                    database.UseCommand(sql, t, command =>
                    {
                        // When firstColumnIsId is false, parameter 0, the first column, is set to
                        // null, and source value i is bound to parameter i+1. Values the row is
                        // too short to supply, and null values, are sent as DBNull.
                        if (!firstColumnIsId)
                            command.AddParameter("0", DBNull.Value);
                        for (int i = 0; i < columns.Count; i++)
                            command.AddParameter(string.Format("{0}", firstColumnIsId ? i : i + 1),
                                row.Count > i && row[i] != null ? row[i] : DBNull.Value);
                        command.ExecuteNonQuery();
                    });
                }
            });
        }
    }

    public abstract class CsvFileCommon
    {
        private const int DelimiterIndex = 0;
        private const int QuoteIndex = 1;

        public char Delimiter { get { return SpecialChars[DelimiterIndex]; } set { SpecialChars[DelimiterIndex] = value; } }
        public char Quote { get { return SpecialChars[QuoteIndex]; } set { SpecialChars[QuoteIndex] = value; } }
        /// <summary>
        /// Slot 0 is the delimiter and slot 1 is the quote, so setting either property changes what
        /// this array holds.
        /// </summary>
        protected char[] SpecialChars = new char[] { ',', '"', '\r', '\n' };
    }
}
