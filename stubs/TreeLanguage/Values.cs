// Stand-in for the maker's TreeLanguage library (not available): the values of the scripting
// language (strings, numbers, booleans, lists, pairs, structs, functions, actions, types), written
// for real from how the program builds and reads them. A value's parts are lazy stack actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using TreeLanguage.Core.LambdaEnvironment;

namespace TreeLanguage.Core.Runtime
{
    public class StringifyOptions
    {
        public static readonly StringifyOptions Default = new StringifyOptions();
    }

    /// <summary>A value of the language.</summary>
    public interface ILambdaValue
    {
        IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options);
    }

    public interface ILiteralValue : ILambdaValue
    {
        object Value { get; }
    }

    /// <summary>A plain value; it is also the finished action that gives itself.</summary>
    public interface ILiteralValue<out T> : ILiteralValue, IStackAction<ILiteralValue<T>>
    {
        new T Value { get; }
    }

    public abstract class LiteralValue<T> : ILiteralValue<T>
    {
        public T Value { get; }
        object ILiteralValue.Value => Value;
        protected LiteralValue(T value) { Value = value; }
        public IStackResult<ILiteralValue<T>> Evaluate(StackRun run) => StackResult<ILiteralValue<T>>.Of(this);
        public virtual IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create(ToString()));
        public override bool Equals(object obj) => obj is LiteralValue<T> other && Equals(Value, other.Value);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    public class StringValue : LiteralValue<string>
    {
        public StringValue(string value) : base(value) { }
        public static StringValue Create(string value) => new StringValue(value);
        /// <summary>The text as a quoted literal of the language.</summary>
        public static string Escape(string value) => JsonConvert.ToString(value);
        public override string ToString() => Value;
    }

    public class NumberValue : LiteralValue<double>
    {
        public NumberValue(double value) : base(value) { }
        public static NumberValue Create(double value) => new NumberValue(value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class BooleanValue : LiteralValue<bool>
    {
        public BooleanValue(bool value) : base(value) { }
        public static BooleanValue Create(bool value) => new BooleanValue(value);
        public override string ToString() => Value ? "true" : "false";
    }

    /// <summary>The value of an action that gives nothing.</summary>
    public sealed class LambdaVoid : ILambdaValue
    {
        public static readonly LambdaVoid Value = new LambdaVoid();
        private LambdaVoid() { }
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create("Void"));
    }

    /// <summary>A .NET object carried through the language, such as a credential.</summary>
    public class InternalValue<T> : ILambdaValue
    {
        public readonly T Value;
        public readonly string Name;
        public InternalValue(T value, string name) { Value = value; Name = name; }
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create(Name));
    }

    /// <summary>A type as a value, with what is known of its variables.</summary>
    public class TypeValue : ILambdaValue
    {
        public readonly MetaType Type;
        public readonly Substitutions Substitutions;
        public readonly IExtraInfo ExtraInfo;
        public TypeValue(MetaType type, Substitutions substitutions, IExtraInfo extraInfo) { Type = type; Substitutions = substitutions; ExtraInfo = extraInfo; }
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create(Type.ToString()));
    }

    /// <summary>A struct: its members in order.</summary>
    public class StructValue : ILambdaValue
    {
        public readonly ICountable<IStackAction<ILambdaValue>> Values;
        public StructValue(ICountable<IStackAction<ILambdaValue>> values) { Values = values; }
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) =>
            StackMonad.Sequence(Values.Select(v => LambdaValue.Stringify(v)).AsLinkedList())
                .Select(parts => (ILiteralValue<string>)StringValue.Create("{" + string.Join(", ", parts.Select(p => p.Value)) + "}"));
    }

    public interface ILambdaPair<out A, out B> : ILambdaValue, IStackAction<ILambdaPair<A, B>>
    {
        IStackAction<A> First { get; }
        IStackAction<B> Second { get; }
    }

    public class PairValue<A, B> : ILambdaPair<A, B>
    {
        public IStackAction<A> First { get; }
        public IStackAction<B> Second { get; }
        public PairValue(IStackAction<A> first, IStackAction<B> second) { First = first; Second = second; }
        public IStackResult<ILambdaPair<A, B>> Evaluate(StackRun run) => StackResult<ILambdaPair<A, B>>.Of(this);
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) =>
            LambdaValue.Stringify(First.Select(v => (ILambdaValue)(object)v)).Continue(a => LambdaValue.Stringify(Second.Select(v => (ILambdaValue)(object)v))
                .Select(b => (ILiteralValue<string>)StringValue.Create("(" + a.Value + ", " + b.Value + ")")));
    }

    public static class LambdaPair
    {
        public static ILambdaPair<A, B> Create<A, B>(IStackAction<A> first, IStackAction<B> second) => new PairValue<A, B>(first, second);
        public static ILambdaPair<A, B> Create<A, B>(A first, B second) => new PairValue<A, B>(StackMonad.Complete(first), StackMonad.Complete(second));
        public static ILambdaPair<A, B> Create<A, B>(IStackAction<A> first, B second) => new PairValue<A, B>(first, StackMonad.Complete(second));
        public static ILambdaPair<A, B> Create<A, B>(A first, IStackAction<B> second) => new PairValue<A, B>(StackMonad.Complete(first), second);
    }

    /// <summary>A function of the language: it applies to lazy arguments.</summary>
    public interface ILambdaFunction : ILambdaValue
    {
        IStackAction<ILambdaValue> ApplyTo(ICountable<IStackAction<ILambdaValue>> arguments);
    }

    public class LambdaFunction : ILambdaFunction
    {
        private readonly Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> Body;
        public LambdaFunction(Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> body) { Body = body; }
        public IStackAction<ILambdaValue> ApplyTo(ICountable<IStackAction<ILambdaValue>> arguments) => StackMonad.Replace(() => Body(arguments));
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create("<function>"));
    }

    public static class LambdaFunctionHelpers
    {
        public static IStackAction<ILambdaValue> Apply(this ILambdaFunction function, params IStackAction<ILambdaValue>[] arguments) => function.ApplyTo(arguments.AsCountable());
        public static IStackAction<ILambdaValue> ApplyTo(this ILambdaFunction function, IEnumerable<ILambdaValue> arguments) =>
            function.ApplyTo(arguments.Select(StackMonad.Complete).ToCountable());
        public static IStackAction<ILambdaValue> ApplyToSingle(this ILambdaFunction function, ILambdaValue argument) => function.Apply(StackMonad.Complete(argument));
    }

    /// <summary>An action value: what it does runs when a do block performs it.</summary>
    public class SimpleAction : ILambdaValue
    {
        private readonly Func<IStackAction<ILambdaValue>> Perform;
        public SimpleAction(Func<IStackAction<ILambdaValue>> perform) { Perform = perform; }
        public SimpleAction(IStackAction<ILambdaValue> performed) : this(() => performed) { }
        public IStackAction<ILambdaValue> Run() => StackMonad.Replace(Perform);
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => StackMonad.Complete<ILiteralValue<string>>(StringValue.Create("<action>"));
    }

    /// <summary>A lazy list: empty, or a head and the rest.</summary>
    public interface IListValue<out T> : ILambdaValue, IStackAction<IListValue<T>>
    {
        IStackAction<ILiteralValue<bool>> IsNil { get; }
        /// <summary>Fails on an empty list.</summary>
        IStackAction<T> First { get; }
        IStackAction<IListValue<T>> Rest { get; }
    }

    public class ConsList<T> : IListValue<T>
    {
        public IStackResult<IListValue<T>> Evaluate(StackRun run) => StackResult<IListValue<T>>.Of(this);
        public IStackAction<T> First { get; }
        public IStackAction<IListValue<T>> Rest { get; }
        public ConsList(IStackAction<T> head, IStackAction<IListValue<T>> tail) { First = head; Rest = tail; }
        public IStackAction<ILiteralValue<bool>> IsNil => BooleanValue.Create(false);
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => ListValue.StringifyList(this);
    }

    public class NilList<T> : IListValue<T>
    {
        public IStackResult<IListValue<T>> Evaluate(StackRun run) => StackResult<IListValue<T>>.Of(this);
        public static readonly NilList<T> Instance = new NilList<T>();
        public IStackAction<ILiteralValue<bool>> IsNil => BooleanValue.Create(true);
        public IStackAction<T> First => StackMonad.Fail<T>(new InvalidOperationException("The list is empty."));
        public IStackAction<IListValue<T>> Rest => StackMonad.Fail<IListValue<T>>(new InvalidOperationException("The list is empty."));
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => ListValue.StringifyList(this);
    }

    /// <summary>A list whose items are known lazy actions; Start is where it begins.</summary>
    public class LazyLambdaCountable<T> : IListValue<T>
    {
        public IStackResult<IListValue<T>> Evaluate(StackRun run) => StackResult<IListValue<T>>.Of(this);
        public readonly ICountable<IStackAction<T>> Items;
        public readonly int Start;
        public LazyLambdaCountable(ICountable<IStackAction<T>> items, int start) { Items = items; Start = start; }
        public IStackAction<ILiteralValue<bool>> IsNil => BooleanValue.Create(Start >= Items.Count);
        public IStackAction<T> First => Start < Items.Count ? Items[Start] : StackMonad.Fail<T>(new InvalidOperationException("The list is empty."));
        public IStackAction<IListValue<T>> Rest => StackMonad.Complete<IListValue<T>>(new LazyLambdaCountable<T>(Items, Start + 1));
        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => ListValue.StringifyList(this);
    }

    /// <summary>A list whose items are all there: it is also the sequence of its values.</summary>
    public interface ILambdaCountable<out T> : IListValue<T>, ICountable<T> { }

    public class CountableList<T> : LazyLambdaCountable<T>, ILambdaCountable<T>
    {
        private readonly ICountable<T> Values;
        public CountableList(ICountable<T> values) : base(values.SelectLazy(StackMonad.Complete), 0) { Values = values; }
        public T this[int index] => Values[index];
        public int Count => Values.Count;
        public IEnumerator<T> GetEnumerator() => Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ListValue
    {
        public static IListValue<T> Empty<T>() => NilList<T>.Instance;

        public static ILambdaCountable<T> ToLambda<T>(IEnumerable<T> items) => ToCountableLambda(items.ToCountable());

        public static ILambdaCountable<T> ToCountableLambda<T>(ICountable<T> items) => new CountableList<T>(items);

        /// <summary>Reads the list one cell at a time.</summary>
        public static IStackAction<R> ReadListLazy<T, R>(this IListValue<T> list, Func<IStackAction<T>, IStackAction<IListValue<T>>, IStackAction<R>> onCons, IStackAction<R> onNil) =>
            list.IsNil.Continue(isNil => isNil.Value ? onNil : onCons(list.First, list.Rest));

        public static IListValue<R> ListSelect<T, R>(this IListValue<T> list, Func<T, R> select) =>
            new ConsOrNil<R>(list.IsNil.Continue(isNil => isNil.Value ? StackMonad.Complete<IListValue<R>>(NilList<R>.Instance)
                : StackMonad.Complete<IListValue<R>>(new ConsList<R>(list.First.Select(select), list.Rest.Select(rest => rest.ListSelect(select))))));

        /// <summary>The cells of the list, heads left lazy.</summary>
        public static IStackAction<ILinkedList<IStackAction<T>>> Cells<T>(IListValue<T> list) =>
            list.ReadListLazy((head, tail) => tail.Continue(Cells).Select(cells => LinkedList.Cons(head, cells)),
                StackMonad.Complete(LinkedList.Empty<IStackAction<T>>()));

        /// <summary>All the items, each read.</summary>
        public static IStackAction<ICountable<T>> ToCountable<T>(this IListValue<T> list) => ToThunks(list, item => item);

        /// <summary>Maps each item's action and reads them all, in order.</summary>
        public static IStackAction<ICountable<R>> ToThunks<T, R>(IListValue<T> list, Func<IStackAction<T>, IStackAction<R>> select) =>
            Cells(list).Continue(cells => StackMonad.Sequence(cells.Select(select)));

        internal static IStackAction<ILiteralValue<string>> StringifyList<T>(IListValue<T> list) =>
            ToThunks(list, item => LambdaValue.Stringify(item.Select(v => (ILambdaValue)(object)v)))
                .Select(parts => (ILiteralValue<string>)StringValue.Create("[" + string.Join(", ", parts.Select(p => p.Value)) + "]"));

        private class ConsOrNil<T> : IListValue<T>
        {
        public IStackResult<IListValue<T>> Evaluate(StackRun run) => StackResult<IListValue<T>>.Of(this);
            private readonly IStackAction<IListValue<T>> List;
            public ConsOrNil(IStackAction<IListValue<T>> list) { List = list; }
            public IStackAction<ILiteralValue<bool>> IsNil => List.Continue(l => l.IsNil);
            public IStackAction<T> First => List.Continue(l => l.First);
            public IStackAction<IListValue<T>> Rest => List.Continue(l => l.Rest);
            public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) => List.Continue(l => l.Stringify(options));
        }
    }

    public interface ILambdaNullable<out T> : ILambdaValue
    {
        IStackAction<ILiteralValue<bool>> IsNil { get; }
        /// <summary>Fails when nil.</summary>
        IStackAction<T> Value { get; }
    }

    public static class NullableValue
    {
        private class Of<T> : ILambdaNullable<T>
        {
            private readonly IStackAction<T> _Value;
            public Of(IStackAction<T> value) { _Value = value; }
            public IStackAction<ILiteralValue<bool>> IsNil => BooleanValue.Create(_Value == null);
            public IStackAction<T> Value => _Value ?? StackMonad.Fail<T>(new InvalidOperationException("The value is nil."));
            public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options) =>
                _Value == null ? StackMonad.Complete<ILiteralValue<string>>(StringValue.Create("Nil")) : LambdaValue.Stringify(_Value.Select(v => (ILambdaValue)(object)v));
        }

        public static ILambdaNullable<ILambdaValue> Nil() => new Of<ILambdaValue>(null);
        public static ILambdaNullable<T> Just<T>(IStackAction<T> value) => new Of<T>(value);
    }

    public static class SequencePair
    {
        /// <summary>The sequence with no items: a function giving the empty list, and mode 0.</summary>
        public static ILambdaValue Nil<T>() => LambdaPair.Create(
            new LambdaFunction(_ => StackMonad.Complete<ILambdaValue>(ListValue.Empty<T>())), NumberValue.Create(0));
    }

    public static class LambdaValue
    {
        public static IStackAction<ILiteralValue<string>> Stringify(IStackAction<ILambdaValue> value) => value.Continue(v => v.Stringify(StringifyOptions.Default));
        public static string Stringify(ILambdaValue value) => StackMonad.Run(value.Stringify(StringifyOptions.Default), null, default).Value.Value;
    }

    /// <summary>A failure of the language's evaluation, shown to the user.</summary>
    public class LambdaEvaluationException : Exception
    {
        public LambdaEvaluationException(string message) : base(message) { }
        public LambdaEvaluationException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace TreeLanguage.Core.Actions
{
    using TreeLanguage.Core.Runtime;

    public static class LambdaAction
    {
        public static IStackAction<ILambdaValue> Complete(Func<IStackAction<ILambdaValue>> perform) => StackMonad.Complete<ILambdaValue>(new SimpleAction(perform));
        public static IStackAction<ILambdaValue> Complete(ILambdaValue value) => StackMonad.Complete<ILambdaValue>(new SimpleAction(StackMonad.Complete(value)));
    }
}
