// Stand-in for the maker's TreeLanguage library (not available): the language's types. This plain
// stand-in keeps a type as the tree of its written form ("<LIST <PAIR ELEM a>>", "NUM:delay") and
// answers the questions the program asks of it; it does no type inference.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>The types the language itself defines.</summary>
    public enum BuiltInTypes { String, Number, Bool, Void, Element, Type, List, Pair, Function, Sequence, Tree, Continue, Struct }
}

namespace TreeLanguage.Core.TypeChecking
{
    /// <summary>A type: a name (NUM), a variable (a), or a composite whose first member is its head.</summary>
    public abstract class MetaType
    {
        /// <summary>The label a parameter is written with ("NUM:delay"), or null.</summary>
        public string Label { get; protected set; }

        public abstract string Code { get; }
        public override string ToString() => Label == null ? Code : Code + ":" + Label;

        public static MetaType Parse(string code)
        {
            var types = ParseAll(code);
            if (types.Count != 1) throw new FormatException($"'{code}' is not one type.");
            return types[0];
        }

        /// <summary>The types of a signature such as "STRING <LIST STRING>".</summary>
        public static IReadOnlyList<MetaType> ParseAll(string code)
        {
            var tokens = Regex.Matches(code ?? "", @"[<>()]|[^\s<>()]+").Cast<Match>().Select(m => m.Value).ToList();
            var position = 0;
            var result = new List<MetaType>();
            while (position < tokens.Count) result.Add(ParseOne(tokens, ref position));
            return result;
        }

        private static MetaType ParseOne(List<string> tokens, ref int position)
        {
            var token = tokens[position++];
            if (token == "<" || token == "(")
            {
                var close = token == "<" ? ">" : ")";
                var members = new List<MetaType>();
                while (position < tokens.Count && tokens[position] != close) members.Add(ParseOne(tokens, ref position));
                if (position >= tokens.Count) throw new FormatException("A composite type is not closed.");
                position++;
                var labelled = position < tokens.Count && tokens[position].StartsWith(":");
                var type = new CompositeType(members);
                if (labelled) type.Label = tokens[position++].Substring(1).Trim();
                return type;
            }
            if (token == ">" || token == ")") throw new FormatException("Unexpected end of a composite type.");
            var parts = token.Split(new[] { ':' }, 2);
            MetaType simple = char.IsLower(parts[0].FirstOrDefault()) ? (MetaType)new TypeVariable(parts[0]) : new NamedType(parts[0]);
            if (parts.Length > 1)
            {
                var label = parts[1];
                if (label.Length == 0 && position < tokens.Count && tokens[position] != ">" && tokens[position] != "<") label = tokens[position++];
                simple.Label = label;
            }
            return simple;
        }

        public MetaType WithLabel(string label)
        {
            var copy = (MetaType)MemberwiseClone();
            copy.Label = label;
            return copy;
        }

        /// <summary>Gives the head name and the composite to the first function, or a plain name to the second.</summary>
        public IMaybe<R> CompositeOrNamed<R>(Substitutions substitutions, Func<string, CompositeType, IMaybe<R>> composite, Func<string, IMaybe<R>> named)
        {
            var type = substitutions.Apply(this);
            if (type is CompositeType c && c.Members.Count > 0 && c.Members[0] is NamedType head) return composite(head.Name, c);
            if (type is NamedType n) return named(n.Name);
            return Maybe.Nothing<R>();
        }

        public IMaybe<FunctionType> WhenFunction(Substitutions substitutions) =>
            CompositeOrNamed(substitutions, (name, c) => name == "FUNC" ? Maybe.Just(new FunctionType(c)) : Maybe.Nothing<FunctionType>(), _ => Maybe.Nothing<FunctionType>());

        /// <summary>This type with its free variables renamed apart; the stand-in keeps it as it is.</summary>
        public MetaType Independize() => this;
    }

    public class NamedType : MetaType
    {
        public readonly string Name;
        public NamedType(string name) { Name = name; }
        public override string Code => Name;
    }

    public class TypeVariable : MetaType
    {
        public readonly string Name;
        public TypeVariable(string name) { Name = name; }
        public override string Code => Name;
    }

    public class CompositeType : MetaType
    {
        public readonly IReadOnlyList<MetaType> Members;
        public CompositeType(IReadOnlyList<MetaType> members) { Members = members; }
        public override string Code => "<" + string.Join(" ", Members) + ">";
        public string Head => (Members.FirstOrDefault() as NamedType)?.Name;

        public static CompositeType Of(string head, params MetaType[] arguments) => new CompositeType(new MetaType[] { new NamedType(head) }.Concat(arguments).ToList());

        public static CompositeType SingleItem(BuiltInTypes type, MetaType item, ExplicitOrigin origin) => Of(StaticEnvironment.Name(type), item);
        public static CompositeType Stree(MetaType item, ExplicitOrigin origin) => Of("TREE", item);

        /// <summary>A function type: the arguments (with their names as labels), then the result.</summary>
        public static CompositeType Function(IEnumerable<FunctionArgument> arguments, MetaType result) =>
            Of("FUNC", arguments.Select(a => a.Type.WithLabel(a.Name)).Concat(new[] { result }).ToArray());
    }

    public class FunctionType
    {
        public readonly IReadOnlyList<MetaType> Arguments;
        public readonly MetaType ResultType;
        public FunctionType(CompositeType function)
        {
            Arguments = function.Members.Skip(1).Take(function.Members.Count - 2).ToList();
            ResultType = function.Members.Last();
        }

        public IReadOnlyList<MetaType> Parameters => Arguments;
    }

    public class FunctionArgument
    {
        public readonly string Name;
        public readonly MetaType Type;
        public FunctionArgument(string name, MetaType type) { Name = name; Type = type; }
    }

    /// <summary>Where a type was made; the stand-in only keeps the text.</summary>
    public class ExplicitOrigin
    {
        public readonly string Description;
        private ExplicitOrigin(string description) { Description = description; }
        public static ExplicitOrigin Sequence(string description) => new ExplicitOrigin(description);
        public static ExplicitOrigin Stree(string description) => new ExplicitOrigin(description);
        public static ExplicitOrigin Action(string description) => new ExplicitOrigin(description);
    }

    /// <summary>What is known of type variables; the stand-in knows nothing of them.</summary>
    public class Substitutions
    {
        public static readonly Substitutions Empty = new Substitutions();
        public MetaType Apply(MetaType type) => type;
    }

    public class AttributeSet
    {
        public static readonly AttributeSet Empty = new AttributeSet();
    }

    /// <summary>A type with its attributes, as a global is declared.</summary>
    public class ClosedType
    {
        public readonly MetaType Type;
        public readonly AttributeSet Attributes;
        public ClosedType(MetaType type, AttributeSet attributes) { Type = type; Attributes = attributes; }
        public MetaType Independize() => Type.Independize();
        public override string ToString() => Type.ToString();
    }

    public static class StaticEnvironment
    {
        public static string Name(BuiltInTypes type)
        {
            switch (type)
            {
                case BuiltInTypes.String: return "STRING";
                case BuiltInTypes.Number: return "NUM";
                case BuiltInTypes.Bool: return "BOOL";
                case BuiltInTypes.Void: return "VOID";
                case BuiltInTypes.Element: return "ELEM";
                case BuiltInTypes.Continue: return "ACTION";
                case BuiltInTypes.Function: return "FUNC";
                default: return type.ToString().ToUpperInvariant();
            }
        }

        public static MetaType BuiltInType(BuiltInTypes type) => new NamedType(Name(type));
    }

    public static class TypeCompiler
    {
        public static ClosedType CompileGlobal(string code) => new ClosedType(MetaType.Parse(code), AttributeSet.Empty);
    }

    public static class NameFixing
    {
        /// <summary>The name of an unnamed parameter at this position.</summary>
        public static readonly Func<int, string> ParamGenerator = index => "param" + (index + 1);

        /// <summary>The parameters' names: their labels, else generated, made distinct by a number.</summary>
        public static ICountable<string> GetDistinctNames(this IReadOnlyList<MetaType> parameters, LambdaEnvironment.IExtraInfo extraInfo, Func<int, string> generator)
        {
            var names = new List<string>();
            for (var i = 0; i < parameters.Count; i++)
            {
                var name = parameters[i].Label ?? generator(i);
                var unique = name;
                for (var n = 2; names.Contains(unique); n++) unique = name + n;
                names.Add(unique);
            }
            return names.AsCountable();
        }
    }

    public static class GlobalType
    {
        public static MetaType Independize(ClosedType type) => type.Type.Independize();
    }
}
