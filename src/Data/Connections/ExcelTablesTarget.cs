/*
 * Writes rows into Excel worksheets through EPPlus. ExcelTablesTarget keeps one workbook on a
 * newly created file and adds a worksheet for each table. ExcelTableTarget writes a single sheet
 * and stops writing after the first failed row. Both hand rows to ExcelSheetExporter, which can
 * turn strings into numbers, dates or booleans, widens columns to fit the text, and styles the
 * header row. The workbook is saved to the file only when the owning target is disposed.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Drawing;
using System.IO;
using Utilities;

namespace CefSharpScraper.Data.Connections
{
    public class ExcelTablesTarget : ITablesTarget
    {
        private readonly FileStream Stream;
        private readonly ExcelPackage Workbook;
        private readonly string FileName;
        private readonly bool HasHeader;
        private readonly bool FixedHeight;
        private readonly bool DetectType;
        private bool Disposed;

        public ExcelTablesTarget(string fileName, bool hasHeader, bool fixedHeight, bool detectType)
        {
            FileName = fileName;
            HasHeader = hasHeader;
            FixedHeight = fixedHeight;
            DetectType = detectType;
            // File.Create truncates any existing file at this path, and the stream stays open
            // until Dispose.
            Stream = File.Create(fileName);
            Workbook = new ExcelPackage(Stream);
        }

        public ITableTarget AddTable(string name)
        {
            return new ExcelSheetExporter(Workbook.Workbook.Worksheets.Add(name),
                HasHeader, FixedHeight, DetectType);
        }

        /// <summary>
        /// The save happens here, so the file holds no sheets until the target is disposed.
        /// Disposing the package before the stream lets the package finish with the stream before
        /// it closes. The Disposed flag makes later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Disposed == false)
            {
                Disposed = true;
                Workbook.Save();
                Workbook.Dispose();
                Stream.Dispose();
            }
        }
    }

    public class ExcelTableTarget : ITableTarget
    {
        private readonly FileStream Stream;
        private readonly ExcelPackage Workbook;
        private readonly ExcelSheetExporter SheetExporter;
        private readonly string FileName;
        private readonly bool HasHeader;
        private readonly bool FixedHeight;
        private readonly bool DetectDataType;
        private bool Disposed;
        /// <summary>
        /// Once set, later WriteRow calls return without writing, and Dispose skips saving the
        /// workbook.
        /// </summary>
        private bool HasError;

        public ExcelTableTarget(string fileName, string sheetName, bool hasHeader, bool fixedHeight, bool detectDataType)
        {
            FileName = fileName;
            HasHeader = hasHeader;
            FixedHeight = fixedHeight;
            DetectDataType = detectDataType;
            Stream = File.Create(fileName);
            Workbook = new ExcelPackage(Stream);
            SheetExporter = new ExcelSheetExporter(Workbook.Workbook.Worksheets.Add(sheetName),
                hasHeader, fixedHeight, detectDataType);
        }

        /// <summary>
        /// The exception is rethrown after HasError is set, so the caller still sees the first
        /// failure.
        /// </summary>
        public void WriteRow(ICountable<object> columns)
        {
            if (HasError) return;
            try
            {
                SheetExporter.WriteRow(columns);
            }
            catch
            {
                HasError = true;
                throw;
            }
        }

        public void Dispose()
        {
            if (Disposed == false)
            {
                Disposed = true;
                if (HasError == false)
                {
                    Workbook.Save();
                }
                SheetExporter.Dispose();
                Workbook.Dispose();
                Stream.Dispose();
            }
        }
    }

    public class ExcelSheetExporter : ITableTarget
    {
        /// <summary>
        /// Strings longer than this are cut to this many characters, which is Excel's limit on text
        /// in a cell.
        /// </summary>
        private const int MaxCellLength = 32767;
        private const int MinWidth = 5;
        private const int MaxWidth = 200;
        /// <summary>
        /// This is the zero point of OLE Automation dates. Strings that parse to an earlier time
        /// are not stored as dates.
        /// </summary>
        public static readonly DateTime BaseDate = new DateTime(1899, 12, 30);
        readonly ExcelWorksheet Worksheet;
        readonly bool HasHeader;
        readonly bool FixedHeight;
        readonly bool DetectType;
        /// <summary>
        /// Starts at 0 and is incremented before each row is written, so the first row goes to
        /// sheet row 1, the row styled as a header.
        /// </summary>
        int CurrentRow;
        internal static readonly System.Globalization.NumberStyles NumberStyle = System.Globalization.NumberStyles.Float;
        internal static readonly System.Globalization.CultureInfo ParseCulture = System.Globalization.CultureInfo.InvariantCulture;

        private class NumberFormats
        {
            public static string Date = "mm-dd-yy";
            public static string DateTime =
                "m/d/yy h:mm"
                ;
        }

        public ExcelSheetExporter(ExcelWorksheet worksheet, bool hasHeader, bool fixedHeight, bool detectType)
        {
            this.Worksheet = worksheet;
            HasHeader = hasHeader;
            this.FixedHeight = fixedHeight;
            DetectType = detectType;
            ApplyFormat();
        }

        /// <summary>
        /// This styles the whole of row 1 in advance, whatever ends up written to it.
        /// </summary>
        private void ApplyFormat()
        {
            if (HasHeader)
            {
                var row = Worksheet.Row(1);
                row.Style.Fill.PatternType = ExcelFillStyle.Solid;
                row.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(237, 125, 49));
                row.Style.Font.Color.SetColor(Color.White);
            }
        }

        /// <summary>
        /// Returns the length of the longest line, but never less than MinWidth or more than
        /// MaxWidth. For example, "ab\nabcdefgh" gives 8, and an empty string gives 5. The scan
        /// stops as soon as a line reaches MaxWidth.
        /// </summary>
        private static int GetTextWidth(string text)
        {
            int max = MinWidth;
            using (var reader = new StringReader(text))
            {
                string s;
                while ((s = reader.ReadLine()) != null)
                {
                    if (s.Length > max)
                    {
                        max = s.Length;
                        if (max >= MaxWidth) return MaxWidth;
                    }
                }
            }
            return max;
        }

        /// <summary>
        /// Returns a number format, or null to leave the cell's format alone, plus the value to
        /// store. Null becomes an empty string, and values that are not strings pass through
        /// unchanged. "NaN" is checked for separately because double.TryParse accepts it. Numbers
        /// are parsed with the invariant culture, but DateTime.TryParse uses the current culture. A
        /// date with no time part gets the date-only format. "true" or "false" is stored as 1 or 0.
        /// Text that is not detected is cut to MaxCellLength.
        /// </summary>
        private (string, object) DetectValue(object value)
        {
            if (value == null) return (null, "");
            if (!(value is string s)) return (null, value);
            if (DetectType)
            {
                if (s.Trim() != "NaN" && double.TryParse(s, NumberStyle, ParseCulture, out double d)) return (null, d);
                if (DateTime.TryParse(s, out DateTime dt) && dt >= BaseDate) return (dt.Date == dt ?
                    NumberFormats.Date : NumberFormats.DateTime, dt);
                if (bool.TryParse(s, out bool b)) return (null, b ? 1 : 0);
            }
            if (s.Length > MaxCellLength)
                return (null, s.Substring(0, MaxCellLength));
            else return (null, s);
        }

        /// <summary>
        /// Columns are numbered from 1. A column's width only grows, to the widest text seen in it
        /// so far. Once a column is at MaxWidth, its text is not measured again.
        /// </summary>
        public void WriteRow(ICountable<object> columns)
        {
            CurrentRow++;
            var row = Worksheet.Row(CurrentRow);

            int c = 0;
            foreach (var column in columns)
            {
                c++;
                var cell = Worksheet.Cells[row.Row, c];
                var col = Worksheet.Column(c);
                int max = (int)col.Width;
                var detected = DetectValue(column);
                cell.Value = detected.Item2;
                if (detected.Item1 != null)
                    cell.Style.Numberformat.Format = detected.Item1;
                if (max < MaxWidth)
                {
                    int size = GetTextWidth(detected.Item2?.ToString() ?? "");
                    if (size > max)
                        col.Width = size;
                }
            }
            if (FixedHeight)
                row.Height = 15;
        }

        /// <summary>
        /// Disposing the exporter recalculates the sheet's formulas. It does not close or save
        /// anything.
        /// </summary>
        public void Dispose()
        {
            Worksheet.Calculate();
        }
    }
}
