/*
 * Stores a sequence of coded top elements as a single source text, joining each element's Code
 * with newlines. They are rebuilt by compiling that text with LambdaCompiler through the supplied
 * generator, and Empty holds empty code.
 */
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableCodedTopElements
    {
        public static readonly SerializableCodedTopElements Empty = new SerializableCodedTopElements
        {
            Code = ""
        };

        public string Code { get; set; }

        /// <summary>
        /// For example, elements "a = 1" and "b = 2" become "a = 1", a newline, then "b = 2".
        /// Splitting the text back into elements is left to the compiler.
        /// </summary>
        public static SerializableCodedTopElements Serialize(IEnumerable<ICodedTopElement> elements) => new SerializableCodedTopElements
        {
            Code = string.Join(System.Environment.NewLine, elements.Select(e => e.Code))
        };

        public static IReadOnlyCollection<ICodedTopElement> Deserialize(ICodedElementGenerator generator, SerializableCodedTopElements source) =>
            LambdaCompiler.CompileTopElements(generator, source.Code).AsReadOnlyList();
    }
}
