using CefSharpScraper.Data;
using System;
using System.Linq;
using System.Windows.Forms;
using Utilities;

namespace CefSharpScraper.Project
{
	/// <summary>
	/// Event args for logger status change events.
	/// </summary>
	public class LogStatusEventArgs : EventArgs
	{
		public readonly LogType Type;
		public readonly string Status, Message;

		public LogStatusEventArgs(LogType type, string status, string message)
		{
			Type = type;
			Status = status ?? throw new ArgumentNullException(nameof(status));
			Message = message;
		}
	}

	/// <summary>
	/// A logger of project data.
	/// </summary>
	public class DatabaseLog : IGlobalLogger
	{
		/// <summary>
		/// Indicies of columns in the log table.
		/// </summary>
		public static readonly (int, int, int, int, int) Columns = (0, 1, 2, 3, 4);
		/// <summary>
		/// Names of columns in the log table.
		/// </summary>
		public static readonly (string, string, string, string, string)
			ColumnNames = ("id", "time", "parent", "type", "text");
		public static readonly int ColumnCount = 5;

		public readonly ISpecificDatabase Database;

		public readonly string TableName;

		public event LogStatusEventHandler StatusChanged;

		public string ErrorDataPath { get; }

		private readonly object Locker = new object();

		public DatabaseLog(ISpecificDatabase database, string errorDataPath, string tableName = "^log")
		{
			TableName = tableName;
			Database = database;
			ErrorDataPath = errorDataPath;

			// Create the log database table.
			var columns = new[]
			{
				(colName: "id", type: "INTEGER PRIMARY KEY"),
				(colName: "time", type: "DATETIME DEFAULT(STRFTIME('%Y-%m-%d %H:%M:%f', 'NOW', 'LOCALTIME'))"),
				(colName: "parent", type: "INTEGER"),
				(colName: "type", type: "INTEGER"),
				(colName: "text", type: "TEXT")
			};
			// Only create table if not on a read only database.
			if (!database.ReadOnly)
			{
				database.ExecuteReadonlyNonQuery("CREATE TABLE IF NOT EXISTS `"
					+ TableName + "` (" + columns.Select(col => '`' + col.colName + "` "
					+ col.type).Join(", ") + ");");
			}
		}

		private string MakeMessage(int? browser, string message) =>
			Database.EscapeAndQuote(browser == null ? message ?? "" : $"{browser} | {message}");

		private void Log(LogType type, int? browser, string status, string message)
		{
			// Check for null so that caller can specify not to set status, when overloads/optional parameters
			// aren't available, just using the int variant without a message parameter.
			if (status != null) StatusChanged?.Invoke(this, new LogStatusEventArgs(type, status, message));

			// Only save logs if database not read only.
			if (!Database.ReadOnly)
			{
				try
				{
					// The lock keeps a parent row and its child rows together and apart from a
					// concurrent Clear.
					lock (Locker)
					{
						// A multi-line message is stored as a first row plus one child row per
						// further line, each child pointing to the first row's id.
						if (message?.Contains('\n') == true)
						{
							var lines = message.Replace("\r", "").Split('\n');
							long id = Database.Insert(TableName, new INamedPair<string>[]
							{
								NamedPair.Create("type", ((int)type).ToString()),
								NamedPair.Create("text", MakeMessage(browser, lines[0]))
							});
							for (int k = 1; k < lines.Length; ++k)
							{
								Database.Insert(TableName, new INamedPair<string>[]
								{
									NamedPair.Create("time", "null"),
									NamedPair.Create("parent", $"{id}"),
									NamedPair.Create("type", ((int)type).ToString()),
									NamedPair.Create("text", MakeMessage(browser, lines[k]))
								});
							}
						}
						else
						{
							Database.Insert(TableName, new INamedPair<string>[]
							{
								NamedPair.Create("type", ((int)type).ToString()),
								NamedPair.Create("text", MakeMessage(browser, message))
							});
						}
					}
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}

		public void Clear()
		{
			// Only clear table if not on a read only database.
			if (!Database.ReadOnly)
			{
				lock (Locker)
				{
					Database.ClearTable(TableName);
				}
			}
		}

		public void Log(LogType type, int browser, string status, string message)
			=> Log(type, (int?)browser, status, message);

		public void GlobalLog(LogType type, string status, string message)
			=> Log(type, null, status, message);
	}
}
