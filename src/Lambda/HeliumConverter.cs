/*
 * Pairs a lambda-to-universal converter with a HeliumUniversalToLambdaConverter whose SequenceMode
 * is set per instance, and exposes both directions under their Helium types.
 */
using TreeLanguage.Core.Cache;

namespace CefSharpScraper.Lambda
{
    public class HeliumConverter : ExplicitConverter
    {
        /// <summary>
        /// AutoParallel and Instance share the same starting-page converter and differ only in
        /// sequence mode: Auto here, and the default Sync for Instance.
        /// </summary>
        public static readonly HeliumConverter AutoParallel =
            new HeliumConverter(StartingPageLambdaToUniversalConverter.Instance, SequenceMode.Auto);

        public static readonly HeliumConverter Instance =
            new HeliumConverter(StartingPageLambdaToUniversalConverter.Instance);

        public static readonly HeliumConverter CurrentPage =
            new HeliumConverter(CurrentPageLambdaToUniversalConverter.Instance);

        private HeliumConverter(ILambdaToUniversalConverter converter, SequenceMode sequenceMode = SequenceMode.Sync)
            : base(converter, new HeliumUniversalToLambdaConverter(sequenceMode))
        {
        }

        /// <summary>
        /// Binds a new HeliumLambdaToUniversalConverter to elem, so conversions run against that
        /// recorded element.
        /// </summary>
        public HeliumConverter(RecordedElement elem, SequenceMode sequenceMode = SequenceMode.Sync) : base(
            new HeliumLambdaToUniversalConverter(elem), new HeliumUniversalToLambdaConverter(sequenceMode))
        {
        }

        /// <summary>
        /// Hides the base property with a cast. Code holding an ExplicitConverter reference still
        /// gets the uncast base value.
        /// </summary>
        public new HeliumLambdaToUniversalConverter ToUniversal => (HeliumLambdaToUniversalConverter) base.ToUniversal;
        public new HeliumUniversalToLambdaConverter ToLambda => (HeliumUniversalToLambdaConverter) base.ToLambda;
    }
}
