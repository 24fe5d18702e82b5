// Stand-in for the maker's TreeLanguage library (not available): the code elements of the scripting
// language. This plain stand-in builds terms and keeps their code text; it does not type-check or
// evaluate them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>Any piece of code: it knows its text and its direct children.</summary>
    public interface ICodedElement
    {
        string Code { get; }
        IReadOnlyList<ICodedElement> Children { get; }
    }

    public interface ILambdaTerm : ICodedElement { }

    public interface IVariableTerm : ILambdaTerm
    {
        string Name { get; }
        /// <summary>A name with a module part (such as Core.Map) refers to a global.</summary>
        bool IsGlobal { get; }
    }

    public interface IApplicationTerm : ILambdaTerm { }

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

    public interface ITopElement : INamed { }

    public interface ICodedTopElement : ITopElement, ICodedElement { }

    public interface IAssignmentElement : ICodedTopElement
    {
        ILambdaTerm Value { get; }
    }

    /// <summary>Makes terms of one term source.</summary>
    public interface ILambdaTermGenerator
    {
        IVariableTerm Var(string name);
        IApplicationTerm App(ILambdaTerm function, params ILambdaTerm[] arguments);
        ILambdaTerm Abs(string parameter, ILambdaTerm body);
        ILiteralTerm<T> CreateLiteral<T>(T value);
        IDoBlockItem CreateDoBlockItem(ILambdaTerm term);
        IDoBlockTerm CreateDoBlock(params IDoBlockItem[] items);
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
        public IDoBlockItem CreateDoBlockItem(ILambdaTerm term) => new TermDoBlockItem(term);
        public IDoBlockTerm CreateDoBlock(params IDoBlockItem[] items) => new DoBlockTerm(items);
        public IAssignmentElement CreateAssignment(string name, ILambdaTerm value, string comment = null) => new AssignmentElement(name, value, comment);
    }

    public abstract class CodedElement : ICodedElement
    {
        public abstract string Code { get; }
        public virtual IReadOnlyList<ICodedElement> Children => new ICodedElement[0];
        public override string ToString() => Code;
    }

    public class VariableTerm : CodedElement, IVariableTerm
    {
        public string Name { get; }
        public VariableTerm(string name) { Name = name; }
        public bool IsGlobal => Name.Contains('.');
        public override string Code => Name;
    }

    public class ApplicationTerm : CodedElement, IApplicationTerm
    {
        public readonly ILambdaTerm Function;
        public readonly IReadOnlyList<ILambdaTerm> Arguments;
        public ApplicationTerm(ILambdaTerm function, IReadOnlyList<ILambdaTerm> arguments) { Function = function; Arguments = arguments; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Function }.Concat(Arguments).ToList();
        public override string Code => Function.Code + "(" + string.Join(", ", Arguments.Select(a => a.Code)) + ")";
    }

    public class AbstractionTerm : CodedElement, ILambdaTerm
    {
        public readonly string Parameter;
        public readonly ILambdaTerm Body;
        public AbstractionTerm(string parameter, ILambdaTerm body) { Parameter = parameter; Body = body; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Body };
        public override string Code => Parameter + " => " + Body.Code;
    }

    public class LiteralTerm<T> : CodedElement, ILiteralTerm<T>
    {
        public T Value { get; }
        public LiteralTerm(T value) { Value = value; }
        public override string Code => Value is IFormattable f && !(Value is DateTime) ? f.ToString(null, CultureInfo.InvariantCulture)
            : Value is bool b ? (b ? "true" : "false") : JsonConvert.ToString(Convert.ToString(Value, CultureInfo.InvariantCulture));
    }

    public class TermDoBlockItem : CodedElement, ITermDoBlockItem
    {
        public ILambdaTerm Term { get; }
        public TermDoBlockItem(ILambdaTerm term) { Term = term; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Term };
        public override string Code => Term.Code;
    }

    public class DoBlockTerm : CodedElement, IDoBlockTerm
    {
        public readonly IReadOnlyList<IDoBlockItem> Items;
        public DoBlockTerm(IReadOnlyList<IDoBlockItem> items) { Items = items; }
        public IDoBlockItem FirstItem => Items.FirstOrDefault();
        public override IReadOnlyList<ICodedElement> Children => Items;
        public override string Code => "{ " + string.Join("; ", Items.Select(i => i.Code)) + " }";
    }

    public class AssignmentElement : CodedElement, IAssignmentElement
    {
        public string Name { get; }
        public ILambdaTerm Value { get; }
        public readonly string Comment;
        public AssignmentElement(string name, ILambdaTerm value, string comment = null) { Name = name; Value = value; Comment = comment; }
        public override IReadOnlyList<ICodedElement> Children => new[] { Value };
        public override string Code => (Comment == null ? "" : "// " + Comment + Environment.NewLine) + Name + " = " + Value.Code;
    }

    /// <summary>The term source of the program's own generated code.</summary>
    public class InternalTermSource
    {
        public static readonly InternalTermSource Instance = new InternalTermSource();
        public static readonly ICodedElementGenerator Generator = new CodeTermGenerator();
    }
}

namespace TreeLanguage.Core.TypeChecking
{
    /// <summary>A type of the language, kept as its written form.</summary>
    public class MetaType
    {
        public readonly string Code;
        public MetaType(string code) { Code = code; }
        public override string ToString() => Code;
    }
}
