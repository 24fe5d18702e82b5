/*
 * Built-in operations that move typed interpreter values out to a project database table, XML or
 * JSON export files, or a JSON string, plus a message-box function and a JSON reader that
 * dispatches on the kind of the parsed token. Each writing operation turns the declared type into
 * a writer schema with the context's Converter and builds a data writer for that schema. It then
 * streams the value through ConvertValue and disposes the writer in Finally. The database and file
 * exports first check the project's ReadOnly flag and fail without writing. Arguments arrive as
 * stack actions and are unwrapped in order by Cast and Continue calls.
 */
using System.Linq.Expressions;
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Collections.Concurrent;
using Utilities;
using System.ServiceModel.Channels;
using System.Windows.Forms;
using LambdaGUI.Lambda;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using TreeLanguage.Core;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// args[0] must be a pair of a TypeValue and the value's thunk, and args[1] the table name.
        /// All work sits inside a SimpleAction, so nothing runs until that action is run.
        /// </summary>
        private static IStackAction<ILambdaValue> ActionExtract(IContext _context, ICountable<IStackAction<ILambdaValue>> args) 
        {
            return StackMonad.Complete(new SimpleAction(() =>
            {
                var context = (IConsoleContext)_context;
                var database = context.Project.Database;
                // Only a scraper context is checked for read-only; any other console context goes
                // on to write.
                if(context is IScraperContext sctx && sctx.Project.ReadOnly) return ReadonlyFail();

                // The tuple is produced only once all three casts have unwrapped: the pair, the
                // literal name and the type inside the pair's first element.
                return
                    (from typed in args[0].Cast<ILambdaPair<ILambdaValue, ILambdaValue>>()
                     from name in args[1].Cast<ILiteralValue<String>>().Select((str) => str.Value)
                     from type in typed.First.Cast<TypeValue>().Select(tv => tv.Type)
                     let thunk = typed.Second
                     select (name: name, type: type, thunk: thunk))
                    .Continue((values) =>
                    {
                        var converter = context.Converter;
                        var actual_type = converter.ConvertType(Substitutions.Empty, context.ExtraInfo, values.type);

                        // The table lookup or creation runs through the editor's sync context. A
                        // null here is treated as an existing table whose schema differs, as the
                        // failure message below states.
                        var tab = context.Editor.SyncContext.InvokeIfRequired(() => LambdaDatabase.GetOrAdd(database, values.name, actual_type, true).ElseNull());
                        if (tab == null) return StackMonad.Fail<LambdaVoid>(new Exception("Tables already exist with a different schema."));

                        var writer = tab.CreateWriter();
                        // Converting the thunk pushes its data into the table writer, and Finally
                        // disposes the writer afterwards.
                        return converter.ConvertValue(false, Substitutions.Empty, values.type, values.thunk, writer).Finally(() => writer.Dispose());
                    });
            }));
        }

        /// <summary>
        /// Yields a function that ignores its argument, shows the string when applied and returns
        /// void.
        /// </summary>
        private static IStackAction<ILambdaValue> MessageBox(ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].SelectAsLiteral<String>((str) => new LambdaFunction((_) =>
            {
                System.Windows.Forms.MessageBox.Show(str);
                return LambdaVoid.Value.Complete();
            }));
        }

        /// <summary>
        /// args[0] is the JSON text; args[1] to args[6] are the default value and the handlers for
        /// string, bool, number, array and object.
        /// </summary>
        private static IStackAction<ILambdaValue> JSONRead(ICountable<IStackAction<ILambdaValue>> args)
        {
            return args[0].CastContinue<ILiteralValue<string>>((json) =>
            {
                // The default is returned as it is, not applied, for token kinds with no handler,
                // such as null.
                var @default = args[1];
                var str = args[2];
                var @bool = args[3];
                var @number = args[4];
                var array = args[5];
                var @object = args[6];

                try
                {
                    var token = JSONDataReader.ParseJToken(json.Value);
                    switch (token.Type)
                    {
                        case Newtonsoft.Json.Linq.JTokenType.Object:
                            return @object.CastContinue<ILambdaFunction>((obj) => obj.Apply(Actionify(token)));
                        case Newtonsoft.Json.Linq.JTokenType.Array:
                            return array.CastContinue<ILambdaFunction>((obj) => obj.Apply(Actionify(token)));
                        // Integers and floats share the number handler, so 3 and 3.5 both reach it
                        // as numbers.
                        case Newtonsoft.Json.Linq.JTokenType.Integer:
                        case Newtonsoft.Json.Linq.JTokenType.Float:
                            return @number.CastContinue<ILambdaFunction>((obj) => obj.Apply(Actionify(token)));
                        case Newtonsoft.Json.Linq.JTokenType.String:
                            return str.CastContinue<ILambdaFunction>((obj) => obj.Apply(Actionify(token)));
                        case Newtonsoft.Json.Linq.JTokenType.Boolean:
                            return @bool.CastContinue<ILambdaFunction>((obj) => obj.Apply(Actionify(token)));
                        default:
                            return @default;
                    }
                }
                catch (Newtonsoft.Json.JsonReaderException ex)
                {
                    return StackMonad.Fail<ILambdaValue>(ex);
                }
            });
        }

        /// <summary>
        /// The value a JSON.Read handler is given: a string, bool or number as itself, an array as
        /// the JSON text of its items, and an object as pairs of member name and JSON text.
        /// </summary>
        private static IStackAction<ILambdaValue> Actionify(Newtonsoft.Json.Linq.JToken token)
        {
            switch (token)
            {
                case Newtonsoft.Json.Linq.JArray array:
                    // Each item is rendered as compact JSON text, so [1,"a"] becomes the list "1"
                    // and "\"a\"".
                    return StackMonad.Complete<ILambdaValue>(ListValue.ToLambda(array.Select(item => StringValue.Create(item.ToString(Newtonsoft.Json.Formatting.None)))));
                case Newtonsoft.Json.Linq.JObject obj:
                    // For {"k":[1,2]} this gives one pair, "k" with "[1,2]"; nested values stay as
                    // JSON text.
                    return StackMonad.Complete<ILambdaValue>(ListValue.ToLambda(obj.Properties().Select(p =>
                        LambdaPair.Create(StringValue.Create(p.Name), StringValue.Create(p.Value.ToString(Newtonsoft.Json.Formatting.None))))));
                case Newtonsoft.Json.Linq.JValue value when value.Type == Newtonsoft.Json.Linq.JTokenType.Boolean:
                    return StackMonad.Complete<ILambdaValue>(BooleanValue.Create((bool)value));
                case Newtonsoft.Json.Linq.JValue value when value.Type == Newtonsoft.Json.Linq.JTokenType.Integer || value.Type == Newtonsoft.Json.Linq.JTokenType.Float:
                    // Every number is converted to double, so an integer such as 7 becomes 7.0.
                    return StackMonad.Complete<ILambdaValue>(NumberValue.Create((double)value));
                default:
                    // Reached for strings and any other token kind, using the library's explicit
                    // string conversion of the token.
                    return StackMonad.Complete<ILambdaValue>(StringValue.Create((string)token));
            }
        }

        /// <summary>
        /// args are the TypeValue, file name, overwrite flag and the value. Unlike ActionExtract,
        /// the read-only check runs when the builtin is called, before any action is built.
        /// </summary>
        private static IStackAction<ILambdaValue> ExportXML(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var sctx = (IScraperContext)context;
            if (sctx.Project.ReadOnly) return ReadonlyFail();

            return StackMonad.Complete(new SimpleAction(() =>
                args[0].CastContinue<TypeValue>((type) =>
                    args[1].ContinueAsLiteral<String>((file) =>
                        args[2].ContinueAsLiteral<Boolean>((overwrite) =>
                        {
                            var converter = ((IConsoleContext)sctx).Converter;
                            // The target path is derived from the project's exports folder, the
                            // given name and the overwrite flag.
                            var actual_file = GetExportPath(sctx.Project.ExportsPath, file, overwrite);
                            // The XML document gets a "root" element with one "item" element per
                            // written record.
                            var writer = new XmlDataWriter(converter.ConvertType(Substitutions.Empty, type.ExtraInfo, type.Type), actual_file, "root", "item");
                            return converter.ConvertValue(false, Substitutions.Empty, type.Type, args[3], writer).Finally(() => writer.Dispose());
                        })))));
        }

        private static IStackAction<ILambdaValue> ExportJSON(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var sctx = (IScraperContext)context;
            if (sctx.Project.ReadOnly) return ReadonlyFail();

            return StackMonad.Complete(new SimpleAction(() => 
                args[0].CastContinue<TypeValue>((type) => 
                    args[1].ContinueAsLiteral<String>((file) => 
                        args[2].ContinueAsLiteral<Boolean>((overwrite) =>
                        {
                            var converter = ((IConsoleContext)sctx).Converter;
                            var actual_file = GetExportPath(sctx.Project.ExportsPath, file, overwrite);
                            // FileMode.Create creates the file or truncates an existing one;
                            // UTF8Encoding(true) makes the writer emit a byte order mark.
                            var stream = new StreamWriter(File.Open(actual_file, FileMode.Create), new UTF8Encoding(true));
                            var writer = new JSONDataWriter(stream, converter.ConvertType(Substitutions.Empty, type.ExtraInfo, type.Type)) { Formatting = Newtonsoft.Json.Formatting.Indented };
                            // The JSON writer is disposed before the stream it writes to, so
                            // anything it flushes on dispose still reaches the file.
                            return converter.ConvertValue(false, Substitutions.Empty, type.Type, args[3], writer).Finally(() =>
                            {
                                writer.Dispose();
                                stream.Dispose();
                            });
                        })))));
        }

        /// <summary>
        /// No read-only check here, since output goes only to memory; formatting is left at the
        /// writer's default rather than indented.
        /// </summary>
        private static IStackAction<ILambdaValue> JSONStringify(IContext context, ICountable<IStackAction<ILambdaValue>> args)
        {
            var sctx = (IScraperContext)context;
            return args[0].CastContinue<TypeValue>((type) =>
            {
                var converter = ((IConsoleContext)sctx).Converter;
                var sw = new StringWriter();
                var writer = new JSONDataWriter(sw, converter.ConvertType(Substitutions.Empty, type.ExtraInfo, type.Type));
                // The string is taken from the StringWriter in Select, before Finally disposes the
                // writer and the StringWriter.
                return converter.ConvertValue(false, Substitutions.Empty, type.Type, args[1], writer).Select(_ => (ILiteralValue<String>)StringValue.Create(sw.ToString())).Finally(() =>
                {
                    writer.Dispose();
                    sw.Dispose();
                });
            });
        }
    }
}
