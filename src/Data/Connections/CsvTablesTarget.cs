/*
 * Writes each table added through this target to its own CSV file, with the file path built from
 * the configured base path and the table name. Each writer created is kept in a list, so disposing
 * the target disposes every writer it handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utilities;

namespace CefSharpScraper.Data.Connections
{
    public class CsvTablesTarget : ITablesTarget
    {
        private readonly string RawPath;
        private readonly bool Overwrite;
        private readonly List<CsvFileWriter> Writers = new List<CsvFileWriter>();

        public CsvTablesTarget(string rawPath, bool overwrite)
        {
            this.RawPath = rawPath;
            this.Overwrite = overwrite;
        }

        /// <summary>
        /// With Overwrite off, the path is passed to FileUtils.NextAvailableFilename; with it on,
        /// the path is used as given.
        /// </summary>
        private string GetUniqueFilePath(string rawPath)
        {
            if (!Overwrite) return FileUtils.NextAvailableFilename(rawPath);
            else return rawPath;
        }

        /// <summary>
        /// The part of the name from the first dot on, dot included, goes in front of the base
        /// extension. For example, "db.orders" with base path "out.csv" gives ".orders" and then
        /// "out.orders.csv". A name with no dot uses the base path itself.
        /// </summary>
        private string MakeFilePath(string tableName)
        {
            int i = tableName.IndexOf('.');
            if (i >= 0)
            {
                var ext = Path.GetExtension(RawPath);
                var name = tableName.Substring(i);
                var newPath = Path.ChangeExtension(this.RawPath, name + ext);
                return GetUniqueFilePath(newPath);
            }
            else
            {
                return GetUniqueFilePath(this.RawPath);
            }
        }

        public ITableTarget AddTable(string name)
        {
            var writer = new CsvFileWriter(MakeFilePath(name));
            Writers.Add(writer);
            return writer;
        }

        /// <summary>
        /// Clearing the list after disposing means a second Dispose call disposes nothing again.
        /// </summary>
        public void Dispose()
        {
            foreach (var writer in Writers)
                writer.Dispose();
            Writers.Clear();
        }
    }
}
