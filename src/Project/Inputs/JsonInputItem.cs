using CefSharpScraper.Lambda;
using Newtonsoft.Json;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using Utilities;

namespace CefSharpScraper.Project.Inputs
{
    public class JsonInputItem : IJsonSchemaItem, IUniversalFunctionItem, INamed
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
        /// Instantiates a new instance of the JSON input class.
        /// </summary>
        /// <param name="name">The name of the item.</param>
        /// <param name="schema">The JSON schema of the item.</param>
        public JsonInputItem(string name, string schema)
        {
            this.Name = name;
            this.Schema = schema;
            // The function takes one string parameter named json, and its text is parsed against
            // the schema.
            this.UniversalType = new ParameterizedUniversalType(TreeLanguage.Core.Cache.UniversalType.FromJsonSchema(this.Schema),
                   Countable.Unit(NamedPair.Create("json", UniversalSimpleTypeKind.STRING)));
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
            // Index 0 holds the json string, as fixed by the single parameter declared in the
            // constructor.
            var literal = ((ILiteralValue<string>)arguments[0]);

            try
            {
                // Only JsonReaderException is turned into an error. Other exceptions, including a
                // failed cast above, propagate.
                return ErrorMonad.Unit<IUniversalDataReader>(new ForgivingJsonDataReader(literal.Value, this.UniversalType.ResultType));
            }
            catch (JsonReaderException error)
            {
                return ErrorMonad.Error<IUniversalDataReader>(error);
            }
        }

        public static JsonInputItem CreateDefault(string name)
        {
            // The default schema describes a single string.
            return new JsonInputItem(name, "{ \"type\": \"string\" }");
        }
    }
}
