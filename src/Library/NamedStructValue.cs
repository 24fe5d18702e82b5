/*
 * Struct value whose members also carry names, holding names and values as two parallel lists that
 * Members pairs back up.
 */
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Library
{
    /*****************************************************************************************************************/
    /***                                                    Value types                                            ***/
    /*****************************************************************************************************************/
    public class NamedStructValue : StructValue
    {
        public ICountable<string> Names { get; }
        public ICountable<ILambdaValue> LambdaValues { get; }

        /// <summary>
        /// Rebuilt on every read by zipping Names with LambdaValues position by position.
        /// </summary>
        public ICountable<INamedPair<ILambdaValue>> Members { get { return NamedPair.ZipToPairs(Names, LambdaValues).ToCountable(); } }

        /// <summary>
        /// The base StructValue receives each value wrapped in an already completed stack action.
        /// </summary>
        NamedStructValue(ICountable<string> names, ICountable<ILambdaValue> lambdaValues) : base(lambdaValues.SelectEager(StackMonad.Complete<ILambdaValue>))
        {
            Names = names;
            LambdaValues = lambdaValues;
        }

        /// <summary>
        /// Splits the pairs while keeping their order, so index i in both lists comes from pair i.
        /// </summary>
        public NamedStructValue(System.Collections.Generic.IReadOnlyList<INamedPair<ILambdaValue>> pairs):this(NamedPair.Names(pairs).ToCountable(), NamedPair.Values(pairs).ToCountable())
        {

        }
    }
}
