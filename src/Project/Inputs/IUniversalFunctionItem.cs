/*
 * Declares a named item with a parameterized universal type that builds a reader from a context
 * and argument list, returning it wrapped in an IErrorMonad.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    public interface IUniversalFunctionItem : INamed
    {
        ParameterizedUniversalType UniversalType { get; }
        IErrorMonad<IUniversalDataReader> CreateReader(IContext context, ICountable<ILambdaValue> arguments);
    }
}
