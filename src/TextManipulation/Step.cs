using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.TextManipulation
{
    public interface IGenericValue
    {
        string Name { get; }
        object Value { get; set; }
    }

    public enum StepType
    {
        /// <summary>
        /// The numbers are explicit so persisted step types stay stable across changes to this
        /// list.
        /// </summary>
        Slice = 0,
        Replace = 1,
        Regex = 2,
        DateTimeConversion = 3
    }

    public class GenericValue<T> : IGenericValue
    {
        public string Name { get; }
        public T Value { get; set; }
        object IGenericValue.Value { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        public GenericValue(string name, T value) { Name = name; Value = value; }
    }

    /// <summary>
    /// One transformation of a text gatherer. Its parameters are the values it keeps, serializes
    /// and passes to its built-in function in generated code.
    /// </summary>
    public abstract class Step
    {
        public abstract StepType StepType { get; }
        public int StepNumber { get; set; }
        public abstract IReadOnlyList<IGenericValue> Parameters { get; }

        public abstract string Run(string text);

        protected abstract Step CreateEmpty();

        /// <summary>
        /// The name of the built-in function that runs this step on a text.
        /// </summary>
        public string FunctionName => Consts.STEP_MODULE + "." + StepType;

        public IEnumerable<object> Serialize() => Parameters.Select(p => p.Value);

        public void Deserialize(ICountable<object> values)
        {
            for (var i = 0; i < values.Count && i < Parameters.Count; i++) Parameters[i].Value = values[i];
        }

        public Step Clone()
        {
            var step = CreateEmpty();
            step.StepNumber = StepNumber;
            step.Deserialize(Serialize().ToCountable());
            return step;
        }

        /// <summary>
        /// Applies this step's function to the text term, with the step's parameters as literals.
        /// </summary>
        public ILambdaTerm ProduceApplication(ILambdaTermGenerator gen, ILambdaTerm text, Func<ILambdaTerm, ILambdaTerm> wrapTerm)
        {
            var arguments = Parameters.Select(p => wrapTerm(p.Value is string s ? gen.CreateLiteral(s) : (ILambdaTerm)gen.CreateLiteral(Convert.ToDouble(p.Value))));
            return gen.App(FunctionName, new[] { text }.Concat(arguments).ToArray());
        }

        public override string ToString() => StepNumber + ". " + StepType;

        /// <summary>
        /// One built-in function per kind of step: it takes the text and the step's parameters and
        /// gives the step's result.
        /// </summary>
        public static IEnumerable<ITopElement> GetTopElements() =>
            new Step[] { new Slice(), new Replace(), new RegexManipulation(), new DateTimeConversion() }.Select(prototype =>
                BuiltInMaker.LazyFunction(prototype.FunctionName,
                    "STRING:text " + string.Join(" ", prototype.Parameters.Select(p => (p.Value is string ? "STRING:" : "NUM:") + p.Name.Replace(" ", ""))),
                    "STRING",
                    args => StackMonad.Select(StackMonad.Sequence(args.AsLinkedList()), values =>
                    {
                        var step = prototype.CreateEmpty();
                        step.Deserialize(values.Skip(1).Select(v => ((ILiteralValue)v).Value).ToCountable());
                        return (ILambdaValue)StringValue.Create(step.Run((string)((ILiteralValue)values[0]).Value));
                    })));
    }
}
