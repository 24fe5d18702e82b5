/*
 * Delegate that turns an evaluation context and argument values into a stack action producing a
 * lambda value.
 */
using System.Collections.Generic;
using HeliumExtensionsCore;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
namespace CefSharpScraper.LambdaExtensions
{
    public delegate IStackAction<ILambdaValue> Evaluator(EvaluationContext context, IEnumerable<object> values);
}
