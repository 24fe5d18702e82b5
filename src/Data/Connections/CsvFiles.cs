/*
 * Turns rows into CSV text and back. The writer formats each value and quotes it when needed. The
 * reader walks the input one character at a time through a small quoted/unquoted state machine,
 * splitting fields on Delimiter and rows on line breaks. Both take Delimiter, Quote and
 * SpecialChars from their shared base, and every value read back is a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Utilities;

namespace CefSharpScraper.Data.Connections
{
    /// <summary>
    /// Writes rows to a CSV file; a field holding the delimiter, the quote or a line break is quoted.
    /// </summary>
    public class CsvFileWriter : CsvFileCommon, ITableTarget
    {
        private readonly StreamWriter Writer;

        public CsvFileWriter(string path)
        {
            // The false argument overwrites an existing file; the true argument makes the encoding
            // write a byte order mark at the start.
            Writer = new StreamWriter(path, false, new UTF8Encoding(true));
        }

        private string Format(object value)
        {
            // Null and DBNull both become an empty field; other values use the invariant culture,
            // so a number keeps a dot as its decimal separator on any machine.
            var text = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (text.IndexOfAny(SpecialChars) < 0) return text;
            var quote = Quote.ToString();
            // Quotes inside the text are doubled before it is wrapped: with the double quote as
            // Quote, a"b is written as "a""b".
            return quote + text.Replace(quote, quote + quote) + quote;
        }

        public void WriteRow(ICountable<object> columns)
        {
            Writer.Write(string.Join(Delimiter.ToString(), columns.Select(Format)));
            // Every row ends with CR LF, whatever the platform's own line ending is.
            Writer.Write("\r\n");
        }

        public void Dispose() => Writer.Dispose();
    }

    /// <summary>
    /// Reads rows from a CSV file. A quoted field may hold the delimiter, doubled quotes and line
    /// breaks; an empty line is handled as EmptyLineBehavior says.
    /// </summary>
    public class CsvFileReader : CsvFileCommon, ITableSource
    {
        private readonly TextReader Reader;
        public EmptyLineBehavior EmptyLineBehavior { get; set; }

        public CsvFileReader(string path, EmptyLineBehavior emptyLineBehavior = EmptyLineBehavior.NoColumns)
            : this(new StreamReader(path, Encoding.UTF8, true), emptyLineBehavior) { }

        public CsvFileReader(TextReader reader, EmptyLineBehavior emptyLineBehavior = EmptyLineBehavior.NoColumns)
        {
            Reader = reader;
            EmptyLineBehavior = emptyLineBehavior;
        }

        public bool ReadRow(out ICountable<object> result)
        {
            while (true)
            {
                // The result is reset on each pass so that the end of input after ignored lines
                // gives null.
                result = null;
                if (Reader.Peek() < 0) return false;
                if (Reader.Peek() == '\r' || Reader.Peek() == '\n')
                {
                    SkipLineBreak();
                    switch (EmptyLineBehavior)
                    {
                        case EmptyLineBehavior.NoColumns: result = Countable.Empty<object>(); return true;
                        case EmptyLineBehavior.EmptyColumn: result = Countable.Unit<object>(""); return true;
                        case EmptyLineBehavior.Ignore: continue;
                        // Any other behavior value ends reading as if the input were over.
                        default: return false;
                    }
                }
                result = ReadFields().ToCountable();
                return true;
            }
        }

        private void SkipLineBreak()
        {
            // One break is consumed, whether it is CR LF, a lone CR or a lone LF.
            if (Reader.Read() == '\r' && Reader.Peek() == '\n') Reader.Read();
        }

        private IEnumerable<object> ReadFields()
        {
            var fields = new List<object>();
            var field = new StringBuilder();
            var quoted = false;
            while (true)
            {
                var c = Reader.Peek();
                if (quoted)
                {
                    Reader.Read();
                    // Input that ends inside quotes ends the field with the text read so far.
                    if (c < 0) break;
                    if (c == Quote)
                    {
                        // Two quotes in a row inside quotes give one literal quote; a single quote
                        // closes quoting, and any characters after it are still added to the same
                        // field.
                        if (Reader.Peek() == Quote) field.Append((char)Reader.Read());
                        else quoted = false;
                    }
                    else field.Append((char)c);
                }
                else if (c < 0 || c == '\r' || c == '\n')
                {
                    if (c >= 0) SkipLineBreak();
                    break;
                }
                else
                {
                    Reader.Read();
                    // A quote opens quoting only as the first character of a field and is kept as
                    // text elsewhere. With comma and double quote, a,"b,c" gives the two fields a
                    // and b,c.
                    if (c == Delimiter)
                    {
                        fields.Add(field.ToString());
                        field.Clear();
                    }
                    else if (c == Quote && field.Length == 0) quoted = true;
                    else field.Append((char)c);
                }
            }
            // The last field is added even when it is empty, so a row holds one field more than it
            // has delimiters, and a line ending in a delimiter gives a trailing empty field.
            fields.Add(field.ToString());
            return fields;
        }

        public void Dispose() => Reader.Dispose();
    }
}
