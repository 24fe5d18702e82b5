using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Parsing;
using Utilities;

namespace CefSharpScraper.Project
{
    /// <summary>
    /// A script file containing a Lambda function.
    /// </summary>
    public class Script : IJavaScriptItem, INamed
    {
        /// <summary>
        /// The marker must stay unchanged, because Encode writes it and GetScriptType reads it back
        /// from code already saved in projects.
        /// </summary>
        private const string TYPE_CODE = "c463WMsf";
        /// <summary>
        /// Because of IgnoreCase the type name may be in any case, but Enum.Parse below matches
        /// case-sensitively, so a name whose case differs falls back to Raw.
        /// </summary>
        private static readonly Regex TypeRegex = new Regex(@"^//c463WMsf <([A-Z]+)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Gets the name of this script.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the source code of this script.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Gets the type of this script.
        /// </summary>
        public ScriptType Type => this.GetScriptType();

        /// <summary>
        /// Instantiates a new instance of the Script class.
        /// </summary>
        /// <param name="name">The name of the script.</param>
        /// <param name="code">The source code of the script.</param>
        public Script(string name, string code)
        {
            this.Name = name;
            this.Code = code;
        }

        /// <summary>
        /// Gets the type of this script.
        /// </summary>
        /// <returns>Returns the script's type.</returns>
        private ScriptType GetScriptType()
        {
            // Any failure to read the header, such as a type name that is not a ScriptType member,
            // is swallowed and the script is treated as Raw.
            try
            {
                // The exact prefix with a trailing space is checked before the regex, so code
                // without the header never reaches Enum.Parse.
                if (this.Code.StartsWith("//" + TYPE_CODE + " "))
                {
                    string typeName = TypeRegex.Match(this.Code).Groups[1].ToString();
                    return (ScriptType)Enum.Parse(typeof(ScriptType), typeName);
                }
            }
            catch { }

            return ScriptType.Raw;
        }

        /// <summary>
        /// Encodes the type and code of a script as the Code property of a Script.
        /// </summary>
        /// <param name="type">The type of the script.</param>
        /// <param name="code">The code of the script.</param>
        /// <returns></returns>
        public static string Encode(ScriptType type, string code)
        {
            // The result has the form "//c463WMsf <Selector>" followed by a newline and then the
            // code, which is the shape GetScriptType expects.
            return "//" + TYPE_CODE + " <" + type + ">" + Environment.NewLine + code;
        }
    }

    /// <summary>
    /// Handles the content of a CS scrape function.
    /// </summary>
    public static class SelectorScript
    {
        /// <summary>
        /// The word JSON in the template is a placeholder that SetJSON replaces and GetJSON
        /// extracts.
        /// </summary>
        public const string TEMPLATE = "return global.getElementsBySelector(JSON, element);";

        /// <summary>
        /// Gets the JSON content of a selector script.
        /// </summary>
        public static string GetJSON(string code)
        {
            try
            {
                // This matches the code against the template and captures whatever stands where
                // the JSON placeholder is.
                var parameters = Utils.JsTemplateParser.Parse(TEMPLATE, code, "JSON");

                var jsonToken = parameters["JSON"].Context.Code.ParseJToken();

                // Only an object is accepted, so an array or primitive between the template's
                // fixed parts is rejected.
                if (!(jsonToken is JObject))
                    throw new Exception("This is not a JSON object.");

                return jsonToken.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception error)
            {
                // Every failure, including a code that does not match the template, comes out as
                // this one exception with the cause as inner exception.
                throw new Exception("There was an error parsing the script content.", error);
            }
        }

        /// <summary>
        /// Sets the JSON content of a selector script.
        /// </summary>
        public static string SetJSON(string json, bool asScript = false)
        {
            // This is plain text substitution with no check, so the caller must pass valid JSON
            // for GetJSON to read it back.
            string result = TEMPLATE.Replace("JSON", json);

            if (asScript == false)
            {
                return Script.Encode(ScriptType.Selector, result);
            }
            else
            {
                return result;
            }
        }
    }

    public class ScriptDatabase : ElementDatabase<CompiledAssignmentElement, Script>
    {
        public ScriptDatabase(EnvironmentManager envManager, IEnumerable<Script> scripts) :
            base(InternalTermSource.Instance, envManager, CreateElement, scripts)
        {
        }

        private static CompiledAssignmentElement CreateElement(Script e)
        {
            // The script code is escaped into a string literal, so every script becomes an
            // assignment of its source text to Script.<Name>.
            string code = $"Script.{e.Name} = {StringValue.Escape(e.Code)}";
            return LambdaCompiler.CompileAssignment(InternalTermSource.Generator, code);
        }
    }
}
