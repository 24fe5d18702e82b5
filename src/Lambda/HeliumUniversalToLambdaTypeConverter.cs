/*
 * Maps universal types back to lambda metatypes, turning list and tree types into sequence and
 * tree composites over a recursively converted item type, and leaving simple and object types to
 * the base converter.
 */
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.TypeChecking;

namespace CefSharpScraper.Lambda
{
    public class HeliumUniversalToLambdaTypeConverter : PlainUniversalToLambdaTypeConverter
    {
        public override MetaType ConvertType(UniversalType type)
        {
            return type.Switch(simple => base.ConvertType(type), list => CompositeType.SingleItem(BuiltInTypes.Sequence, ConvertType(list.ItemType), ExplicitOrigin.Sequence("SEQUENCE")), obj => base.ConvertType(obj), tree => CompositeType.Stree(ConvertType(tree.ItemType), ExplicitOrigin.Stree("HeliumUniversalToLambdaTypeConverter Tree")));
        }

        /// <summary>
        /// Single shared instance; the class holds no state of its own.
        /// </summary>
        public static readonly HeliumUniversalToLambdaTypeConverter Instance = new HeliumUniversalToLambdaTypeConverter();
    }
}
