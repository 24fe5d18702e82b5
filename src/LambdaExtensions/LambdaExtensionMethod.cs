/*
 * Exposes one extension method as a built-in element of the tree language. The constructor
 * describes the method's parameter and result types three ways: as .NET types, as UniversalTypes
 * generated through JSON Schema, and as MetaTypes from the converters. From these it builds the
 * element's checked type and picks plain or action evaluation. At run time the thunk builds an
 * evaluation context, converts each lambda argument through JSON into its .NET type, calls the
 * delegate (under the shared lock if one was given), then serializes the result and reads it back
 * as a lambda value.
 */
using System;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using CefSharpScraper.Project;
using Newtonsoft.Json.Schema.Generation;
using Newtonsoft.Json.Schema;
using CefSharpScraper.Lambda;
using HeliumExtensionsCore;

namespace CefSharpScraper.LambdaExtensions
{
    public class LambdaExtensionMethod : IBuiltInElement
    {
        /// <summary>
        /// The same static converter turns parameter types into MetaTypes at construction and
        /// writes argument values as JSON at call time.
        /// </summary>
        private static readonly IConverter ArgumentConverter = PlainConverter.Instance;
        private class FullMethodInfo
        {
            public IReadOnlyList<FullParameterInfo> Parameters { get; }
            public FullType ResultType { get; }
            public Func<HeliumExtensionsCore.EvaluationContext, object[], object> Function { get; }
            public FullMethodInfo(
                    IReadOnlyList<FullParameterInfo> parameters,
                    FullType resultType,
                    Func<HeliumExtensionsCore.EvaluationContext, object[], object> function)
            {
                this.Parameters = parameters;
                this.ResultType = resultType;
                this.Function = function;
            }

            public static FullMethodInfo FromMethodInfo(
                    HeliumMethodInfo methodInfo,
                    IUniversalToLambdaTypeConverter argumentConverter,
                    IUniversalToLambdaTypeConverter resultConverter)
            {
                // When the method has no parameter list, Parameters stays null; HasParameters
                // allows for that.
                return new FullMethodInfo(
                    methodInfo.Parameters
                        ?.Select(p => FullParameterInfo.FromParameterInfo(p, argumentConverter))
                        .ToList(),
                    FullType.FromNetType(methodInfo.ReturnType, resultConverter),
                    methodInfo.Function);
            }
        }
        private class FullParameterInfo
        {
            public string Name { get; }
            public FullType Type { get; }

            public FullParameterInfo(string name, FullType type)
            {
                this.Name = name;
                this.Type = type;
            }

            public static FullParameterInfo FromParameterInfo(HeliumParameterInfo parameterInfo, IUniversalToLambdaTypeConverter typeConverter)
            {
                return new FullParameterInfo(parameterInfo.Name, FullType.FromNetType(parameterInfo.ParameterType, typeConverter));
            }
        }

        /// <summary>
        /// The .NET type is used to deserialize arguments, the UniversalType drives the JSON reader
        /// and writer, and the MetaType is used for type checking.
        /// </summary>
        private class FullType
        {
            public Type Type { get; }
            public MetaType MetaType { get; }
            public UniversalType UniversalType { get; }
            public FullType(Type type, MetaType metaType, UniversalType universalType)
            {
                this.Type = type;
                this.MetaType = metaType;
                this.UniversalType = universalType;
            }
            /// <summary>
            /// Clears the Null flag recursively through array items and object properties, so a
            /// property typed String|Null becomes String before the UniversalType is built.
            /// </summary>
            private static void RemoveNullables(JSchema schema)
            {
                if (schema.Type.HasValue && schema.Type.Value.HasFlag(JSchemaType.Null))
                    schema.Type = schema.Type & ~JSchemaType.Null;
                if (schema.Items != null)
                    foreach (JSchema item in schema.Items)
                        RemoveNullables(item);
                if (schema.Properties != null)
                    foreach (JSchema prop in schema.Properties.Values)
                        RemoveNullables(prop);
            }
            private static UniversalType NetToUniversalType(Type type)
            {
                JSchemaGenerator generator = new JSchemaGenerator();
                // Passing false makes the root schema itself not nullable.
                JSchema jsonSchema = generator.Generate(type, false);
                RemoveNullables(jsonSchema);
                return UniversalType.FromJsonSchema(jsonSchema);

            }

            public static FullType FromNetType(Type type, IUniversalToLambdaTypeConverter typeConverter)
            {
                UniversalType universalType = NetToUniversalType(type);
                MetaType metaType = typeConverter.ConvertType(universalType);
                return new FullType(type, metaType, universalType);
            }
        }

        /// <summary>
        /// An optional lock passed by the caller; when it is null the delegate runs without
        /// synchronisation.
        /// </summary>
        private readonly object Locker;
        private readonly IUniversalToLambdaConverter ResultConverter;
        private readonly FullMethodInfo MethodInfo;
        /// <summary>
        /// Set once in the constructor to PlainEvaluate or ActionEvaluate.
        /// </summary>
        private readonly Evaluator Evaluate;

        private bool HasParameters => MethodInfo.Parameters != null && MethodInfo.Parameters.Count > 0;
        public ClosedType Type { get; }
        public string Name { get; }
        public TopElementKind Kind => TopElementKind.BuiltIn;

        public IStackAction<ILambdaValue> Thunk => GetThunk();

        public LambdaExtensionMethod(
                string module,
                HeliumMethodInfo methodInfo,
                object locker)
        {
            // Builtin visibility adds an "@" prefix: module Core with method Foo gives
            // "@Core.Foo", otherwise "Core.Foo".
            Name = methodInfo.Attributes.Visibility == MethodVisibility.Builtin ? $"@{module}.{methodInfo.Name}" : $"{module}.{methodInfo.Name}";
            // NoSequence gets the plain converter; any other mode is mapped for the Helium
            // converter, so NoSequence never reaches ToLambdaSequenceMode here.
            ResultConverter = methodInfo.Attributes.Sequence == HeliumExtensionsCore.SequenceMode.NoSequence
                ? PlainUniversalToLambdaConverter.Instance
                : new HeliumUniversalToLambdaConverter(ToLambdaSequenceMode(methodInfo.Attributes.Sequence));
            MethodInfo = FullMethodInfo.FromMethodInfo(methodInfo, ArgumentConverter, ResultConverter);
            Locker = locker;
            MetaType resultType = MethodInfo.ResultType.MetaType;
            if (methodInfo.Attributes.Action)
            {
                // Action methods have their result wrapped in a single-item Continue type,
                // matching the SimpleAction that ActionEvaluate returns.
                resultType = CompositeType.SingleItem(BuiltInTypes.Continue, MethodInfo.ResultType.MetaType, ExplicitOrigin.Action("ACTION"));
                Evaluate = ActionEvaluate;
            }
            else
                Evaluate = PlainEvaluate;
            // With parameters the element is a function from the named parameter MetaTypes to the
            // result type; without them it is the result value itself.
            this.Type = new ClosedType(
                HasParameters ? CompositeType.Function(this.MethodInfo.Parameters.Select(p => new FunctionArgument(p.Name, p.Type.MetaType)), resultType) : resultType,
                AttributeSet.Empty);
        }

        private static CefSharpScraper.Lambda.SequenceMode ToLambdaSequenceMode(HeliumExtensionsCore.SequenceMode sequenceMode)
        {
            switch (sequenceMode)
            {
                case HeliumExtensionsCore.SequenceMode.Async: return CefSharpScraper.Lambda.SequenceMode.Async;
                case HeliumExtensionsCore.SequenceMode.Auto: return CefSharpScraper.Lambda.SequenceMode.Auto;
                case HeliumExtensionsCore.SequenceMode.Sync: return CefSharpScraper.Lambda.SequenceMode.Sync;
            }
            // Reached for any mode without a case, NoSequence included.
            throw new ArgumentException($"Unexpected sequence mode: {sequenceMode}.");
        }

        private IStackAction<ILambdaValue> GetThunk()
        {
            return StackMonad.Replace<ILambdaValue>(
                (cancellationToken, context) => 
                {
                    // The scraper context supplies the extension data and the project database
                    // from which each thunk evaluation builds its context.
                    var scraperContext = context.UserContext as IScraperContext;
                    var evaluationContext = scraperContext.ExtensionData.ToEvaluationContext(scraperContext.Project.SpecificDatabase, cancellationToken);
                    if (this.HasParameters)
                        return StackMonad.Complete(new LambdaFunction(
                            args =>
                            {
                                var converted = new List<IStackAction<object>>();
                                // Zip pairs parameters with arguments in order and stops at the
                                // shorter of the two.
                                foreach (var pair in this.MethodInfo.Parameters.Zip(args, (p, a) => (p, a)))
                                {
                                    // Each argument is written as JSON into the StringWriter and
                                    // then deserialized by Newtonsoft into the parameter's .NET
                                    // type; Finally disposes both writers once the conversion
                                    // completes.
                                    var sw = new StringWriter();
                                    var writer = new JSONDataWriter(sw, pair.p.Type.UniversalType);
                                    var item = ArgumentConverter.ConvertValue(false, Substitutions.Empty, pair.p.Type.MetaType, pair.a, writer)
                                        .Select(_ => JsonConvert.DeserializeObject(sw.ToString(), pair.p.Type.Type))
                                        .Finally(() => { writer.Dispose(); sw.Dispose(); });
                                    converted.Add(item);
                                }
                                // The conversions run in order, and their values are handed to
                                // Evaluate as the delegate's argument array.
                                return StackMonad.Continue(
                                    StackMonad.Sequence(LinkedList.AsLinkedList(converted)),
                                    values => this.Evaluate(evaluationContext, values));
                            }));
                    else
                        return this.Evaluate(evaluationContext, Enumerable.Empty<object>());
                });
        }

        /// <summary>
        /// Exceptions thrown by the delegate become error values instead of propagating, and the
        /// lock is held only for the call itself.
        /// </summary>
        private IErrorMonad<object> RunMethod(HeliumExtensionsCore.EvaluationContext context, object[] values)
        {
            try
            {
                if (this.Locker is null)
                    return ErrorMonad.Unit(this.MethodInfo.Function(context, values));
                else
                {
                    lock (this.Locker)
                        return ErrorMonad.Unit(this.MethodInfo.Function(context, values));
                }
            }
            catch (Exception ex)
            {
                return ErrorMonad.Error<object>(ex);
            }
        }

        /// <summary>
        /// The returned object is serialized with Newtonsoft and read back against the result
        /// UniversalType by ResultConverter. A failure becomes a failed stack action whose message
        /// begins with this element's Name.
        /// </summary>
        private IStackAction<ILambdaValue> PlainEvaluate(HeliumExtensionsCore.EvaluationContext context, IEnumerable<object> values)
        {
            var result = this.RunMethod(context, values.ToArray());
            if (result.HasValue)
            {
                JSONDataReader reader = new JSONDataReader(JsonConvert.SerializeObject(result.Value), this.MethodInfo.ResultType.UniversalType);
                return this.ResultConverter.ConvertValue(Substitutions.Empty, this.MethodInfo.ResultType.MetaType, reader);
            }
            else
                return StackMonad.Fail<ILambdaValue>(new Exception($"{this.Name}: {result.Error.Message}", result.Error));
        }

        /// <summary>
        /// The method does not run here; it runs only when the returned action is performed.
        /// </summary>
        private IStackAction<ILambdaValue> ActionEvaluate(HeliumExtensionsCore.EvaluationContext context, IEnumerable<object> values)
            => StackMonad.Complete(new SimpleAction(() => this.PlainEvaluate(context, values)));
    }
}
