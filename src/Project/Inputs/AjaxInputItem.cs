using CefSharpScraper.Lambda;
using CefSharpShared;
using CefSharpShared.Net;
using Newtonsoft.Json;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    /// <summary>
    /// An input item that downloads text from a URL and deserializes it using JSON syntax.
    /// </summary>
    public class AjaxInputItem : IJsonSchemaItem, IUniversalFunctionItem, INamed
    {
        /// <summary>
        /// Gets the name of this item.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the JSON schema of this item.
        /// </summary>
        public string Schema { get; }

        /// <summary>
        /// Gets the type of this item.
        /// </summary>
        public ParameterizedUniversalType UniversalType { get; }

        /// <summary>
        /// Instantiates a new instance of the ajax input class.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="schema">The JSON schema of the item.</param>
        public AjaxInputItem(string name, string schema)
        {
            this.Name = name;
            this.Schema = schema;
            // The reader takes a single string parameter named url, and the result type comes from
            // the item's JSON schema.
            this.UniversalType = new ParameterizedUniversalType(TreeLanguage.Core.Cache.UniversalType.FromJsonSchema(this.Schema), Countable.Units
                (
                NamedPair.Create("url", UniversalSimpleTypeKind.STRING)
                ));
        }

        /// <summary>
        /// Creates a new <see cref="IUniversalDataReader"/> instance with the given arguments.
        /// </summary>
        /// <param name="context">The environment context.</param>
        /// <param name="arguments">The argument values with which to instantiate the reader.</param>
        /// <returns>Returns a monad containing the created <see cref="IUniversalDataReader"/> instance or an
        ///     appropriate error.</returns>
        public IErrorMonad<IUniversalDataReader> CreateReader(IContext context, ICountable<ILambdaValue> arguments)
        {
            IScraperContext scraperContext = context as IScraperContext;
            // The call uses a 60-second timeout. When the context is not a scraper context, or it
            // has no browser, a null browser is passed to the proxy lookup.
            var sender = HttpRequest.WebRequest(((ILiteralValue<string>)arguments[0]).Value, null, 
                60 * 1000, false, ProxyManager.Instance.GetNonBrowserProxy(scraperContext?.Browser?.ReadOnlyBrowser));

            // Only JSON parse errors become error monads. Failures from the request itself
            // propagate as exceptions.
            try
            {
                // The arguments are expected to match UniversalType.Parameters, so index 0 is the
                // url string.
                return ErrorMonad.Unit<IUniversalDataReader>(new ForgivingJsonDataReader(sender.BodyText, this.UniversalType.ResultType));
            }
            catch (JsonReaderException error)
            {
                return ErrorMonad.Error<IUniversalDataReader>(error);
            }
        }

        /// <summary>
        /// Creates a default <see cref="AjaxInputItem"/> instance.
        /// </summary>
        public static AjaxInputItem CreateDefault(string name)
        {
            // The default schema describes a single string.
            return new AjaxInputItem(name, "{ \"type\": \"string\" }");
        }
    }
}
