// Stand-in for the maker's TreeLanguage library (not available): conversion between the language's
// values and universal data (JSON, tables), written for real from how the program uses it. Strings,
// numbers, booleans, lists and structs convert; the program's own converters add sequences and trees.
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace TreeLanguage.Core.Cache
{
    public interface ILambdaToUniversalTypeConverter
    {
        UniversalType ConvertType(Substitutions substitutions, IExtraInfo extraInfo, MetaType type);
    }

    public interface ILambdaToUniversalConverter : ILambdaToUniversalTypeConverter
    {
        IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer);
    }

    public interface IUniversalToLambdaTypeConverter
    {
        MetaType ConvertType(UniversalType type);
    }

    public interface IUniversalToLambdaConverter : IUniversalToLambdaTypeConverter
    {
        IStackAction<ILambdaValue> ConvertValue(Substitutions substitutions, MetaType type, IUniversalDataReader reader);
    }

    public interface IConverter : ILambdaToUniversalConverter, IUniversalToLambdaConverter { }

    /// <summary>The written form of the types that have a universal form.</summary>
    internal static class UniversalShapes
    {
        public static bool IsStruct(MetaType type, out IReadOnlyList<MetaType> members)
        {
            members = null;
            if (type is CompositeType c && c.Head == "STRUCT" && c.Members.Count == 2 && c.Members[1] is CompositeType parameters && parameters.Head == "PARAMETERS")
                members = parameters.Members.Skip(1).ToList();
            return members != null;
        }

        public static MetaType Struct(IEnumerable<MetaType> members) => CompositeType.Of("STRUCT", CompositeType.Of("PARAMETERS", members.ToArray()));
    }

    public class PlainLambdaToUniversalTypeConverter : ILambdaToUniversalTypeConverter
    {
        public virtual UniversalType ConvertType(Substitutions substitutions, IExtraInfo extraInfo, MetaType type)
        {
            type = substitutions.Apply(type);
            if (type is NamedType named)
            {
                switch (named.Name)
                {
                    case "STRING": return UniversalSimpleType.String;
                    case "NUM": return UniversalSimpleType.Number;
                    case "BOOL": return UniversalSimpleType.Bool;
                }
            }
            if (type is CompositeType c && c.Head == "LIST" && c.Members.Count == 2)
                return new UniversalListType(ConvertType(substitutions, extraInfo, c.Members[1]));
            if (UniversalShapes.IsStruct(type, out var members))
                return new UniversalObjectType(members.Select(m => new UniversalObjectMember(m.Label, ConvertType(substitutions, extraInfo, m))).ToCountable());
            throw new NotSupportedException($"The type {type} has no universal form.");
        }
    }

    public class PlainUniversalToLambdaTypeConverter : IUniversalToLambdaTypeConverter
    {
        public virtual MetaType ConvertType(UniversalType type) => type.Switch(
            simple => simple.Switch<MetaType>(() => new NamedType("STRING"), () => new NamedType("NUM"), () => new NamedType("BOOL")),
            list => CompositeType.Of("LIST", ConvertType(list.ItemType)),
            obj => UniversalShapes.Struct(obj.Members.Select(m => ConvertType(m.Type).WithLabel(m.Name))),
            tree => CompositeType.Of("TREE", ConvertType(tree.ItemType)));
    }

    public class PlainLambdaToUniversalConverter : PlainLambdaToUniversalTypeConverter, ILambdaToUniversalConverter
    {
        public static readonly PlainLambdaToUniversalConverter Instance = new PlainLambdaToUniversalConverter();

        /// <summary>Writes the value that the thunk gives, following its type.</summary>
        public virtual IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer)
        {
            type = substitutions.Apply(type);
            if (type is NamedType named)
            {
                switch (named.Name)
                {
                    case "STRING": return thunk.GetLiteralValue<string>().Select(v => { if (v == null) writer.Null(); else writer.Value(v); return LambdaVoid.Value; });
                    case "NUM": return thunk.GetLiteralValue<double>().Select(v => { writer.Value(v); return LambdaVoid.Value; });
                    case "BOOL": return thunk.GetLiteralValue<bool>().Select(v => { writer.Value(v); return LambdaVoid.Value; });
                }
            }
            if (type is CompositeType c && c.Head == "LIST" && c.Members.Count == 2)
                return thunk.Cast<IListValue<ILambdaValue>>().Continue(list => writer.ListAction(WriteItems(async, substitutions, c.Members[1], list, writer)));
            if (UniversalShapes.IsStruct(type, out var members))
                return thunk.Cast<StructValue>().Continue(value => writer.ObjectAction(WriteMembers(async, substitutions, members, value, 0, writer)));
            return StackMonad.Fail<LambdaVoid>(new NotSupportedException($"The type {type} has no universal form."));
        }

        private IStackAction<LambdaVoid> WriteItems(bool async, Substitutions substitutions, MetaType itemType, IListValue<ILambdaValue> list, IUniversalDataWriter writer) =>
            list.ReadListLazy((head, tail) => ConvertValue(async, substitutions, itemType, head, writer)
                .Continue(_ => tail.Continue(rest => WriteItems(async, substitutions, itemType, rest, writer))), LambdaVoid.Value.Complete());

        private IStackAction<LambdaVoid> WriteMembers(bool async, Substitutions substitutions, IReadOnlyList<MetaType> members, StructValue value, int index, IUniversalDataWriter writer) =>
            index >= members.Count ? LambdaVoid.Value.Complete()
                : writer.MemberAction(index, ConvertValue(async, substitutions, members[index], value.Values[index], writer))
                    .Continue(_ => WriteMembers(async, substitutions, members, value, index + 1, writer));
    }

    public class PlainUniversalToLambdaConverter : PlainUniversalToLambdaTypeConverter, IUniversalToLambdaConverter
    {
        public static readonly PlainUniversalToLambdaConverter Instance = new PlainUniversalToLambdaConverter();

        /// <summary>Reads a value of the type; lists and structs are read when their parts are.</summary>
        public virtual IStackAction<ILambdaValue> ConvertValue(Substitutions substitutions, MetaType type, IUniversalDataReader reader)
        {
            type = substitutions.Apply(type);
            if (type is NamedType named)
            {
                switch (named.Name)
                {
                    case "STRING": return StackMonad.CompleteOrFail<ILambdaValue>(() => StringValue.Create(reader.ReadString() ?? ""));
                    case "NUM": return StackMonad.CompleteOrFail<ILambdaValue>(() => NumberValue.Create(reader.ReadNumber()));
                    case "BOOL": return StackMonad.CompleteOrFail<ILambdaValue>(() => BooleanValue.Create(reader.ReadBoolean()));
                }
            }
            if (type is CompositeType c && c.Head == "LIST" && c.Members.Count == 2)
                return StackMonad.Replace(() => StackMonad.Complete<ILambdaValue>(new LazyLambdaCountable<ILambdaValue>(
                    reader.ReadArray().Select(item => StackMonad.Replace(() => ConvertValue(substitutions, c.Members[1], item))).ToCountable(), 0)));
            if (UniversalShapes.IsStruct(type, out var members))
                return StackMonad.Complete<ILambdaValue>(new StructValue(members.Select(m =>
                    StackMonad.Replace(() => ConvertValue(substitutions, m, reader.ReadProperty(m.Label)))).ToCountable()));
            return StackMonad.Fail<ILambdaValue>(new NotSupportedException($"The type {type} has no universal form."));
        }
    }

    public static class UniversalToLambdaConverterHelpers
    {
        /// <summary>Reads a value of the reader's own type.</summary>
        public static IStackAction<ILambdaValue> ConvertValue(IUniversalToLambdaConverter converter, IUniversalDataReader reader) =>
            converter.ConvertValue(Substitutions.Empty, converter.ConvertType(reader.Type), reader);
    }

    /// <summary>Joins a converter each way.</summary>
    public class ExplicitConverter : IConverter
    {
        public ILambdaToUniversalConverter ToUniversal { get; }
        public IUniversalToLambdaConverter ToLambda { get; }
        public ExplicitConverter(ILambdaToUniversalConverter toUniversal, IUniversalToLambdaConverter toLambda) { ToUniversal = toUniversal; ToLambda = toLambda; }
        public UniversalType ConvertType(Substitutions substitutions, IExtraInfo extraInfo, MetaType type) => ToUniversal.ConvertType(substitutions, extraInfo, type);
        public IStackAction<LambdaVoid> ConvertValue(bool async, Substitutions substitutions, MetaType type, IStackAction<ILambdaValue> thunk, IUniversalDataWriter writer) =>
            ToUniversal.ConvertValue(async, substitutions, type, thunk, writer);
        public MetaType ConvertType(UniversalType type) => ToLambda.ConvertType(type);
        public IStackAction<ILambdaValue> ConvertValue(Substitutions substitutions, MetaType type, IUniversalDataReader reader) => ToLambda.ConvertValue(substitutions, type, reader);
    }

    public class PlainConverter : ExplicitConverter
    {
        public static readonly PlainConverter Instance = new PlainConverter();
        private PlainConverter() : base(PlainLambdaToUniversalConverter.Instance, PlainUniversalToLambdaConverter.Instance) { }
    }

    /// <summary>Writing as stack actions.</summary>
    public static class DataWriterActions
    {
        public static IStackAction<LambdaVoid> ValueAction(this IUniversalDataWriter writer, string value) => StackMonad.CompleteOrFail(() =>
        {
            writer.Value(value);
            return LambdaVoid.Value;
        });

        public static IStackAction<LambdaVoid> ObjectAction<T>(this IUniversalDataWriter writer, IStackAction<T> members) =>
            StackMonad.CompleteOrFail(() => { writer.StartObject(); return 0; }).Continue(_ => members).Select(_ => { writer.EndObject(); return LambdaVoid.Value; });

        public static IStackAction<LambdaVoid> ListAction<T>(this IUniversalDataWriter writer, IStackAction<T> items) =>
            StackMonad.CompleteOrFail(() => { writer.StartArray(); return 0; }).Continue(_ => items).Select(_ => { writer.EndArray(); return LambdaVoid.Value; });

        /// <summary>Writes the member at this position of the open object.</summary>
        public static IStackAction<LambdaVoid> MemberAction<T>(this IUniversalDataWriter writer, int index, IStackAction<T> value) =>
            StackMonad.CompleteOrFail(() => { writer.PropertyIndex(index); return 0; }).Continue(_ => value).Select(_ => LambdaVoid.Value);
    }
}
