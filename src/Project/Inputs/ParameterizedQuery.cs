/*
 * Models SQL templates with named @ placeholders and their typed arguments. ProduceQuery renders a
 * template for a given database by substituting each argument's escaped literal, and ReplaceValues
 * yields a copy with new values matched by position. QueryArgument.Compile turns user-entered text
 * into a typed literal, and the Sample variants keep that text beside the value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CefSharpScraper.Data;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    /// <summary>
    /// A parameterized SQL query.
    /// This type is specifically used for unknown parameter types to
    /// define only the parameter names and the query design.
    /// </summary>
    public class ParameterizedQuery
    {
        /// <summary>
        /// Order matters: ReplaceValues pairs new values with these arguments by position.
        /// </summary>
        public readonly ICountable<QueryArgument> Arguments;
        public readonly string Template;

        public ParameterizedQuery(string template, ICountable<QueryArgument> arguments)
        {
            this.Template = template;
            this.Arguments = arguments;
        }

        /// <summary>
        /// With no arguments the template comes back unchanged, even if it contains @ text.
        /// </summary>
        public string ProduceQuery(ISpecificDatabase database)
        {
            if (this.Arguments.Count == 0) // No replacements needed.
                return this.Template;

            // Each "@name" of the template is replaced once, by the argument of the longest name
            // that matches there, so @id does not rewrite part of @idx and a value's text is never
            // read as a placeholder.
            var names = this.Arguments.OrderByDescending(arg => arg.Name.Length).Select(arg => Regex.Escape(arg.Name));
            // Names are regex-escaped, so special characters in a name match literally; an @word
            // matching no name is left as is, and with duplicate names First takes the earliest
            // argument.
            return Regex.Replace(this.Template, "@(" + string.Join("|", names) + ")",
                match => this.Arguments.First(arg => arg.Name == match.Groups[1].Value).EscapeAndQuote(database));
        }

        /// <summary>
        /// Throws when counts differ, since Zip alone would silently drop the extra items; the
        /// template is reused and only the arguments change.
        /// </summary>
        public ParameterizedQuery ReplaceValues(ICountable<ILiteralValue> values)
        {
            if (this.Arguments.Count != values.Count)
                throw new ArgumentException("Replacement values must have the same number of elements.");

            var newArgs = this.Arguments.Zip(values, (arg, val) => arg.ReplaceValue(val)).ToCountable();
            return new ParameterizedQuery(this.Template, newArgs);
        }
    }

    /// <summary>
    /// A parameterized SQL query with structure and values.
    /// This type is used in the user interface for UI elements
    /// that take a user-provided value.
    /// </summary>
    public class SampleParameterizedQuery : ParameterizedQuery
    {
        /// <summary>
        /// The cast holds because the only constructor stores an
        /// ICountable&lt;SampleQueryArgument&gt; in the base field.
        /// </summary>
        public new ICountable<SampleQueryArgument> Arguments =>
            (ICountable<SampleQueryArgument>)base.Arguments;

        public SampleParameterizedQuery(string template, ICountable<SampleQueryArgument> arguments) :
            base(template, arguments)
        {
        }
    }

    /// <summary>
    /// Type decides how Value is cast in EscapeAndQuote, so Value must be the literal kind matching
    /// Type.
    /// </summary>
    public class QueryArgument
    {
        public readonly string Name;
        public readonly UniversalSimpleTypeKind Type;
        public readonly ILiteralValue Value;

        public QueryArgument(string name, UniversalSimpleTypeKind type, ILiteralValue value)
        {
            this.Name = name;
            this.Type = type;
            this.Value = value;
        }

        /// <summary>
        /// Trims, then accepts true or false in any case, or 1 or 0; e.g. " TRUE " gives true,
        /// while "yes" throws.
        /// </summary>
        private static bool CompileBoolean(string value)
        {
            string text = value.Trim();

            if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;

            if (text.Equals("1")) return true;
            if (text.Equals("0")) return false;

            throw new Exception($"Cannot convert value '{text}' to boolean.");
        }

        /// <summary>
        /// Name and Type are kept, so the new value must fit the existing Type or the cast in
        /// EscapeAndQuote throws.
        /// </summary>
        public QueryArgument ReplaceValue(ILiteralValue value)
        {
            return new QueryArgument(this.Name, this.Type, value);
        }

        private static ILiteralValue CompileValue(UniversalSimpleTypeKind type, string value)
        {
            switch (type)
            {
                case UniversalSimpleTypeKind.STRING:
                    return new StringValue(value);
                case UniversalSimpleTypeKind.NUMBER:
                    // double.Parse throws on text that is not a number.
                    return new NumberValue(double.Parse(value));
                case UniversalSimpleTypeKind.BOOLEAN:
                    return new BooleanValue(CompileBoolean(value));
                default:
                    throw new Exception("Unexpected universal simple type kind.");
            }
        }

        /// <summary>
        /// Keeps the raw text next to its compiled value; e.g. ("n", NUMBER, "42") yields UserText
        /// "42" and a NumberValue of 42.
        /// </summary>
        public static SampleQueryArgument Compile(string name, UniversalSimpleTypeKind type, string userText)
        {
            return new SampleQueryArgument(name, type, userText, CompileValue(type, userText));
        }

        /// <summary>
        /// Strings go through the database's own escaping; numbers are written in the invariant
        /// culture, so 2.5 becomes "2.5" and not "2,5"; booleans become 1 or 0.
        /// </summary>
        public string EscapeAndQuote(ISpecificDatabase database)
        {
            switch (this.Type)
            {
                case UniversalSimpleTypeKind.STRING:
                    return database.EscapeAndQuote(((ILiteralValue<string>)this.Value).Value);
                case UniversalSimpleTypeKind.NUMBER:
                    return ((ILiteralValue<double>)this.Value).Value.ToString(CultureInfo.InvariantCulture);
                case UniversalSimpleTypeKind.BOOLEAN:
                    return ((ILiteralValue<bool>)this.Value).Value ? "1" : "0";
                default:
                    throw new Exception("Unexpected universal simple type kind.");
            }
        }
    }

    public class SampleQueryArgument : QueryArgument
    {
        /// <summary>
        /// The text exactly as the user entered it, before compilation into Value.
        /// </summary>
        public readonly string UserText;

        public SampleQueryArgument(string name, UniversalSimpleTypeKind type, string userText, ILiteralValue value) :
            base(name, type, value)
        {
            this.UserText = userText;
        }
    }
}
