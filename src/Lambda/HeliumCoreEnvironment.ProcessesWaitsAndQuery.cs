/*
 * Provides built-in functions for the lambda environment. They toggle browser auto-parallel mode,
 * generate documentation against a throwaway project, run external commands, poll an element
 * lookup until it yields a value or times out, and shift focus from one recorded element to
 * another. They also run parameterized database queries whose rows come back as structs. Most
 * functions resolve their argument stack actions one after another through ContinueAsLiteral,
 * SelectAsLiteral or CastContinue, then return a stack action that produces an ILambdaValue.
 * Several block on Task.Run(...).Result to fit async work into those synchronous actions.
 */
using CefSharp;
using CefSharpScraper.Data;
using CefSharpScraper.Project;
using CefSharpShared;
using HeliumExtensionsCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        #region browser

        /// <summary>
        /// BrowserMethod supplies the context, cancellation token and current element. The first
        /// argument is read as a bool and handed to elem.SetAutoParallel, whose action becomes the
        /// result.
        /// </summary>
        private static Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> BrowserSetAutoParallel()
        {
            return BrowserMethod((IScraperContext context, CancellationToken ct, RecordedElement elem, ICountable<IStackAction<ILambdaValue>> args) =>
            {
                return args[0].SelectAsLiteral((bool autoParallel) =>
                {
                    return elem.SetAutoParallel(autoParallel);
                });
            });
        }

        #endregion browser

        #region documentator

        /// <summary>
        /// Creates a project named "temp" inside a new temporary folder and removes its assignments
        /// one at a time until none remain, so the action sees an empty project. The using blocks
        /// dispose the project and then the folder, even if the action throws.
        /// </summary>
        private static void UseTemporaryEmptyProject(Action<ScraperProject> action)
        {
            using (var folder = new TempFolder())
            {
                using (var project = ScraperProject.Create(folder.FolderPath, "temp"))
                {
                    while (project.Assignments.Count > 0)
                    {
                        project.Assignments.Remove(project.Assignments.First());
                    }
                    action(project);
                }
            }
        }

        /// <summary>
        /// The first argument is the indentation width. The (int) cast truncates it, so 2.9 becomes
        /// 2. The second argument is the output path. The YAML is written only when the
        /// SimpleAction runs, and the action then yields the string "Done".
        /// </summary>
        private static IStackAction<ILambdaValue> ProduceYaml(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].ContinueAsLiteral((double ymlSpaces) =>
            {
                return args[1].SelectAsLiteral((string path) =>
                {
                    return new SimpleAction(() =>
                    {
                        UseTemporaryEmptyProject((project) =>
                        {
                            Documentator.ProduceYaml(project.EnvManager.Environment, (int)ymlSpaces, path);
                        });
                        return StackMonad.Complete(StringValue.Create("Done"));
                    });
                });
            });
        }

        /// <summary>
        /// Takes a single path argument. The copy YAML is produced from a fresh empty project when
        /// the action runs, and the action yields "Done".
        /// </summary>
        private static IStackAction<ILambdaValue> ProduceCopyYaml(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].SelectAsLiteral((string path) =>
            {
                return new SimpleAction(() =>
                {
                    UseTemporaryEmptyProject((project) =>
                    {
                        Documentator.ProduceCopyYaml(project.EnvManager.Environment, path);
                    });
                    return StackMonad.Complete(StringValue.Create("Done"));
                });
            });
        }

        /// <summary>
        /// Takes the folder holding the YAML files. File generation runs against a fresh empty
        /// project, and the action yields "Done".
        /// </summary>
        private static IStackAction<ILambdaValue> ProduceFiles(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].SelectAsLiteral((string ymlFolder) =>
            {
                return new SimpleAction(() =>
                {
                    UseTemporaryEmptyProject((project) =>
                    {
                        Documentator.ProduceFiles(project.EnvManager.Environment, ymlFolder);
                    });
                    return StackMonad.Complete(StringValue.Create("Done"));
                });
            });
        }

        #endregion documentator

        #region processes

        /// <summary>
        /// Replace exposes the cancellation token that is passed on to RunCommand. The first
        /// argument is the working directory and the second is the command line.
        /// </summary>
        private static IStackAction<ILambdaValue> Command(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return StackMonad.Replace((ct) =>
            {
                return args[0].ContinueAsLiteral((string workingDirectory) =>
                {
                    return args[1].SelectAsLiteral((string command) =>
                    {
                        // The .Result is evaluated as a constructor argument. The command
                        // therefore runs and is waited on synchronously when this lambda is
                        // evaluated, and the SimpleAction only wraps the finished numeric result.
                        return new SimpleAction(Task.Run(async () =>
                        {
                            return StackMonad.Complete(NumberValue.Create(await Documentator.RunCommand(context.Logger, workingDirectory, command, ct, false)));
                        }).Result);
                    });
                });
            });
        }

        private static IStackAction<ILambdaValue> StartProcess(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].SelectAsLiteral((string process) =>
            {
                return new SimpleAction(() =>
                {
                    // The number returned by Documentator.StartProcess becomes the lambda result.
                    return StackMonad.Complete(NumberValue.Create(Documentator.StartProcess(process)));
                });
            });
        }

        #endregion processes

        #region elementManager

        private static IStackAction<ILambdaValue> ElementTimeout(IContext context)
        {
            // Multiplies the project's ElementTimeout setting by 1000, so a setting of 5 yields
            // 5000.
            return LambdaStackMonad.Complete(((IScraperContext)context).Project.Settings.ElementTimeout * 1000);
        }

        /// <summary>
        /// Retries the thunk until it yields a non-nil value or the shared stopwatch passes the
        /// timeout. A value is returned as Just, and a timeout returns Nil. Example with timeout
        /// 1000 and delay 400: evaluations happen near 0, 400 and 800 ms. At 800 ms less than 1000
        /// ms has elapsed, so one more try runs near 1200 ms, and Nil follows if it is still nil.
        /// </summary>
        private static IStackAction<ILambdaValue> Force(IScraperContext context, Stopwatch stopwatch, CancellationToken ct, IStackAction<ILambdaNullable<ILambdaValue>> thunk, long timeout, int delay)
        {
            return thunk.Continue((nullable) =>
            {
                return nullable.IsNil.Continue((isNil) =>
                {
                    return Task.Run(async () =>
                    {
                        // The stopwatch is checked only after a nil result, so the thunk is always
                        // evaluated at least once, even with a timeout of zero.
                        if (isNil.Value)
                        {
                            if (stopwatch.ElapsedMilliseconds < timeout)
                            {
                                try
                                {
                                    await Task.Delay(delay, ct);
                                }
                                catch (TaskCanceledException)
                                {
                                    // Cancellation during the wait ends the whole retry with an
                                    // empty action rather than Nil or a failure.
                                    return StackMonad.Empty<ILambdaValue>();
                                }
                                // The parent browser's element cache is cleared before the current
                                // one's, so the next lookup cannot reuse elements cached before
                                // the wait.
                                if (context.Browser.ParentBrowser != null)
                                {
                                    await context.Browser.ParentBrowser.ReadOnlyBrowser.ClearElementCache();
                                }
                                await context.Browser.ReadOnlyBrowser.ClearElementCache();
                                // Continues the same thunk again, carrying the same stopwatch, so
                                // the timeout counts from the first attempt and not per retry.
                                return Force(context, stopwatch, ct, thunk, timeout, delay);
                            }
                            return StackMonad.Complete(NullableValue.Nil());
                        }
                        else
                        {
                            return StackMonad.Complete(NullableValue.Just(nullable.Value));
                        }
                    }).Result;
                });
            });
        }

        /// <summary>
        /// args[0] is cast to a nullable thunk but not evaluated here, so Force can re-run it on
        /// each retry. args[1] is the timeout in milliseconds and args[2] is the delay between
        /// tries. Both are truncated by the casts.
        /// </summary>
        private static IStackAction<ILambdaValue> StatesForceAndWait(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var scraperContext = (IScraperContext)context;
            return args[1].ContinueAsLiteral((double timeout) =>
            {
                return args[2].ContinueAsLiteral((double delay) =>
                {
                    return StackMonad.Replace((ct) =>
                    {
                        // The stopwatch starts inside Replace, so timing begins when the action
                        // actually runs rather than when the arguments are resolved.
                        var stopwatch = new Stopwatch();
                        stopwatch.Start();
                        return Force(scraperContext, stopwatch, ct, args[0].Cast<ILambdaNullable<ILambdaValue>>(), (long)timeout, (int)delay);
                    });
                });
            });
        }

        #endregion elementManager

        #region focusManager

        /// <summary>
        /// Both arguments must be RecordedElement values. The primary element is restored into the
        /// browser first, and only then is the secondary made current.
        /// </summary>
        private static IStackAction<ILambdaValue> IdentifyAlsoAs(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var context = (IScraperContext)_context;
            return args[0].CastContinue((RecordedElement primary) =>
            {
                return args[1].CastContinue((RecordedElement secondary) =>
                {
                    return StackMonad.Replace((ct) =>
                    {
                        return primary.Restore(context.Browser, ct)
                            .Select((_0) =>
                            {
                                // The value produced by Restore is discarded. The secondary
                                // element is returned as the result, so later calls work against
                                // it.
                                secondary.SetAsCurrent(context.Browser);
                                return (ILambdaValue)secondary;
                            });
                    });
                });
            });
        }

        #endregion focusManager

        #region database

        /// <summary>
        /// Type names are compared exactly and case-sensitively. "INTEGER" and "NUMERIC" map to
        /// numbers, with null or DBNull becoming 0. Any other name, such as "integer" or "TEXT",
        /// maps to a string. A DBNull in such a column yields "" because DBNull.ToString returns an
        /// empty string.
        /// </summary>
        private static Func<object, ILambdaValue> GetConverter(string typeName)
        {
            if (typeName == "INTEGER" || typeName == "NUMERIC")
            {
                return (obj) =>
                {
                    return NumberValue.Create(obj == null || obj is DBNull ? 0 : Convert.ToDouble(obj));
                };
            }
            else
            {
                return (obj) =>
                {
                    return StringValue.Create(obj == null ? "" : obj.ToString() ?? "");
                };
            }
        }

        private static IStackAction<ILambdaValue> DatabaseQuery(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var context = (IScraperContext)_context;
            // Builds an action that yields the query string and its parameters. args[1] must be a
            // list whose elements are all string literals, read lazily into a countable of
            // strings.
            var arguments = args[0].GetLiteralValue<string>()
                .SelectMany((query) =>
                {
                    return args[1].Cast<IListValue<ILambdaValue>>();
                }, (query, list) =>
                {
                    return (query, list);
                })
                .SelectMany((a) =>
                {
                    return a.list.ToCountable();
                }, (a, countable) =>
                {
                    return (a.query, countable);
                })
                .Select((a) =>
                {
                    return (a.query, a.countable.Cast<ILiteralValue<string>>().SelectLazy((value) => { return value.Value; }));
                });

            // Nothing touches the database until the returned SimpleAction runs.
            return StackMonad.Complete(new SimpleAction(() =>
            {
                return arguments.Continue((values) =>
                {
                    try
                    {
                        return context.Project.SpecificDatabase.PerformTransaction(null, (t) =>
                        {
                            return context.Project.SpecificDatabase.UseCommand(values.Item1, t, (command) =>
                            {
                                // Parameters are named by position starting at "1". For example,
                                // the list ["a","b"] binds "1"="a" and "2"="b".
                                for (var i = 0; i < values.Item2.Count; i++)
                                {
                                    var parameter = command.CreateParameter();
                                    parameter.ParameterName = (i + 1).ToString();
                                    parameter.Value = values.Item2[i];
                                    command.Parameters.Add(parameter);
                                }

                                var structValues = new List<StructValue>();
                                var converters = new List<Func<object, ILambdaValue>>();

                                using (var reader = command.ExecuteReader())
                                {
                                    // One converter per column is chosen from its declared type
                                    // name before any row is read. Every value in that column uses
                                    // the same converter.
                                    for (var i = 0; i < reader.FieldCount; i++)
                                    {
                                        converters.Add(GetConverter(reader.GetDataTypeName(i)));
                                    }
                                    while (reader.Read())
                                    {
                                        var subValues = new List<IStackAction<ILambdaValue>>();
                                        for (var i = 0; i < converters.Count; i++)
                                        {
                                            var value = converters[i](reader.GetValue(i));
                                            subValues.Add(StackMonad.Complete(value));
                                        }

                                        // Each row becomes an unnamed struct with one field per
                                        // column, in column order.
                                        structValues.Add(new StructValue(subValues.AsCountable()));
                                    }
                                }

                                // A query that returns no rows yields an empty list.
                                return StackMonad.Complete(ListValue.ToLambda(structValues));
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown while the transaction, command or reader runs are
                        // turned into a failed action instead of propagating.
                        return StackMonad.Fail<IListValue<StructValue>>(ex);
                    }
                });
            }));
        }

        #endregion database
    }
}
