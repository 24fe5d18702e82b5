/*
 * Built-in script actions for the project's database, exports, logging, delays and proxy rotation.
 * Each action gets its arguments as deferred stack actions and wraps its work in a SimpleAction
 * passed to StackMonad.Complete, so nothing runs until the interpreter steps it. Literal arguments
 * are read through the monad, and any failure skips the continuation. ActionExecuteNonQuery,
 * ActionExecuteScalar, ActionClearData, ActionLog and ActionExportData2 return ReadonlyFail first
 * when the project is read-only. Both export actions resolve their file through GetExportPath and
 * export every table in the named data item.
 */
using CefSharpScraper.Data;
using CefSharpScraper.Data.Connections;
using HeliumExtensionsCore;
using LambdaGUI;
using System.IO;
using TreeLanguage;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;
using System;
using System.Linq;
using System.Data.Common;
using System.Threading.Tasks;
using static TreeLanguage.Core.LambdaStackMonad;
using CefSharpScraper.Lambda;
using static CefSharpScraper.Data.DataBaseManagerExtensions;
using CefSharpShared;

namespace CefSharpScraper.Lambda {
	public partial class HeliumCoreEnvironment {

		/// <summary>
		/// Runs SQL text from args[0] inside a transaction, with args[1] as a list of string
		/// literals bound as parameters, and yields the affected row count as a number.
		/// </summary>
		private static IStackAction<ILambdaValue> DatabaseNonQuery(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			IScraperContext context = _context as IScraperContext;
			// If any argument fails to evaluate or cast, that failure propagates and the
			// continuation below never runs.
			var arguments = from query in args[0].GetLiteralValue<string>()
							from list in args[1].Cast<IListValue<ILambdaValue>>()
							from countable in list.ToCountable()
							let parameters = countable.Cast<ILiteralValue<string>>().SelectLazy(v => v.Value)
							select (query: query, parameters: parameters);

			return StackMonad.Complete(new SimpleAction(() => arguments.Continue(values => {
				try {
				// Exceptions from opening the transaction or running the command are caught below
				// and returned as a failed stack action instead of escaping to the interpreter.
				return  context.Project.SpecificDatabase.PerformTransaction<IStackAction<ILambdaValue>>(null, t => {
					return context.Project.SpecificDatabase.UseCommand(values.query, t, command => {

						for (int i = 0; i < values.parameters.Count; i++) {
							var param = command.CreateParameter();
							// Parameters are named by 1-based position, so the list ["a","b"]
							// binds "a" to a parameter named "1" and "b" to one named "2".
							param.ParameterName = (i + 1).ToString();
							param.Value = values.parameters[i];
							command.Parameters.Add(param);
						}

						// The integer count becomes a double for NumberValue; for example, 3
						// affected rows yields 3.0.
						return StackMonad.Complete<ILambdaValue>(NumberValue.Create(Convert.ToDouble(command.ExecuteNonQuery())));
					});
				});
				} catch (Exception ex) {
					return StackMonad.Fail<IListValue<StructValue>>(ex);
				}
			})));
		}
		/// <summary>
		/// Joins givenPath under exportsPath, so a rooted givenPath replaces the base entirely.
		/// When overwrite is false, it asks NextAvailableFilename for a free name, then creates the
		/// parent directory if it is missing.
		/// </summary>
		private static string GetExportPath(string exportsPath, string givenPath, bool overwrite) {
			string filePath = Path.Combine(exportsPath, givenPath);
			string newPath = overwrite ? filePath : FileUtils.NextAvailableFilename(filePath);

			string directory = Path.GetDirectoryName(newPath);
			if (!Directory.Exists(directory)) {
				Directory.CreateDirectory(directory);
			}
			return newPath;
		}

		/// <summary>
		/// Arguments are the data item name, the file, addHeaders and overwrite. An unknown data
		/// item fails with "Data item does not exist."
		/// </summary>
		private static IStackAction<ILambdaValue> ActionExportData(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;

				var arguments = from table in args[0].GetLiteralValue<string>()
							 from file in args[1].GetLiteralValue<string>()
							 from addHeaders in args[2].GetLiteralValue<bool>()
							 from overwrite in args[3].GetLiteralValue<bool>()
							 select new { table, file, addHeaders, overwrite };

				return arguments.Continue(values =>
					context.Project.Database.TryGetValue(values.table)
						.Select(elem => {
							// Disposing the target after ExportTables returns closes the output.
							// Data type detection follows the current user settings.
							using (var targets = new ExcelTablesTarget(GetExportPath(context.Project.ExportsPath, values.file, values.overwrite), values.addHeaders, fixedHeight: false, detectType: UserSettings.Current.DetectDataType)) {
								Exporter.ExportTables(context.Project.SpecificDatabase, elem.DatabaseItem.Select(table => table.Name), values.addHeaders, targets, ProgressOperation.None);
							}
							return LambdaStackMonad.Void;
						})
						.Else(() => StackMonad.Fail<LambdaVoid>(new Exception("Data item does not exist.")))
				);
			}));
		}

		/// <summary>
		/// Runs args[0] as SQL with no parameters and yields the affected row count as a number.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionExecuteNonQuery(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;
				if (context.Project.ReadOnly) return ReadonlyFail();

				return args[0].SelectAsLiteral<string>(query => NumberValue.Create(Convert.ToDouble(context.Project.SpecificDatabase.ExecuteNonQuery(null, query))).As<ILambdaValue>());
			}));
		}

		/// <summary>
		/// Convert.ToString turns a null or DBNull scalar into an empty string rather than failing.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionExecuteScalar(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;
				if (context.Project.ReadOnly) return ReadonlyFail();

				return args[0].SelectAsLiteral<string>(query => StringValue.Create(Convert.ToString(context.Project.SpecificDatabase.ExecuteScalar(null, query))).As<ILambdaValue>());
			}));
		}

		/// <summary>
		/// Clears every table in the named data item. An unknown name only logs an error and still
		/// completes with void, unlike the export actions, which fail.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionClearData(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;
				if (context.Project.ReadOnly) return ReadonlyFail();

				return args[0].ContinueAsLiteral<string>(@set =>
					context.Project.Database.TryGetValue(@set)
						.Select(elem => {
							elem.DatabaseItem.Clear();
							return LambdaStackMonad.Void;
						})
						.Else(() => {
							Logger.Log(context.Logger, LogType.Error, $"Action.ClearData did not find table set '{@set}'.");
							return LambdaStackMonad.Void;
						})
				);
			}));
		}

		/// <summary>
		/// Stringify converts the argument, whatever its type, to text before it is logged as a
		/// message.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionLog(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;
				if (context.Project.ReadOnly) return ReadonlyFail();

				return LambdaValue.Stringify(args[0]).Continue(val => {
					Logger.Log(_context.Logger, LogType.Message, val.Value);
					return LambdaStackMonad.Void;
				});
			}));
		}

		/// <summary>
		/// The delay in milliseconds is rounded by Convert.ToInt32 to the nearest even value on
		/// ties, so 1500.5 waits 1500 ms and 1501.5 waits 1502 ms.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionWait(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				return args[0].ContinueAsLiteral<double>(delay => {
					return StackMonad.Replace<ILambdaValue>(ct => {
						try {
							// Wait blocks the current thread. Cancellation surfaces as an
							// exception, which is caught below.
							Task.Delay(Convert.ToInt32(delay), ct).Wait();
						} catch {
							// After cancellation the action yields an empty result. Any other
							// exception is swallowed, and the action completes with void.
							if (ct.IsCancellationRequested)
								return StackMonad.Empty<ILambdaValue>();
						}
						return LambdaStackMonad.Void;
					});
				});
			}));
		}

		/// <summary>
		/// Blocks on RotateProxy and returns the new proxy's info as a string, or an empty string
		/// when ProxyInfo is null.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionRotateProxy(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				return StackMonad.Replace<ILambdaValue>(ct => {
					try {
						var proxy = ProxyManager.Instance.RotateProxy(ct).Result;
						return LambdaStackMonad.Complete(proxy.ProxyInfo?.ToString() ?? "");
					} catch (Exception ex) {
						// Cancellation yields an empty result rather than a failure. Other errors
						// become a failed action.
						if (ct.IsCancellationRequested) return StackMonad.Empty<ILambdaValue>();
						return LambdaStackMonad.Fail(ex);
					}
				});
			}));
		}

		/// <summary>
		/// Arguments are the data item name, the file and overwrite. GetExportPath is called with
		/// overwrite true, so the joined path is used as is, and the overwrite flag is passed to
		/// GetTablesTarget instead. Headers come from UserSettings.AddHeaders.
		/// </summary>
		private static IStackAction<ILambdaValue> ActionExportData2(IContext _context, ICountable<IStackAction<ILambdaValue>> args) {
			return StackMonad.Complete(new SimpleAction(() => {
				IScraperContext context = _context as IScraperContext;
				if (context.Project.ReadOnly) return ReadonlyFail();

				var arguments = from table in args[0].GetLiteralValue<string>()
							 from file in args[1].GetLiteralValue<string>()
							 from overwrite in args[2].GetLiteralValue<bool>()
							 select new { table, file, overwrite };

				return arguments.Continue(values =>
					context.Project.Database.TryGetValue(values.table)
						.Select(elem => {
							using (var targets = GetTablesTarget(GetExportPath(context.Project.ExportsPath, values.file, true), values.overwrite)) {
								Exporter.ExportTables(context.Project.SpecificDatabase, elem.DatabaseItem.Select(table => table.Name), UserSettings.Current.AddHeaders, targets, ProgressOperation.None);
							}
							return LambdaStackMonad.Void;
						})
						.Else(() => StackMonad.Fail<LambdaVoid>(new Exception("Data item does not exist.")))
				);
			}));
		}
	}
}
