/*
 * Builtins for the lambda runtime that turn typed values into JSON, parse JSON into typed values
 * and force deep evaluation of results. The builtins take their arguments as stack actions and
 * cast them in order before continuing. Stringify and DeepEval each build a synchronous
 * HeliumConverter around a recorded element, while JSONParse reuses the scraper context's
 * converter. DeepParallel unpacks a typed value holding element/task pairs and passes them to
 * DeepEvalTasks with the abort token, and it fails when no subcontext can be created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using LambdaGUI;
using LambdaGUI.Lambda;
using TreeLanguage.Core;
using TreeLanguage.Utils;
using TreeLanguage.Core.Runtime;
using System.IO;
using Utilities;
using TreeLanguage.Core.TypeChecking;
using Newtonsoft.Json;
using System.Collections;
using System.Linq.Expressions;
using CefSharp;
using System.Threading.Tasks;
using System.Threading;
using TreeLanguage.Core.Cache;
using System.Windows.Forms;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Data.Common;

namespace CefSharpScraper.Lambda
{
	public partial class HeliumCoreEnvironment
	{
		private static IStackAction<ILambdaValue> JSONStringifyWithElement(IContext context, ICountable<IStackAction<ILambdaValue>> args)
		{
			// The cast only checks that the context is a scraper context; it throws
			// InvalidCastException otherwise.
			_ = (IScraperContext)context;

			return args[0].CastContinue<RecordedElement>(element =>
			{
				return args[1].CastContinue<TypeValue>(type =>
				{
					var converter = new HeliumConverter(element, SequenceMode.Sync);
					var sw = new StringWriter();
					// The writer is shaped by the universal form of the requested type, so the
					// value written next is converted against that same type.
					var writer = new JSONDataWriter(sw, converter.ConvertType(Substitutions.Empty, type.ExtraInfo, type.Type));

					// Select runs after conversion has written into the writer, so sw then holds
					// the JSON text; Finally disposes the writer before the StringWriter under it.
					return converter.ConvertValue(false, Substitutions.Empty, type.Type, args[2], writer).Select(_ =>
					{
						return (ILiteralValue<string>)StringValue.Create(sw.ToString());

					}).Finally(() =>
					{
						writer.Dispose();
						sw.Dispose();
					});
				});
			});
		}

		private static IStackAction<ILambdaValue> GetReturnType(ICountable<IStackAction<ILambdaValue>> arg)
		{
			return arg[0].CastContinue<TypeValue>(typeValue =>
			{
				// WhenFunction gives a function view only for function types; any other type
				// reaches Else and fails. The result type keeps the original ExtraInfo.
				return typeValue.Type.WhenFunction(Substitutions.Empty).Select(f =>
				{
					return StackMonad.Complete(new TypeValue(f.ResultType, Substitutions.Empty, typeValue.ExtraInfo));

				}).Else(() => LambdaStackMonad.Fail(new Exception("Type is not a function.")));
			});
		}


		private static IStackAction<ILambdaValue> JSONParse(IContext context, ICountable<IStackAction<ILambdaValue>> args)
		{
			var scraperContext = (IScraperContext)context;

			return args[0].CastContinue<TypeValue>(type =>
			{
				return args[1].CastContinue<ILiteralValue<string>>(text =>
				{
					var converter = scraperContext.Converter;
					var universalType = converter.ConvertType(Substitutions.Empty, type.ExtraInfo, type.Type);
					// The reader parses the text against the universal type, which lets the
					// converter map it back to the lambda type.
					var reader = new ForgivingJsonDataReader(text.Value, universalType);
					return converter.ConvertValue(Substitutions.Empty, type.Type, reader);
				});
			});
		}


		private static IStackAction<ILambdaValue> DeepEval(IContext context, ICountable<IStackAction<ILambdaValue>> args)
		{
			var scraperContext = (IScraperContext)context;

			// Replace supplies the abort token that the deep evaluation checks.
			return StackMonad.Replace(abortToken =>
			{
				return args[0].CastContinue<RecordedElement>(element =>
				{
					return args[1].CastContinue<TypeValue>(type =>
					{
						return args[2].DeepEval(type.Type, type.ExtraInfo, scraperContext, new HeliumConverter(element, SequenceMode.Sync), abortToken);
					});
				});
			});
		}

		/// <summary>
		/// Tasks are created in enumeration order with their position as index. If cancellation is
		/// seen before the third of three items, the list holds only the tasks for indexes 0 and 1.
		/// </summary>
		private static List<Task<T>> MakeTaskList<S, T>(CancellationToken abortToken, IEnumerable<S> enumerable, Func<S, int, Task<T>> taskSelector)
		{
			var taskList = new List<Task<T>>();
			int index = 0;

			foreach (var item in enumerable)
			{
				if (abortToken.IsCancellationRequested)
					return taskList;

				taskList.Add(taskSelector(item, index));
				index++;
			}

			return taskList;
		}


		private static IStackAction<ILambdaValue> DeepParallel(IContext context, ICountable<IStackAction<ILambdaValue>> args)
		{
			var scraperContext = (IScraperContext)context;

			return StackMonad.Replace(abortToken =>
			{
				// Fails up front rather than nesting parallel extraction.
				if (!scraperContext.CanCreateSubcontext)
				{
					return StackMonad.Fail<LazyLambdaCountable<ILambdaValue>>(new Exception("Cannot use parallel extraction while debugging or within another parallel extraction."));
				}

				return args[0].Cast<ILambdaPair<ILambdaValue, ILambdaValue>>().SelectMany(typed =>
				{
					return typed.First.Cast<TypeValue>();

				}, (typed, type) => new { typed, type }).Select(a =>
				{
					// Member 1 of the first component's composite type is itself composite, and
					// its member 2 is the item type used below; either cast throws if the type is
					// not composite.
					return new { a, pairType = ((CompositeType)a.type.Type).Members[1] };

				}).Select(a =>
				{
					return new { a, itemType = ((CompositeType)a.pairType).Members[2] };

				}).SelectMany(a =>
				{
					return a.a.a.typed.Second.Cast<IListValue<ILambdaValue>>();

				}, (a, pairs) => new { a, pairs }).SelectMany(a =>
				{
					// Each list head must be a pair of a recorded element and a task action.
					return ListValue.ToThunks(a.pairs, head =>
					{
						return head.Cast<ILambdaPair<ILambdaValue, ILambdaValue>>().SelectMany(p => p.First.Cast<RecordedElement>(), (p, e) =>
						{
							return (element: e, task: p.Second);
						});
					});
	
				}, (a, pairThunks) =>
				{
					// Each task gets its own synchronous converter bound to its element.
					return pairThunks.SelectEager(p =>
					{
						return (task: p.task, converter: new HeliumConverter(p.element, SequenceMode.Sync));

					}).ToCountable().DeepEvalTasks(a.a.itemType, a.a.a.a.type.ExtraInfo, scraperContext, abortToken);
				});
			});
		}
	}
}
