// Stand-in for the maker's TreeLanguage library (not available): the code elements of the scripting
// language, written as the program's own generated code shows it: "(F a b)" applies F, "\x.body"
// is a function of x. This plain stand-in builds terms and keeps their code text; code it is given is kept as
// text in which the names are found (so globals can be renamed), and it is not type-checked or
// evaluated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>Any piece of code: it knows its text and its direct children.</summary>
    public interface ICodedElement
    {
        string Code { get; }
        IReadOnlyList<ICodedElement> Children { get; }
        /// <summary>The same element with other children, in the same places.</summary>
        ICodedElement WithChildren(IReadOnlyList<ICodedElement> children);
    }

    public interface ILambdaTerm : ICodedElement { }

    public interface IVariableTerm : ILambdaTerm
    {
        string Name { get; }
        /// <summary>A name with a module part (such as Core.Map) or an @ refers to a global.</summary>
        bool IsGlobal { get; }
        /// <summary>The global's module and member; nothing for a local name.</summary>
        IMaybe<GlobalVariableName> FullName { get; }
    }

    /// <summary>A global's name: "Module.SubName", or a sub-name without module ("@Name").</summary>
    public class GlobalVariableName
    {
        public readonly IMaybe<string> Module;
        public readonly string SubName;
        public GlobalVariableName(IMaybe<string> module, string subName) { Module = module; SubName = subName; }

        public static GlobalVariableName Parse(string name)
        {
            var text = name.TrimStart('@');
            var dot = text.LastIndexOf('.');
            return dot < 0 ? new GlobalVariableName(Maybe.Nothing<string>(), text) : new GlobalVariableName(Maybe.Just(text.Substring(0, dot)), text.Substring(dot + 1));
        }
    }

    public static class CodedElements
    {
        /// <summary>The element's children, their children, and so on.</summary>
        public static IEnumerable<ICodedElement> Descendants(this ICodedElement element) => element.Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    public interface IApplicationTerm : ILambdaTerm { }

    public interface IArrayTerm : ILambdaTerm
    {
        ICountable<ILambdaTerm> Items { get; }
    }

    public interface ILiteralTerm<out T> : ILambdaTerm
    {
        T Value { get; }
    }

    public interface IDoBlockItem : ICodedElement { }

    public interface ITermDoBlockItem : IDoBlockItem
    {
        ILambdaTerm Term { get; }
    }

    public interface IDoBlockTerm : ILambdaTerm
    {
        IDoBlockItem FirstItem { get; }
    }

    public interface IStructMember : ICodedElement { }

    public interface ITopElement : INamed { }

    public interface ICodedTopElement : ITopElement, ICodedElement { }

    public interface IAssignmentElement : ICodedTopElement
    {
        ILambdaTerm Value { get; }
    }

    /// <summary>Where code comes from: the program's own generated code, or the user's.</summary>
    public interface ITermSource
    {
        ICodedElementGenerator Generator { get; }
    }

    /// <summary>Makes terms of one term source.</summary>
    public interface ILambdaTermGenerator
    {
        IVariableTerm Var(string name);
        IApplicationTerm App(ILambdaTerm function, params ILambdaTerm[] arguments);
        ILambdaTerm Abs(string parameter, ILambdaTerm body);
        ILiteralTerm<T> CreateLiteral<T>(T value);
        IArrayTerm CreateArray(params ILambdaTerm[] items);
        IDoBlockItem CreateDoBlockItem(ILambdaTerm term);
        IDoBlockTerm CreateDoBlock(params IDoBlockItem[] items);
        ParameterElement CreateParameter(string name);
        IStructMember CreateStructMember(ParameterElement parameter, ILambdaTerm value);
        ILambdaTerm CreateStruct(ICountable<IStructMember> members);
    }

    public interface ITopElementGenerator
    {
        IAssignmentElement CreateAssignment(string name, ILambdaTerm value, string comment = null);
    }

    public interface ICodedElementGenerator
    {
        ILambdaTermGenerator Term { get; }
        ITopElementGenerator Top { get; }
    }

    /// <summary>The shorthand forms the program uses to build terms.</summary>
    public static class TermGenerator
    {
        public static IVariableTerm Var(ILambdaTermGenerator gen, string name) => gen.Var(name);
        public static IVariableTerm CreateVariable(ILambdaTermGenerator gen, string name) => gen.Var(name);
        public static IApplicationTerm App(this ILambdaTermGenerator gen, string function, params ILambdaTerm[] arguments) => gen.App(gen.Var(function), arguments);
        public static IDoBlockItem CreateDoBlockItem(ILambdaTermGenerator gen, ILambdaTerm term) => gen.CreateDoBlockItem(term);
        public static ParameterElement CreateParameter(ILambdaTermGenerator gen, string name) => gen.CreateParameter(name);
    }

    /// <summary>Rebuilds code with some of its elements replaced.</summary>
    public static class CodedElementGenerator
    {
        /// <summary>Replaces every element the function gives a replacement for; the others are walked into.</summary>
        public static ICodedElement Replace(ICodedElementGenerator generator, ICodedElement element, Func<ICodedElement, IMaybe<ICodedElement>> replace)
        {
            var replacement = replace(element);
            return replacement.HasValue ? replacement.Value : ReplaceChildren(generator, element, replace);
        }

        /// <summary>As Replace, below the element itself.</summary>
        public static ICodedElement ReplaceChildren(ICodedElementGenerator generator, ICodedElement element, Func<ICodedElement, IMaybe<ICodedElement>> replace)
        {
            var children = element.Children.Select(child => Replace(generator, child, replace)).ToList();
            return children.SequenceEqual(element.Children) ? element : element.WithChildren(children);
        }
    }

    /// <summary>Terms that hold their parts and write their code text.</summary>
    public class CodeTermGenerator : ILambdaTermGenerator, ITopElementGenerator, ICodedElementGenerator
    {
        public ILambdaTermGenerator Term => this;
        public ITopElementGenerator Top => this;

        public IVariableTerm Var(string name) => new VariableTerm(name);
        public IApplicationTerm App(ILambdaTerm function, params ILambdaTerm[] arguments) => new ApplicationTerm(function, arguments);
        public ILambdaTerm Abs(string parameter, ILambdaTerm body) => new AbstractionTerm(parameter, body);
        public ILiteralTerm<T> CreateLiteral<T>(T value) => new LiteralTerm<T>(value);
        public IArrayTerm CreateArray(params ILambdaTerm[] items) => new ArrayTerm(items.ToCountable());
        public IDoBlockItem CreateDoBlockItem(ILambdaTerm term) => new TermDoBlockItem(term);
        public IDoBlockTerm CreateDoBlock(params IDoBlockItem[] items) => new DoBlockTerm(items);
        public ParameterElement CreateParameter(string name) => new ParameterElement(name);
        public IStructMember CreateStructMember(ParameterElement parameter, ILambdaTerm value) => new StructMember(parameter, value);
        public ILambdaTerm CreateStruct(ICountable<IStructMember> members) => new StructTerm(members);
        public IAssignmentElement CreateAssignment(string name, ILambdaTerm value, string comment = null) => new CompiledAssignmentElement(name, value, comment);
    }

    public abstract class CodedElement : ICodedElement
    {
        public abstract string Code { get; }
        public virtual IReadOnlyList<ICodedElement> Children => new ICodedElement[0];
        public virtual ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => this;
        public override string ToString() => Code;
    }

    public class VariableTerm : CodedElement, IVariableTerm
    {
        public string Name { get; }
        public VariableTerm(string name) { Name = name; }
        public bool IsGlobal => Name.Contains('.') || Name.StartsWith("@");
        public IMaybe<GlobalVariableName> FullName => IsGlobal ? Maybe.Just(GlobalVariableName.Parse(Name)) : Maybe.Nothing<GlobalVariableName>();
        public override string Code => Name;
    }

    public class ParameterElement : CodedElement
    {
        public readonly IMaybe<string> Name;
        public ParameterElement(string name) { Name = Maybe.Just(name); }
        public override string Code => Name.Value;
    }

    public class ApplicationTerm : CodedElement, IApplicationTerm
    {
        public readonly ILambdaTerm Function;
        public readonly IReadOnlyList<ILambdaTerm> Arguments;
        public ApplicationTerm(ILambdaTerm function, IReadOnlyList<ILambdaTerm> arguments) { Function = function; Arguments = arguments; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Function }.Concat(Arguments).ToList();
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new ApplicationTerm((ILambdaTerm)children[0], children.Skip(1).Cast<ILambdaTerm>().ToList());
        public override string Code => "(" + string.Join(" ", new[] { Function }.Concat(Arguments).Select(a => a.Code)) + ")";
    }

    public class AbstractionTerm : CodedElement, ILambdaTerm
    {
        public readonly string Parameter;
        public readonly ILambdaTerm Body;
        public AbstractionTerm(string parameter, ILambdaTerm body) { Parameter = parameter; Body = body; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Body };
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new AbstractionTerm(Parameter, (ILambdaTerm)children[0]);
        public override string Code => "\\" + Parameter + "." + Body.Code;
    }

    public class LiteralTerm<T> : CodedElement, ILiteralTerm<T>
    {
        public T Value { get; }
        public LiteralTerm(T value) { Value = value; }
        public override string Code => Value is IFormattable f && !(Value is DateTime) ? f.ToString(null, CultureInfo.InvariantCulture)
            : Value is bool b ? (b ? "true" : "false") : JsonConvert.ToString(Convert.ToString(Value, CultureInfo.InvariantCulture));
    }

    public class ArrayTerm : CodedElement, IArrayTerm
    {
        public ICountable<ILambdaTerm> Items { get; }
        public ArrayTerm(ICountable<ILambdaTerm> items) { Items = items; }
        public override IReadOnlyList<ICodedElement> Children => Items;
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new ArrayTerm(children.Cast<ILambdaTerm>().ToCountable());
        public override string Code => "[" + string.Join(", ", Items.Select(i => i.Code)) + "]";
    }

    public class TermDoBlockItem : CodedElement, ITermDoBlockItem
    {
        public ILambdaTerm Term { get; }
        public TermDoBlockItem(ILambdaTerm term) { Term = term; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Term };
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new TermDoBlockItem((ILambdaTerm)children[0]);
        public override string Code => Term.Code;
    }

    public class DoBlockTerm : CodedElement, IDoBlockTerm
    {
        public readonly IReadOnlyList<IDoBlockItem> Items;
        public DoBlockTerm(IReadOnlyList<IDoBlockItem> items) { Items = items; }
        public IDoBlockItem FirstItem => Items.FirstOrDefault();
        public override IReadOnlyList<ICodedElement> Children => Items;
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new DoBlockTerm(children.Cast<IDoBlockItem>().ToList());
        public override string Code => "{ " + string.Join("; ", Items.Select(i => i.Code)) + " }";
    }

    public class StructMember : CodedElement, IStructMember
    {
        public readonly ParameterElement Parameter;
        public readonly ILambdaTerm Value;
        public StructMember(ParameterElement parameter, ILambdaTerm value) { Parameter = parameter; Value = value; }
        public override IReadOnlyList<ICodedElement> Children => new ICodedElement[] { Parameter, Value };
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new StructMember((ParameterElement)children[0], (ILambdaTerm)children[1]);
        public override string Code => Parameter.Code + ": " + Value.Code;
    }

    public class StructTerm : CodedElement, ILambdaTerm
    {
        public readonly ICountable<IStructMember> Members;
        public StructTerm(ICountable<IStructMember> members) { Members = members; }
        public override IReadOnlyList<ICodedElement> Children => Members;
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new StructTerm(children.Cast<IStructMember>().ToCountable());
        public override string Code => "(" + string.Join(", ", Members.Select(m => m.Code)) + ")";
    }

    /// <summary>
    /// Code kept as its text: the names in it are variable terms, and the text between them is
    /// kept as it is, so the code reads back the same and its globals can be renamed.
    /// </summary>
    public class TextTerm : CodedElement, ILambdaTerm, IDoBlockTerm, ITermDoBlockItem, IStructMember
    {
        private static readonly Regex Names = new Regex(@"""(?:[^""\\]|\\.)*""|(?<![\w.@])@?[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*");
        private readonly IReadOnlyList<ICodedElement> Parts;

        private TextTerm(IReadOnlyList<ICodedElement> parts) { Parts = parts; }

        public static TextTerm Parse(string code)
        {
            var parts = new List<ICodedElement>();
            var position = 0;
            foreach (Match match in Names.Matches(code))
            {
                if (match.Value.StartsWith("\"")) continue;
                if (match.Index > position) parts.Add(new TextPiece(code.Substring(position, match.Index - position)));
                parts.Add(new VariableTerm(match.Value));
                position = match.Index + match.Length;
            }
            if (position < code.Length) parts.Add(new TextPiece(code.Substring(position)));
            return new TextTerm(parts);
        }

        public override string Code => string.Concat(Parts.Select(p => p.Code));
        public override IReadOnlyList<ICodedElement> Children => Parts.Where(p => !(p is TextPiece)).ToList();
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children)
        {
            var next = children.GetEnumerator();
            return new TextTerm(Parts.Select(p => p is TextPiece ? p : next.MoveNext() ? next.Current : p).ToList());
        }

        public IDoBlockItem FirstItem => this;
        public ILambdaTerm Term => this;

        private class TextPiece : CodedElement
        {
            private readonly string Text;
            public TextPiece(string text) { Text = text; }
            public override string Code => Text;
        }
    }

    public class CompiledAssignmentElement : CodedElement, IAssignmentElement, INamedTopElement
    {
        public string Name { get; }
        public ILambdaTerm Value { get; }
        public readonly string Comment;
        public TopElementKind Kind => TopElementKind.Assignment;
        public CompiledAssignmentElement(string name, ILambdaTerm value, string comment = null) { Name = name; Value = value; Comment = comment; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Value };
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new CompiledAssignmentElement(Name, (ILambdaTerm)children[0], Comment);
        public override string Code => (Comment == null ? "" : "// " + Comment + Environment.NewLine) + Name + " = " + Value.Code;
    }

    /// <summary>The term source of the program's own generated code.</summary>
    public class InternalTermSource : ITermSource
    {
        public static readonly InternalTermSource Instance = new InternalTermSource();
        public static readonly ICodedElementGenerator Generator = new CodeTermGenerator();
        ICodedElementGenerator ITermSource.Generator => Generator;
    }
}

namespace TreeLanguage.Parsing
{
    using TreeLanguage.Core;

    /// <summary>
    /// The stand-in compiler: it finds the top-level "Name = ..." elements of code and keeps each
    /// value as text; it does not check the language.
    /// </summary>
    public static class LambdaCompiler
    {
        private static readonly Regex TopElement = new Regex(@"^(@?[A-Za-z_][\w]*(?:\.[A-Za-z_]\w*)*)[ \t]*=(?!=)", RegexOptions.Multiline);
        private static readonly Regex GlobalName = new Regex(@"^@?[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*$");

        public static IEnumerable<ICodedTopElement> CompileTopElements(ICodedElementGenerator generator, string code)
        {
            code = code ?? "";
            var matches = TopElement.Matches(code).Cast<Match>().ToList();
            if (matches.Count == 0 && code.Trim().Length > 0) throw new FormatException("The code holds no 'Name = ...' element.");
            if (matches.Count > 0 && code.Substring(0, matches[0].Index).Trim().Length > 0) throw new FormatException("Code before the first element: " + code.Substring(0, matches[0].Index).Trim());
            for (var i = 0; i < matches.Count; i++)
            {
                var end = i + 1 < matches.Count ? matches[i + 1].Index : code.Length;
                var start = matches[i].Index + matches[i].Length;
                yield return generator.Top.CreateAssignment(matches[i].Groups[1].Value, CompileTerm(generator, code.Substring(start, end - start).Trim()));
            }
        }

        public static CompiledAssignmentElement CompileAssignment(ICodedElementGenerator generator, string code)
        {
            var elements = CompileTopElements(generator, code).ToList();
            if (elements.Count != 1) throw new FormatException("The code is not one 'Name = ...' element.");
            return (CompiledAssignmentElement)elements[0];
        }

        public static ILambdaTerm CompileTerm(ICodedElementGenerator generator, string code) => TextTerm.Parse(code ?? "");

        /// <summary>The name as a global's name, or nothing when it cannot be one.</summary>
        public static IMaybe<string> FixCompileGlobalVariableName(string text)
        {
            var name = (text ?? "").Trim();
            return GlobalName.IsMatch(name) ? Maybe.Just(name) : Maybe.Nothing<string>();
        }

        private static readonly Regex MemberName = new Regex(@"^[A-Za-z_]\w*$");

        /// <summary>The name as a member of a module (the Name of Select.Name), or nothing when it cannot be one.</summary>
        public static IMaybe<string> FixNamespaceMember(string text)
        {
            var name = (text ?? "").Trim();
            return MemberName.IsMatch(name) ? Maybe.Just(name) : Maybe.Nothing<string>();
        }
    }
}
