/*
 * Holds shared static state for a lambda type environment: a struct type string for crawl records,
 * one builder that Instance exposes, and a sequence field that starts as null.
 */
using Newtonsoft.Json;
using TreeLanguage.Core;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// Type signature string with eleven fields, each tagged STRING or NUM and written as
        /// tag:name, built as one concatenated literal.
        /// </summary>
        private const string CRAWL_BLOCK_TYPE = "<STRUCT <PARAMETERS" +
           " STRING:digest" +
           " STRING:fileName" +
           " NUM:length" +
           " STRING:mime" +
           " STRING:mimeDetected" +
           " NUM:offset" +
           " STRING:status" +
           " STRING:timestamp" +
           " STRING:url" +
           " STRING:urlKey" +
           " STRING:crawlUrl" +
           ">>";
        private static readonly EnvironmentBuilder _Builder;
        private static IStackAction<ILambdaValue> _NilSequence = null;
        /// <summary>
        /// Every caller gets the same static builder, typed as ITypeEnvironment.
        /// </summary>
        public static ITypeEnvironment Instance
        {
            get
            {
                return _Builder;
            }
        }
    }
}
