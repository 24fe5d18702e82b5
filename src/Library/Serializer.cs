/*
 * Translates lambda values to and from JSON text exchanged with JavaScript, and runs calls across
 * that boundary as numbered promises. Literals, lists, void and named structs map to plain JSON;
 * values JSON cannot hold become marker objects carrying an id, either into the LocalObjects table
 * for .NET values or naming a JavaScript-side object. CallForeignMethod sends a serialized context
 * and arguments through CreateForeignPromise and waits until ResolveForeignPromise completes the
 * matching entry; in the other direction, CreateLocalPromise runs a local function and reports
 * through ResolveLocalPromise. The constructor registers the compiler function before the main
 * context and wraps foreign id 1 as the evaluator.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using TreeLanguage.Parsing;
using Utilities;

namespace CefSharpScraper.Library
{
    public class Serializer : IDisposable
    {
        /// <summary>
        /// Marker key: a JSON object containing it is read as an internal reference, not as a
        /// struct.
        /// </summary>
        private const string InternalToken = "cgYbNajfBi";
        private const string ForeignName = "javascript";
        private const string LocalName = "lambda";

        /// <summary>
        /// Given to each deserialized JavaScriptObject as its release callback; outgoing calls and
        /// results are serialized inside its WhileHoldingForeignObjects.
        /// </summary>
        private readonly ReleasedForeignObjects ReleasedForeignObjects;
        private readonly UsedJavaScriptIds UsedJavaScriptIds = new UsedJavaScriptIds();
        private readonly LocalObjects LocalObjects = new LocalObjects();
        private readonly ForeignPromises ForeignPromises = new ForeignPromises();
        private readonly Func<long, bool, string, Task> ResolveLocalPromise;
        private readonly Func<string, long, string[], long, Task> CreateForeignPromise;
        private readonly ILibraryContext MainContext;
        private readonly CancellationToken CancelToken;

        public readonly JavaScriptObject ForeignEvaluator;
        public readonly string SerializedContext;

        public Serializer(ILibraryContext mainContext, CancellationToken cancelToken, Action<long[]> doReleaseForeignObjects,
            Func<string, long, string[], long, Task> createForeignPromise, Func<long, bool, string, Task> resolveLocalPromise)
        {
            this.MainContext = mainContext;
            this.CancelToken = cancelToken;
            this.ResolveLocalPromise = resolveLocalPromise;
            this.CreateForeignPromise = createForeignPromise;
            this.ReleasedForeignObjects = new ReleasedForeignObjects(doReleaseForeignObjects);
            this.ForeignEvaluator = (JavaScriptObject)Deserialize(MakeInternal(ForeignName, 1));
            // Registers a function that compiles a code string as a term in the caller's project
            // environment and returns it ready to run; serializing it puts it in LocalObjects so
            // JavaScript can call it.
            Serialize(new LambdaFunction(args =>
                LambdaStackMonad.CastContinue<ILiteralValue<string>>(args[0],
                    code => StackMonad.Replace<ILambdaValue>((token, context) =>
                    {
                        var libraryContext = (ILibraryContext)context.UserContext;
                        var term = LambdaCompiler.CompileTerm(InternalTermSource.Generator, code.Value);
                        return TypeEnvironment.PrepareToRun(((UnsafeEnvironmentManagerBase)libraryContext.Project.EnvManager).Environment, term, true).Thunk;
                    }, null)
                )
            ), allowLocalObjects: true);
            this.SerializedContext = Serialize(this.MainContext, allowLocalObjects: true);
        }

        public static string MakeInternal(string type, object data, string notes = null)
        {
            return
                "{ \"" + InternalToken + "\": true, \"type\": \"" + type + "\", \"data\": " + data + " " + (notes == null ? "" : ", \"notes\": " + notes) + " }";
        }

        private ILambdaValue DeserializeValue(object value)
        {
            // Order matters: double is tried before long, integer JSON numbers (read by Json.NET
            // as long) become doubles too, and JValue wrappers from the JToken tree are unwrapped
            // and checked again.
            if (value as double? is var double_val && double_val != null)
                return NumberValue.Create(double_val.Value);
            else if (value as long? is var long_val && long_val != null)
                return NumberValue.Create((double)long_val.Value);
            else if (value as string is var string_val && string_val != null)
                return StringValue.Create(string_val);
            else if (value as bool? is var bool_val && bool_val != null)
                return BooleanValue.Create(bool_val.Value);
            else if (value as JValue is var jvalue_val && jvalue_val != null)
                return DeserializeValue(jvalue_val.Value);
            else if (value as JArray is var jarray_val && jarray_val != null)
                return ListValue.ToCountableLambda(jarray_val.Select(DeserializeValue).ToCountable());
            else if (value as JObject is var jobject_val && jobject_val != null)
            {
                // Objects carrying the marker key are references; any other object becomes a named
                // struct with members in property order, each value deserialized recursively.
                if (jobject_val.ContainsKey(InternalToken))
                {
                    string type = jobject_val["type"].Value<string>();
                    switch (type)
                    {
                        case LocalName:
                            long id = jobject_val["data"].Value<long>();
                            return LocalObjects[id];
                        case ForeignName:
                            // The received id is passed through UsedJavaScriptIds first, and the
                            // wrapper gets ReleasedForeignObjects.Add as its release callback.
                            long useId = UsedJavaScriptIds.UseId(jobject_val["data"].Value<long>());
                            return new JavaScriptObject(this, useId, ReleasedForeignObjects.Add);
                        case "Seq":
                            return new JavaScriptSeq(jobject_val["data"]);
                        default:
                            throw new ArgumentException("Internal type '" + type + "' not recognized.");
                    }
                }
                else
                    return new NamedStructValue(jobject_val.Properties().Select(prop => (INamedPair<ILambdaValue>)NamedPair.Create<ILambdaValue>(prop.Name, DeserializeValue(prop.Value))).ToList());
            }
            else if (value == null)
                return LambdaVoid.Value;
            else
                throw new ArgumentException("Cannot deserialize this value.");
        }

        public ILambdaValue Deserialize(string json)
        {
            // Strings stay strings, even those that look like dates.
            return DeserializeValue(JsonConvert.DeserializeObject(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
        }

        /// <summary>
        /// Without allowLocalObjects only pure data passes; JavaScript objects and other .NET
        /// values throw. Sequences are allowed either way.
        /// </summary>
        private string Serialize(ILambdaValue obj, bool allowLocalObjects, string notes = null)
        {
            switch (obj)
            {
                case ILiteralValue literalValue:
                    return JsonConvert.SerializeObject(literalValue.Value);
                case ILambdaCountable<ILambdaValue> listValue:
                    // Items are serialized without notes, which apply only to a top-level local
                    // object.
                    return "[" + string.Join(",", listValue.Select(item => Serialize(item, allowLocalObjects))) + "]";
                case JavaScriptObject javaScriptObject:
                    if (allowLocalObjects)
                        return MakeInternal(ForeignName, javaScriptObject.Id);
                    else
                        throw new ArgumentException("Cannot serialize JavaScript object.");
                case JavaScriptSeq javaScriptSeq:
                    return MakeInternal("Seq", javaScriptSeq.Data.ToString(Formatting.None));
                case LambdaVoid lambdaVoid:
                    return "null";
                case NamedStructValue namedStructValue:
                    // Member values are serialized first, then ToJSON inserts them unquoted next
                    // to escaped names.
                    return namedStructValue.Members.Select(pair => NamedPair.Create<string>(pair.Name, Serialize(pair.Value, allowLocalObjects))).ToJSON();
                default:
                    // Registers the value in LocalObjects and sends its id, so JavaScript can
                    // refer back to it until ReleaseLocalObjects removes it.
                    if (allowLocalObjects)
                        return MakeInternal(LocalName, LocalObjects.Add(obj), notes);
                    else
                        throw new ArgumentException(string.Format("Cannot serialize .NET object '{0}'.", LambdaValue.Stringify(obj)));
            }
        }

        public string Serialize(ILambdaValue obj)
        {
            return Serialize(obj, allowLocalObjects: false);
        }

        public void ReleaseLocalObjects(long[] ids)
        {
            LocalObjects.Remove(ids);
        }

        public async Task<ILambdaValue> CallForeignMethod(ILibraryContext context, long id, ILambdaValue[] arguments)
        {
            try
            {
                // The promise entry and the context lock result are both disposed when the call
                // ends, whether it succeeds or fails.
                using (var promise = ForeignPromises.Create())
                using (context.SwitchLocked(false, null))
                try
                {
                    // Serialization and sending happen while foreign objects are held, and the
                    // context is serialized with its string form as notes.
                    await ReleasedForeignObjects.WhileHoldingForeignObjects(async () =>
                    {
                        string serializedContext = Serialize(context, allowLocalObjects: true, notes: "\"" + context + "\"");
                        string[] serializedArguments = arguments.Select(arg => Serialize(arg, allowLocalObjects: true)).ToArray();

                        await CreateForeignPromise(serializedContext, id, serializedArguments, promise.Id);
                    });
                    return await promise.Task;
                } catch (AggregateException e)
                {
                    // Unwraps an aggregate so the caller sees the first underlying exception.
                    throw e.Flatten().InnerException;
                }
            } catch (Exception e)
            {
                throw e;
            }
        }

        public void ResolveForeignPromise(long promiseId, bool status, string json)
        {
            // Completion is moved onto a pool thread so continuations of the awaiting caller do
            // not run on this caller's thread.
            var promise = ForeignPromises[promiseId];
            if (status)
            {
                // A result that cannot be read fails the promise rather than leaving it waiting.
                try
                {
                    var result = Deserialize(json);
                    Task.Run(() => promise.SetResult(result));
                }
                catch (Exception e)
                {
                    Task.Run(() => promise.SetException(e));
                }
            }
            else
            {
                // On failure the json string is the error text and becomes the exception message.
                Task.Run(() => promise.SetException(new Exception(json)));
            }
        }

        public void CreateLocalPromise(string context, long id, string[] args, long promiseId)
        {
            // These steps run synchronously, so their errors reach the caller directly rather than
            // rejecting the promise.
            var func = (ILambdaFunction)LocalObjects[id];
            var deserializedArgs = args.Select(Deserialize).ToArray();
            var deserializedContext = Deserialize(context) as ILibraryContext;
            if (deserializedContext == null && id != 1)
                throw new ArgumentException("Context is required.");
            // The built-in compiler (id 1) may come without a context; then there is none to lock.
            var lockedContext = deserializedContext?.SwitchLocked(true, "Prom " + promiseId);
            Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        // The function is applied to the arguments, then the resulting monad is
                        // run against the context; cancelling the serializer's token cancels the
                        // run.
                        var res = func.ApplyTo(deserializedArgs);
                        using (var task = new AsyncStackMonadTask<ILambdaValue>())
                        {
                            using (var cancellation = this.CancelToken.Register(() => task.Cancel()))
                            {
                                var maybe = await task.RunAllAsync(res, deserializedContext);
                                await this.ReleasedForeignObjects.WhileHoldingForeignObjects(async () =>
                                {
                                    // The result is serialized before the lock is released, and
                                    // the lock is released before JavaScript is told of the
                                    // result.
                                    var serializedMaybe = Serialize(maybe.Value, allowLocalObjects: true);
                                    lockedContext?.Dispose();
                                    await this.ResolveLocalPromise(promiseId, true, serializedMaybe);
                                });
                            }
                        }
                    } catch (AggregateException e)
                    {
                        throw e.Flatten().InnerException;
                    }
                } catch (Exception e)
                {
                    // Any failure, including serialization, releases the lock and rejects the
                    // promise with only the exception message.
                    lockedContext?.Dispose();
                    await this.ResolveLocalPromise(promiseId, false, e.Message);
                }
            });
        }

        public void Dispose()
        {
            // Only the foreign-release helper is disposed; local objects and promises are left as
            // they are.
            ReleasedForeignObjects.Dispose();
        }
    }
}
