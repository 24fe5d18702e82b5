/*
 * Exposes a named kind as a built-in named Select.<kind name> with type (SEQUENCE STRING).
 */
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using CefSharpScraper.Lambda;

namespace CefSharpScraper.Project
{
    public class KindElement : BuiltInElement
    {
        private static readonly IStackAction<ILambdaValue> SelectKindThunk;
        private static readonly ClosedType ClosedType;

        /// <summary>
        /// The closed type and the SelectBy.SelectorName thunk are prepared once, and every
        /// KindElement shares them.
        /// </summary>
        static KindElement()
        {
            ClosedType = TypeCompiler.CompileGlobal($"(SEQUENCE STRING)");
            var term =
                TermGenerator.CreateVariable(InternalTermSource.Generator.Term, "SelectBy.SelectorName");
            SelectKindThunk = TypeEnvironment.PrepareToRun(HeliumCoreEnvironment.Instance, term, false).Thunk;
        }

        public KindElement(NamedKind namedKind)
            : base(KindDatabase.MODULE_NAME + "." + namedKind.Name, ClosedType, MakeThunk(namedKind.Name))
        {

        }

        /// <summary>
        /// Continues the shared thunk: once it yields a function, that function is applied to the
        /// kind's name as a string. This makes Select.Foo act like SelectBy.SelectorName applied to
        /// "Foo".
        /// </summary>
        private static IStackAction<ILambdaValue> MakeThunk(string name)
        {
            return SelectKindThunk.CastContinue<ILambdaFunction>(selectKind =>
            {
                return selectKind.ApplyToSingle(new StringValue(name));
            });
        }
    }
}
