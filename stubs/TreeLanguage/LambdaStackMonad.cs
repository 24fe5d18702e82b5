// Stand-in for the maker's TreeLanguage library (not available): the stack-monad helpers for the
// language's values, written for real from how the program uses them.
using System;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace TreeLanguage.Core
{
    public static class LambdaStackMonad
    {
        public static IStackAction<LambdaVoid> Void => StackMonad.Complete(LambdaVoid.Value);

        public static IStackAction<ILambdaValue> Fail(Exception error) => StackMonad.Fail<ILambdaValue>(error);

        public static IStackAction<ILiteralValue<string>> Complete(string value) => StringValue.Create(value);
        public static IStackAction<ILiteralValue<double>> Complete(double value) => NumberValue.Create(value);
        public static IStackAction<ILiteralValue<bool>> Complete(bool value) => BooleanValue.Create(value);

        /// <summary>The value of a literal of type T; another value fails the run.</summary>
        public static IStackAction<T> GetLiteralValue<T>(IStackAction<ILambdaValue> action) =>
            action.Continue(value => value is ILiteralValue<T> literal ? StackMonad.Complete(literal.Value)
                : StackMonad.Fail<T>(new LambdaEvaluationException($"Expected a {typeof(T).Name} value but got {value?.GetType().Name ?? "nothing"}.")));

        public static IStackAction<ILambdaValue> ContinueAsLiteral<T>(IStackAction<ILambdaValue> action, Func<T, IStackAction<ILambdaValue>> next) =>
            action.GetLiteralValue<T>().Continue(next);

        public static IStackAction<ILambdaValue> SelectAsLiteral<T>(IStackAction<ILambdaValue> action, Func<T, ILambdaValue> select) =>
            action.GetLiteralValue<T>().Select(select);

        public static IStackAction<ILambdaValue> CastContinue<T>(IStackAction<ILambdaValue> action, Func<T, IStackAction<ILambdaValue>> next) =>
            action.Cast<T>().Continue(next);

        public static IStackAction<ILambdaValue> CastSelect<T>(IStackAction<ILambdaValue> action, Func<T, ILambdaValue> select) =>
            action.Cast<T>().Select(select);

        public static IStackAction<ILinkedList<IStackAction<T>>> ToThunks<T>(IListValue<T> list) => ListValue.Cells(list);
    }

    /// <summary>The helpers of LambdaStackMonad as extension methods.</summary>
    public static class LambdaStackActions
    {
        public static IStackAction<ILiteralValue<string>> Complete(this string value) => LambdaStackMonad.Complete(value);
        public static IStackAction<ILiteralValue<double>> Complete(this double value) => LambdaStackMonad.Complete(value);
        public static IStackAction<ILiteralValue<bool>> Complete(this bool value) => LambdaStackMonad.Complete(value);
        public static IStackAction<T> Complete<T>(this T value) => StackMonad.Complete(value);
        public static IStackAction<T> GetLiteralValue<T>(this IStackAction<ILambdaValue> action) => LambdaStackMonad.GetLiteralValue<T>(action);
        public static IStackAction<ILambdaValue> ContinueAsLiteral<T>(this IStackAction<ILambdaValue> action, Func<T, IStackAction<ILambdaValue>> next) => LambdaStackMonad.ContinueAsLiteral(action, next);
        public static IStackAction<ILambdaValue> SelectAsLiteral<T>(this IStackAction<ILambdaValue> action, Func<T, ILambdaValue> select) => LambdaStackMonad.SelectAsLiteral(action, select);
        public static IStackAction<ILambdaValue> CastContinue<T>(this IStackAction<ILambdaValue> action, Func<T, IStackAction<ILambdaValue>> next) => LambdaStackMonad.CastContinue(action, next);
        public static IStackAction<ILambdaValue> CastSelect<T>(this IStackAction<ILambdaValue> action, Func<T, ILambdaValue> select) => LambdaStackMonad.CastSelect(action, select);
    }
}
