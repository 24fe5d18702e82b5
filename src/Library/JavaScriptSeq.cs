/*
 * Wraps a JSON token received from JavaScript as a lambda value; the token stays in Data, and
 * Stringify returns the fixed text "JavaScriptSeq" rather than its contents.
 */
using Newtonsoft.Json.Linq;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;

namespace CefSharpScraper.Library
{
    public class JavaScriptSeq : ILambdaValue
    {
        public JToken Data { get; }

        public JavaScriptSeq(JToken data)
        {
            Data = data;
        }

        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options)
        {
            return StackMonad.Complete<ILiteralValue<string>>(StringValue.Create("JavaScriptSeq"));
        }
    }
}
