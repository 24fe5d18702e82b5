/*
 * Calls the scripting environment's built-ins one at a time through Scripting.Call, on a fresh
 * project from ProjectFixture, with arguments wrapped by Scripting.Value. Each test checks either
 * the returned value or that the result has no value and carries an error. The tests cover JSON
 * parsing and reading by type, database queries with positional parameters, data export and
 * clearing, credentials and logging. They also cover the browser built-ins, which fail because the
 * context's browser has no engine.
 */
using System;
using System.IO;
using System.Linq;
using CefSharpScraper.Cryptography;
using CefSharpScraper.Data;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using CefSharpShared;
using TreeLanguage.Core;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using Xunit;
using static CefSharpScraper.UnitTests.Scripting;

namespace CefSharpScraper.UnitTests
{
    public class RuntimeTests : ProjectFixture
    {
        /// <summary>
        /// Parses a type written in the language's type syntax, with no substitutions or extra
        /// info, into the value that the JSON built-ins take as their first argument.
        /// </summary>
        static TypeValue Type(string code) => new TypeValue(MetaType.Parse(code), Substitutions.Empty, NoExtraInfo.Instance);

        /// <summary>
        /// A struct with a string name, a number age and a list of string tags.
        /// </summary>
        const string Person = "<STRUCT <PARAMETERS STRING:name NUM:age <LIST STRING>:tags>>";

        [Fact]
        public void EnvironmentHoldsTheRegisteredBuiltIns()
        {
            // The "@" prefix is part of a global's name, so both "@JSON.Parse" and "JSON.Read" are
            // looked up as written.
            var names = TypeEnvironment.GetTypes(HeliumCoreEnvironment.Instance).Globals.Select(g => g.Name).ToList();
            foreach (var name in new[] { "@Control.DeepEval", "Sequence.Make", "@JSON.Parse", "JSON.Read", "@Browser.Load", "Credentials.Load",
                "@Action.Extract", "Action.Log", "@Database.Query", "String.Download", "Transform.Slice", "Transform.DateTimeConversion" })
                Assert.Contains(name, names);
            // @Database.Query takes a query string and a list of string parameters and gives an
            // action that yields a list of structs.
            Assert.Equal("<FUNC STRING <LIST STRING> <ACTION <LIST <STRUCT a>>>>",
                ((IBuiltInElement)HeliumCoreEnvironment.Instance.Get("@Database.Query")).Type.ToString());
            Assert.Equal("a+b", ((ILiteralValue<string>)Call(Context, "Transform.Replace", Value("a-b"), Value("-"), Value("+")).Value).Value);
        }

        [Fact]
        public void JsonIsParsedAndStringifiedByType()
        {
            var parsed = Call(Context, "@JSON.Parse", Value(Type(Person)), Value("{\"name\":\"Ada\",\"age\":36,\"tags\":[\"x\",\"y\"]}"));
            var text = Call(Context, "@JSON.Stringify", Value(Type(Person)), Value(parsed.Value));
            // Numbers are stringified as doubles, so an age of 36 comes back as 36.0; the field
            // order follows the type.
            Assert.Equal("{\"name\":\"Ada\",\"age\":36.0,\"tags\":[\"x\",\"y\"]}", ((ILiteralValue<string>)text.Value).Value);
            // Text cut off after "name": is not valid JSON, so the parse gives a result with no
            // value instead of throwing.
            Assert.False(Call(Context, "@JSON.Parse", Value(Type(Person)), Value("{\"name\":")).HasValue);
        }

        [Fact]
        public void JsonReadGivesEachKindToItsHandler()
        {
            // Builds a one-argument function that prefixes the stringified value with its kind, so
            // the output shows which of the five handlers ran.
            IStackAction<ILambdaValue> Handler(string kind) => Value(new LambdaFunction(args => args[0].Select(v => (ILambdaValue)StringValue.Create(kind + ":" + LambdaValue.Stringify(v)))));
            // JSON.Read takes the text, a default string, and then the handlers in the order
            // string, bool, number, array, object.
            string Read(string json) => ((ILiteralValue<string>)Call(Context, "JSON.Read", Value(json), Value("default"),
                Handler("string"), Handler("bool"), Handler("number"), Handler("array"), Handler("object")).Value).Value;
            Assert.Equal("string:abc", Read("\"abc\""));
            Assert.Equal("number:2.5", Read("2.5"));
            // An array reaches the array handler whole; its nested object is stringified as JSON
            // text.
            Assert.Equal("array:[1, {\"a\":2}]", Read("[1,{\"a\":2}]"));
            // An object is passed as a list of (key, value) pairs.
            Assert.Equal("object:[(a, [1])]", Read("{\"a\":[1]}"));
            // JSON null matches none of the handlers, so the default string is returned.
            Assert.Equal("default", Read("null"));
        }

        [Fact]
        public void DatabaseBuiltInsRunOnTheProjectDatabaseWithParameters()
        {
            // The table is created directly on SpecificDatabase, the same database that the
            // built-ins run against.
            Project.SpecificDatabase.ExecuteNonQuery(null, "create table people (name TEXT, age INTEGER)");
            Func<string[], IStackAction<ILambdaValue>> list = items => Value(ListValue.ToLambda(items.Select(StringValue.Create)));
            // ?1 and ?2 take the list's items in order. The result 2 counts both inserted rows,
            // the parameterised one and the literal one.
            var inserted = Call(Context, "@Database.NonQuery", Value("insert into people values (?1, ?2), ('Bob', 40)"), list(new[] { "Ada", "36" }));
            Assert.Equal(2d, ((ILiteralValue<double>)inserted.Value).Value);
            // With ?1 bound to "30", both rows match and come back ordered by age; age is read
            // back as a double.
            var rows = Call(Context, "@Database.Query", Value("select name, age from people where age > ?1 order by age"), list(new[] { "30" }));
            var values = ((ILambdaCountable<StructValue>)rows.Value).Select(r => Read<string>(r.Values[0]) + Read<double>(r.Values[1]));
            Assert.Equal(new[] { "Ada36", "Bob40" }, values);
            // A query on an unknown table ends as a result with no value rather than an exception.
            Assert.False(Call(Context, "@Database.Query", Value("select * from nowhere"), list(new string[0])).HasValue);
        }

        [Fact]
        public void DataIsExportedAndCleared()
        {
            // Registers a data item whose storage is a table named "people"; ClearData later
            // empties that same table.
            var item = Project.Database.Add("people", new TreeLanguage.Core.Cache.UniversalListType(new TreeLanguage.Core.Cache.UniversalObjectType(new[] { new TreeLanguage.Core.Cache.UniversalObjectMember("name", TreeLanguage.Core.Cache.UniversalSimpleType.String) })));
            // Writes one object into the item's storage through a writer that the using block
            // disposes before the export runs.
            using (var writer = item.DatabaseItem.CreateWriter()) UniversalJson.Write(writer, item.UniversalType, Newtonsoft.Json.Linq.JToken.Parse("[{name:'Ada'}]"));
            // The export path is relative to ExportsPath, and its "out" subfolder is created as
            // needed.
            Assert.True(Call(Context, "Action.ExportQuery", Value("select name from people"), Value("out/people.csv"), Value(true)).HasValue);
            Assert.True(Call(Context, "@Action.ExportData", Value("people"), Value("people.xlsx"), Value(true), Value(true)).HasValue);
            // Exporting a data item that was never added gives a result with no value.
            Assert.False(Call(Context, "Action.ExportData", Value("nothing"), Value("x.csv"), Value(true)).HasValue);
            // The CSV holds a header line and one data line, each ended by CRLF.
            Assert.Equal("name\r\nAda\r\n", File.ReadAllText(Path.Combine(Project.ExportsPath, "out", "people.csv")));
            Assert.True(File.Exists(Path.Combine(Project.ExportsPath, "people.xlsx")));
            Assert.True(Call(Context, "Action.ClearData", Value("people")).HasValue);
            // After ClearData the table still exists, since the count query runs, but it holds no
            // rows.
            Assert.Equal(0L, Project.SpecificDatabase.ExecuteReadonlyScalar("select count() from people"));
        }

        [Fact]
        public void CredentialsAreReadByName()
        {
            // The credential store is saved and read inside Isolated.Run, and the context is built
            // on a project created in a new isolated home there.
            Isolated.Run(() =>
            {
                var data = Credentials.Load();
                data["shop"] = new Credential("me", "secret");
                Credentials.Save(data);
                var context = Scripting.Context(ScraperProject.Create(Isolated.NewHome(), "P"));
                // The lookup name " SHOP " finds the credential saved as "shop", so names are
                // matched after trimming and without regard to case.
                Assert.Equal("secret", ((ILiteralValue<string>)Call(context, "Credentials.GetPassword", Value(Call(context, "Credentials.Load", Value(" SHOP ")).Value)).Value).Value);
                // Credentials.Explicit builds a credential from the given username and password
                // without touching the store.
                Assert.Equal("you", ((ILiteralValue<string>)Call(context, "Credentials.GetUsername", Value(Call(context, "Credentials.Explicit", Value("you"), Value("pw")).Value)).Value).Value);
                // An unknown name gives an error result; the expected text is matched exactly as
                // the message spells it.
                Assert.Contains("Coulud not find credential 'other'", Call(context, "Credentials.Load", Value("other")).Error.Message);
            });
        }

        [Fact]
        public void LogGoesToTheBrowsersLog()
        {
            // The recording browser's Logged event is the sink; the handler joins the log type and
            // the message.
            var logged = "";
            ((ScrapingBrowser)Context.Browser.ReadOnlyBrowser).Logged += (type, status, message) => logged += type + ":" + message;
            // The number is logged as its text, with the log type Message.
            Assert.True(Call(Context, "Action.Log", Value(42)).HasValue);
            Assert.Equal("Message:42", logged);
        }

        [Fact]
        public void BrowserBuiltInsEndInTheMissingBrowserEngine()
        {
            // The element from Reset is the starting point for the browser built-ins that need a
            // loaded page.
            var start = Value(RecordedElement.Reset());
            // Each call needs a real page, but the context's browser wraps a ScrapingBrowser with
            // no engine, so each one fails with NoBrowserEngineException's text.
            foreach (var result in new[]
            {
                Call(Context, "@Browser.Load", start, Value("http://127.0.0.1/")),
                Call(Context, "@Browser.SelectCss", start, Value("a")),
                Call(Context, "@Browser.Extract", Value(RecordedElement.JustLoad("http://127.0.0.1/")), Value("Text")),
                Call(Context, "@Browser.EvalScript", start, Value("return 1;"), Value("null")),
            })
            {
                Assert.False(result.HasValue);
                Assert.Contains(NoBrowserEngineException.Text, result.Error.Message);
            }
            // Extracting "Url" from a JustLoad element succeeds without an engine and returns the
            // URL the element recorded.
            Assert.Equal("http://127.0.0.1/", ((ILiteralValue<string>)Call(Context, "@Browser.Extract", Value(RecordedElement.JustLoad("http://127.0.0.1/")), Value("Url")).Value).Value);
        }
    }
}
