using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CefSharpScraper.TextManipulation
{
    /// <summary>
    /// Keeps the characters from Start up to End. A negative position counts from the end of the
    /// text, and an End of zero means the end of the text.
    /// </summary>
    public class Slice : Step
    {
        public readonly GenericValue<int> Start = new GenericValue<int>("Start", 0);
        public readonly GenericValue<int> End = new GenericValue<int>("End", 0);
        public override StepType StepType => StepType.Slice;
        public override IReadOnlyList<IGenericValue> Parameters => new IGenericValue[] { Start, End };
        protected override Step CreateEmpty() => new Slice();

        public override string Run(string text)
        {
            int Position(int index) => Math.Max(0, Math.Min(text.Length, index < 0 ? text.Length + index : index));
            var start = Position(Start.Value);
            var end = End.Value == 0 ? text.Length : Position(End.Value);
            return end > start ? text.Substring(start, end - start) : "";
        }
    }

    /// <summary>
    /// Replaces every occurrence of a text with another.
    /// </summary>
    public class Replace : Step
    {
        public readonly GenericValue<string> Find = new GenericValue<string>("Find", "");
        public readonly GenericValue<string> ReplaceWith = new GenericValue<string>("Replace With", "");
        public override StepType StepType => StepType.Replace;
        public override IReadOnlyList<IGenericValue> Parameters => new IGenericValue[] { Find, ReplaceWith };
        protected override Step CreateEmpty() => new Replace();

        public override string Run(string text) => string.IsNullOrEmpty(Find.Value) ? text : text.Replace(Find.Value, ReplaceWith.Value ?? "");
    }

    /// <summary>
    /// Replaces every match of a regular expression; the replacement may refer to groups ($1).
    /// </summary>
    public class RegexManipulation : Step
    {
        public readonly GenericValue<string> Pattern = new GenericValue<string>("Pattern", "");
        public readonly GenericValue<string> Replacement = new GenericValue<string>("Replacement", "");
        public override StepType StepType => StepType.Regex;
        public override IReadOnlyList<IGenericValue> Parameters => new IGenericValue[] { Pattern, Replacement };
        protected override Step CreateEmpty() => new RegexManipulation();

        public override string Run(string text) => Regex.Replace(text, Pattern.Value ?? "", Replacement.Value ?? "");
    }

    /// <summary>
    /// Reads a date and time written in one format and writes it in another; a text that does not
    /// fit the input format is left as it is.
    /// </summary>
    public class DateTimeConversion : Step
    {
        public readonly GenericValue<string> InputFormat = new GenericValue<string>("Input Format", "");
        public readonly GenericValue<string> OutputFormat = new GenericValue<string>("Output Format", "yyyy-MM-dd HH:mm:ss");
        public override StepType StepType => StepType.DateTimeConversion;
        public override IReadOnlyList<IGenericValue> Parameters => new IGenericValue[] { InputFormat, OutputFormat };
        protected override Step CreateEmpty() => new DateTimeConversion();

        public override string Run(string text)
        {
            var parsed = string.IsNullOrEmpty(InputFormat.Value)
                ? DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
                : DateTime.TryParseExact(text.Trim(), InputFormat.Value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
            return parsed ? date.ToString(OutputFormat.Value, CultureInfo.InvariantCulture) : text;
        }
    }
}
