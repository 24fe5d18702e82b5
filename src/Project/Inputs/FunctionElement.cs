/*
 * Exposes a function item as a built-in element whose static type and runtime thunk are both
 * derived from the item's ParameterizedUniversalType. With parameters the element is a function of
 * those parameters; without them it is a plain value of the converted result type. When evaluated,
 * the thunk fetches the context, asks the item for a reader with the argument values, and converts
 * the reader's data or fails with the item's error.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    public class FunctionElement<TItem> : BuiltInElement
        where TItem : IUniversalFunctionItem
    {
        public string ItemName { get; }

        /// <summary>
        /// The base gets the prefixed name while ItemName keeps the bare one; e.g. prefix "Input."
        /// and name "users" give element "Input.users" and ItemName "users".
        /// </summary>
        private FunctionElement(string prefix, string name, ClosedType closedType, IStackAction<ILambdaValue> getThunk) :
            base(prefix + name, closedType, getThunk)
        {
            this.ItemName = name;
        }

        public FunctionElement(string prefix, string name, IUniversalToLambdaConverter converter, ParameterizedUniversalType universalType,
                TItem databaseFunction) :
            this(prefix, name, GenerateType(converter, universalType), GenerateThunk(converter, universalType, databaseFunction))
        {
        }

        private static IStackAction<ILambdaValue> GenerateThunk(IUniversalToLambdaConverter converter, 
                ParameterizedUniversalType universalType, TItem functionItem)
        {
            // GenerateType uses the same Count > 0 test, so the thunk's shape (function or value)
            // always matches the declared type.
            if (universalType.Parameters.Count > 0)
            {
                // The argument actions are sequenced into their values in order, then handed to
                // ConvertValue as a countable, so the item sees arguments positioned as its
                // Parameters.
                return StackMonad.Replace(() => StackMonad.Complete<LambdaFunction>(new LambdaFunction(args => 
                    StackMonad.Continue(StackMonad.Sequence(args.AsLinkedList()), argValues =>
                        ConvertValue(converter, functionItem, argValues.ToCountable()))))
                );
            }
            else
            {
                // A parameterless item is read with an empty argument list.
                return StackMonad.Replace(() => ConvertValue(converter, functionItem, Countable.Empty<ILambdaValue>()));
            }
        }

        private static IStackAction<ILambdaValue> ConvertValue(IUniversalToLambdaConverter converter, TItem functionItem,
            ICountable<ILambdaValue> argValues)
        {
            // An error returned by CreateReader becomes a stack failure instead of a thrown
            // exception.
            return StackMonad.Continue(StackMonad.GetContext(), context =>
                functionItem.CreateReader((IContext)context, argValues).Leave(
                    reader => UniversalToLambdaConverterHelpers.ConvertValue(converter, reader),
                    error => StackMonad.Fail<ILambdaValue>(error)));
        }

        private static ClosedType GenerateType(IUniversalToLambdaConverter converter, ParameterizedUniversalType universalType)
        {
            MetaType returnType = converter.ConvertType(universalType.ResultType);

            if (universalType.Parameters.Count > 0)
            {
                // Each parameter becomes a named FunctionArgument of its built-in type, in
                // declaration order, and the function returns the converted result type.
                return new ClosedType(CompositeType.Function(
                    universalType.LambdaParameters.SelectEager(p => new FunctionArgument(p.Name, StaticEnvironment.BuiltInType(p.Value))), returnType),
                    AttributeSet.Empty);
            }
            else
            {
                return new ClosedType(returnType, AttributeSet.Empty);
            }
        }
    }
}
