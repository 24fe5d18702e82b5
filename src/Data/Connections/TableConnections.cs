/*
 * Row-by-row table contracts: a source reports through ReadRow's bool whether it produced a row, a
 * target takes rows, and a multi-table target hands out one target per named table.
 */
using System;
using Utilities;
namespace CefSharpScraper.Data.Connections
{
    public interface ITableSource : IDisposable
    {
        bool ReadRow(out ICountable<object> result);
    }
    public interface ITableTarget : IDisposable
    {
        void WriteRow(ICountable<object> columns);
    }
    public interface ITablesTarget : IDisposable
    {
        ITableTarget AddTable(string name);
    }
}
