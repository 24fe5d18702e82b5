/*
 * Provides script-callable actions that export a database query result to a spreadsheet or CSV
 * file, and that evaluate a typed value through a converter or eagerly. Each action wraps its work
 * in a SimpleAction passed to StackMonad.Complete, so the work is deferred until the returned
 * action is run. The export actions check for a read-only project first. They then chain argument
 * evaluation with SelectMany and resolve the export path before writing through a target chosen by
 * file extension.
 */
using CefSharpScraper.Data.Connections;
using CefSharpShared;
using LambdaGUI.Lambda;
using System;
using System.Data.SQLite;
using System.IO;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// The extension is lowercased, so "Out.XLSX" yields ".xlsx" and an Excel target with a
        /// "Results" sheet. A path with no extension gives an empty string and falls through to the
        /// CSV writer.
        /// </summary>
        private static ITableTarget GetTableTarget(String fileName, Boolean addHeader)
        {
            String ext = Path.GetExtension(fileName)?.ToLowerInvariant() ?? "";

            if (ext == ".xls" || ext == ".xlsx")
                return new ExcelTableTarget(fileName, "Results", addHeader, false, UserSettings.Current.DetectDataType);
            else
                return new CsvFileWriter(fileName);
        }
        /// <summary>
        /// For Excel, a false overwrite swaps the path for the next available filename so an
        /// existing workbook is left in place. The CSV target receives the overwrite flag itself.
        /// Header use comes from user settings, not a parameter.
        /// </summary>
        private static ITablesTarget GetTablesTarget(String rawPath, Boolean overwrite)
        {
            String ext = Path.GetExtension(rawPath)?.ToLowerInvariant() ?? "";

            if (ext == ".xls" || ext == ".xlsx")
                    return new ExcelTablesTarget(overwrite ? rawPath : FileUtils.NextAvailableFilename(rawPath), UserSettings.Current.AddHeaders, false, UserSettings.Current.DetectDataType);
            else
                return new CsvTablesTarget(rawPath, overwrite);
        }
        /// <summary>
        /// Takes three arguments: query text, file name and overwrite flag. Header output follows
        /// UserSettings.Current.AddHeaders.
        /// </summary>
        private static IStackAction<ILambdaValue> ActionExportQuery2(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return StackMonad.Complete(new SimpleAction(() =>
            {
                IScraperContext context = (IScraperContext)_context;
                if (context.Project.ReadOnly)
                    return ReadonlyFail();
                // The arguments are evaluated in order 0, 1, 2, and each step extends the tuple
                // with the next literal value.
                return StackMonad.Continue(
                    StackMonad.SelectMany(
                        StackMonad.SelectMany(args[0].GetLiteralValue<String>(), query => args[1].GetLiteralValue<String>(), (query, file) => (query, file)), a => args[2].GetLiteralValue<Boolean>(), (a, overwrite) => (a.query, a.file, overwrite)),
                    values =>
                    {
                        // The using block disposes the target once the export call returns or
                        // throws.
                        using (var buffer = GetTableTarget(GetExportPath(context.Project.ExportsPath, values.file, values.overwrite), UserSettings.Current.AddHeaders))
                            Data.Connections.Exporter.ExportQueryResult(context.Project.SpecificDatabase, values.query, UserSettings.Current.AddHeaders, buffer, ProgressOperation.None);

                        // The action produces no value, only the file side effect.
                        return LambdaStackMonad.Void;
                    });
            }));
        }
        /// <summary>
        /// A four-argument variant that takes an explicit header flag between the file name and the
        /// overwrite flag. That flag drives both the target and the exporter.
        /// </summary>
        private static IStackAction<ILambdaValue> ActionExportQuery(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return StackMonad.Complete(new SimpleAction(() =>
            {
                IScraperContext context = (IScraperContext)_context;
                if (context.Project.ReadOnly)
                    return ReadonlyFail();
                // The nested SelectMany builds ((query, file), addHeaders), then flattens it with
                // overwrite into one four-field tuple.
                return StackMonad.Continue(
                    StackMonad.SelectMany(
                        StackMonad.SelectMany(
							StackMonad.SelectMany(args[0].GetLiteralValue<String>(), query => args[1].GetLiteralValue<String>(), (query, file) => (query, file)), 
                       	    a => args[2].GetLiteralValue<Boolean>(), (a, addHeaders) => (a, addHeaders)), a => args[3].GetLiteralValue<Boolean>(), (a, overwrite) => (a.a.query, a.a.file, a.addHeaders, overwrite)),
                    values =>
                    {
                        using (var buffer = GetTableTarget(GetExportPath(context.Project.ExportsPath, values.file, values.overwrite), values.addHeaders))
                            Data.Connections.Exporter.ExportQueryResult(context.Project.SpecificDatabase, values.query, values.addHeaders, buffer, ProgressOperation.None);

                        return LambdaStackMonad.Void;
                    });
            }));
        }
        /// <summary>
        /// Argument 0 must be a pair whose First is a TypeValue and whose Second is the value to
        /// convert.
        /// </summary>
        private static IStackAction<ILambdaValue> ActionRun(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return StackMonad.Complete(new SimpleAction(() =>
            {
                IConsoleContext context = (IConsoleContext)_context;

                // The two Select steps reshape the anonymous objects into a (type, thunk) tuple
                // read as Item1 and Item2.
                return StackMonad.Continue(
                    StackMonad.Select(
                        StackMonad.Select(
                            StackMonad.SelectMany(StackMonad.Cast<ILambdaPair<ILambdaValue, ILambdaValue>>(args[0]), typed => StackMonad.Select(StackMonad.Cast<TypeValue>(typed.First), tv => tv.Type), (typed, type) => new { typed, type }),
                            a => new { a, thunk = a.typed.Second }),
                        a => (a.a.type, a.thunk)),
                    values =>
                    {
                        IConverter c = context.Converter;

                        // The lambda type is mapped to a UniversalType with no substitutions, and
                        // the DummyDataWriter is built for that type.
                        UniversalType unifiedType = ((ILambdaToUniversalTypeConverter)c).ConvertType(Substitutions.Empty, context.ExtraInfo, values.Item1);
                        var writer = new DummyDataWriter(unifiedType);
                        // Disposal of the writer is attached through StackMonad.Finally, so it
                        // runs after the conversion action rather than before it.
                        return StackMonad.Finally(((ILambdaToUniversalConverter)c).ConvertValue(false, Substitutions.Empty, values.Item1, values.Item2, writer), () =>
                        {
                            writer.Dispose();
                            return;
                        });
                    });
            }));
        }
        /// <summary>
        /// Expects the same type/value pair as ActionRun. It evaluates the value through
        /// TypedContext.Eager, using CastContinue for each cast step.
        /// </summary>
        private static IStackAction<ILambdaValue> ActionEager(IContext _context, ICountable<IStackAction<ILambdaValue>> args)
        {
            return StackMonad.Complete(new SimpleAction(() =>
            {
                return args[0].CastContinue((ILambdaPair<ILambdaValue, ILambdaValue> typed) => typed.First.CastContinue((TypeValue type) => new TypedContext((IConsoleContext)_context, type.Type).Eager(typed.Second)));
            }));
        }
    }
}
