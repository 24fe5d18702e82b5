/*
 * Pairs a result type with named, simple-typed parameters to describe a function item's signature,
 * and maps those parameters onto the lambda language's built-in types for type checking.
 */
using System;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    public class ParameterizedUniversalType
    {
        public readonly UniversalType ResultType;
        public readonly ICountable<INamedPair<UniversalSimpleTypeKind>> Parameters;

        /// <summary>
        /// Rebuilt from Parameters on each read, keeping names and order; e.g. (url, STRING)
        /// becomes (url, String).
        /// </summary>
        public ICountable<INamedPair<BuiltInTypes>> LambdaParameters => 
            this.Parameters.SelectLazy(p => NamedPair.Create(p.Name, GetLambdaType(p.Value)));

        public ParameterizedUniversalType(UniversalType resultType, ICountable<INamedPair<UniversalSimpleTypeKind>> parameters)
        {
            this.ResultType = resultType;
            this.Parameters = parameters;
        }

        /// <summary>
        /// Throws for any kind other than STRING, NUMBER or BOOLEAN.
        /// </summary>
        private static BuiltInTypes GetLambdaType(UniversalSimpleTypeKind simpleType)
        {
            switch (simpleType)
            {
                case UniversalSimpleTypeKind.STRING:
                    return BuiltInTypes.String;
                case UniversalSimpleTypeKind.NUMBER:
                    return BuiltInTypes.Number;
                case UniversalSimpleTypeKind.BOOLEAN:
                    return BuiltInTypes.Bool;
                default:
                    throw new Exception("Unexpected universal simple type kind.");
            }
        }
    }
}
