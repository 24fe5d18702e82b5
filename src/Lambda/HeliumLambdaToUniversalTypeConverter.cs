/*
 * Maps lambda meta types to universal types. SEQUENCE, PSTATES and PARALLEL composites become
 * lists, STATE is unwrapped to its inner type, TREE becomes a tree type, and the named VOID maps
 * to a string. Any other case falls back to the plain converter.
 */
using System.Collections.Immutable;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public class HeliumLambdaToUniversalTypeConverter : PlainLambdaToUniversalTypeConverter
    {
        public static readonly HeliumLambdaToUniversalTypeConverter Instance =
            new HeliumLambdaToUniversalTypeConverter();

        /// <summary>
        /// Inner types are read from composite.Members[1], so these composites need at least two
        /// members, and member 0 is ignored. Conversion recurses: a SEQUENCE whose second member is
        /// a STATE of X becomes a list of X's universal type.
        /// </summary>
        public override UniversalType ConvertType(Substitutions substitutions, IExtraInfo extraInfo, MetaType type)
        {
            return type.CompositeOrNamed<UniversalType>(substitutions, (name, composite) =>
                {
                    switch (name)
                    {
                        case "SEQUENCE":
                        case "PSTATES":
                        case "PARALLEL":
                            return new UniversalListType(ConvertType(substitutions, extraInfo,
                                composite.Members[1])).Just();
                        case "STATE":
                            return ConvertType(substitutions, extraInfo, composite.Members[1]).Just();
                        case "TREE":
                            return new UniversalTreeType(ConvertType(substitutions, extraInfo,
                                composite.Members[1])).Just();
                        // Returning Nothing from either branch hands the type to base.ConvertType
                        // through the Else at the end.
                        default:
                            return Maybe.Nothing<UniversalType>();
                    }
                }, name =>
                {
                    // VOID has no members, so it is matched as a plain name rather than as a
                    // composite.
                    if (name == "VOID")
                        return UniversalSimpleType.String.Just();
                    return Maybe.Nothing<UniversalType>();
                })
                .Else(() => base.ConvertType(substitutions, extraInfo, type));
        }
    }
}
