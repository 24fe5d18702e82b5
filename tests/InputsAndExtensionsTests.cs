/*
 * Exercises the project's query, JSON and Ajax input items, extension methods turned into built-in
 * functions, deep evaluation of a sequence, and the selector script wrapper. Project and Context
 * come from the inherited fixture, and the statically imported Run and Call evaluate stack actions
 * in that context. Each input item's thunk evaluates to a function that Apply calls with argument
 * values. A sequence result is a pair whose First maps a start element to a list of pairs, and
 * SequenceValues reads the Second of each.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CefSharpScraper.Data;
using CefSharpScraper.Lambda;
using CefSharpScraper.LambdaExtensions;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using HeliumExtensionsCore;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;
using Xunit;
using static CefSharpScraper.UnitTests.Scripting;

namespace CefSharpScraper.UnitTests
{
    /// <summary>An extension as an extension assembly holds one.</summary>
    public class SumsExtension : HeliumExtension
    {
        /// <summary>
        /// The Guid set here is the key the test later uses to pick this extension out of those
        /// loaded from a folder.
        /// </summary>
        protected override IExtensionManifest CreateManifest() =>
            new ExtensionManifest { Guid = "5a1e0c6e-0000-4000-8000-000000000001", Name = "Sums", Module = "Sums", Version = "1.2" };

        /// <summary>
        /// The double parameters and result appear as NUM in the built-in's type, with the
        /// parameter names kept.
        /// </summary>
        [ExtensionMethod]
        public double Add(double a, double b) => a + b;

        /// <summary>
        /// As an action, the built-in's type ends in ACTION STRING and leaves out the
        /// EvaluationContext parameter. Only name is passed; the context supplies ProjectFolder.
        /// </summary>
        [ExtensionMethod(Action = true)]
        public string Hello(EvaluationContext context, string name) => "Hello " + name + " in " + Path.GetFileName(context.ProjectFolder);
    }

    public class InputsAndExtensionsTests : ProjectFixture
    {
        /// <summary>The values of a sequence, read from the start page.</summary>
        ILambdaValue[] SequenceValues(ILambdaValue sequence) =>
            ((ILambdaCountable<ILambdaValue>)Run(Context, ((ILambdaPair<ILambdaValue, ILambdaValue>)sequence).First
                .Continue(f => ((ILambdaFunction)f).ApplyToSingle(RecordedElement.Reset()))
                .Continue(list => ((IListValue<ILambdaValue>)list).ToCountable().Select(c => (ILambdaValue)ListValue.ToCountableLambda(c)))).Value)
            .Select(pair => Run(Context, ((ILambdaPair<ILambdaValue, ILambdaValue>)pair).Second).Value).ToArray();

        /// <summary>
        /// Runs a stack action with no context and no cancellation and stringifies the result;
        /// struct fields are held as such actions.
        /// </summary>
        static string Text(IStackAction<ILambdaValue> value) => LambdaValue.Stringify(StackMonad.Run(value, null, CancellationToken.None).Value);

        ILambdaValue Apply<T>(FunctionElement<T> element, params ILambdaValue[] args) where T : IUniversalFunctionItem =>
            Run(Context, element.Thunk.Continue(f => ((ILambdaFunction)f).ApplyTo(args))).Value;

        [Fact]
        public void QueryRunsItsSqlWithArguments()
        {
            Project.SpecificDatabase.ExecuteNonQuery(null, "create table people (name TEXT, age INTEGER); insert into people values ('Ada', 36), ('Bob', 20), ('Cy', 50)");
            // This query has one NUMBER argument named min. Applied to 30, it keeps the ages above
            // 30, giving 36 then 50 in age order, and drops 20.
            Project.Queries.Add(QueryInputItem.Create("Older", Project.SpecificDatabase,
                new SampleParameterizedQuery("select name, age from people where age > @min order by age", Countable.Unit(QueryArgument.Compile("min", UniversalSimpleTypeKind.NUMBER, "30")))));
            var rows = SequenceValues(Apply(Project.Queries.Elements.Single(), NumberValue.Create(30)));
            Assert.Equal(new[] { "{Ada, 36}", "{Cy, 50}" }, rows.Select(LambdaValue.Stringify));
            // One name may start another, and a value may hold a name: each placeholder is replaced once, whole.
            Project.Queries.Add(QueryInputItem.Create("Between", Project.SpecificDatabase,
                new SampleParameterizedQuery("select name, age from people where name <> @name and age > @age and age < @ageMax", Countable.Units(
                    QueryArgument.Compile("name", UniversalSimpleTypeKind.STRING, "x"), QueryArgument.Compile("age", UniversalSimpleTypeKind.NUMBER, "0"), QueryArgument.Compile("ageMax", UniversalSimpleTypeKind.NUMBER, "1")))));
            // With 30 and 45 only the row aged 36 lies strictly between, and the name argument
            // excludes no row. That result needs @age left untouched inside @ageMax and inside the
            // name value.
            rows = SequenceValues(Apply(Project.Queries.Elements.Single(q => q.ItemName == "Between"), StringValue.Create("ann@agency.example"), NumberValue.Create(30), NumberValue.Create(45)));
            Assert.Equal(new[] { "{Ada, 36}" }, rows.Select(LambdaValue.Stringify));
        }

        [Fact]
        public void JsonReaderReadsTextOfItsSchemaForgivingly()
        {
            Project.JsonReaders.Add(new JsonInputItem("Person", "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"age\":{\"type\":\"number\"}}}"));
            // The age arrives as a string and the name is missing. The struct's values follow the
            // schema's property order, so the name reads as empty and the string 41 passes for the
            // number.
            var person = (StructValue)Apply(Project.JsonReaders.Elements.Single(), StringValue.Create("{\"age\":\"41\"}"));
            Assert.Equal("", Text(person.Values[0]));
            Assert.Equal("41", Text(person.Values[1]));
        }

        [Fact]
        public void AjaxReaderFetchesFromAServer()
        {
            var listener = new HttpListener();
            // Picks a loopback port from 20000 to 39999. BeginGetContext is called once, so a
            // single request is answered with a JSON array of two strings.
            var port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(r =>
            {
                var context = listener.EndGetContext(r);
                var body = Encoding.UTF8.GetBytes("[\"a\",\"b\"]");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            try
            {
                Project.AjaxReaders.Add(new AjaxInputItem("Feed", "{\"type\":\"array\",\"items\":{\"type\":\"string\"}}"));
                // The result for the URL is read as a sequence of the array's items.
                var items = SequenceValues(Apply(Project.AjaxReaders.Elements.Single(), StringValue.Create($"http://127.0.0.1:{port}/feed")));
                Assert.Equal(new[] { "a", "b" }, items.Select(LambdaValue.Stringify));
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void ExtensionMethodsBecomeBuiltInsThatRunOnConvertedArguments()
        {
            var folder = Isolated.NewHome();
            // The test assembly, which holds SumsExtension, is copied into a new folder as
            // Sums.dll so that ExtensionManager.Load finds it there. The loaded extensions are
            // then indexed by the manifest's Guid.
            File.Copy(typeof(SumsExtension).Assembly.Location, Path.Combine(folder, "Sums.dll"));
            var extension = ExtensionManager.Load(folder)["5a1e0c6e-0000-4000-8000-000000000001"];
            var add = extension.BuiltIns.Single(b => b.Name == "Sums.Add");
            Assert.Equal("<FUNC NUM:a NUM:b NUM>", add.Type.ToString());
            var sum = Run(Context, add.Thunk.Continue(f => ((ILambdaFunction)f).ApplyTo(new ILambdaValue[] { NumberValue.Create(2), NumberValue.Create(3.5) })));
            Assert.Equal(5.5, ((ILiteralValue<double>)sum.Value).Value);
            var hello = extension.BuiltIns.Single(b => b.Name == "Sums.Hello");
            Assert.Equal("<FUNC STRING:name <ACTION STRING>>", hello.Type.ToString());
            // Hello is applied to the name alone, and the greeting ends with the name of the
            // fixture's project folder.
            var greeting = Run(Context, hello.Thunk.Continue(f => ((ILambdaFunction)f).ApplyTo(new ILambdaValue[] { StringValue.Create("Ada") })));
            Assert.Equal("Hello Ada in " + Path.GetFileName(Folder), ((ILiteralValue<string>)greeting.Value).Value);
        }

        [Fact]
        public void DeepEvaluationWritesASequenceOutAndReadsItBack()
        {
            // Builds a sequence in the shape SequenceValues reads. First maps the start element to
            // two pairs, pairing that element with x and with y, and Second is zero.
            var sequence = LambdaPair.Create(new LambdaFunction(args => args[0].Select(element => (ILambdaValue)ListValue.ToLambda(new[] { "x", "y" }
                .Select(text => LambdaPair.Create(element, StringValue.Create(text)))))), NumberValue.Create(0));
            var type = new TypeValue(MetaType.Parse("<SEQUENCE STRING>"), Substitutions.Empty, NoExtraInfo.Instance);
            // DeepEval gets the start element, the type and the sequence, and its result still
            // reads back as x then y.
            var forced = Call(Context, "@Control.DeepEval", Value(RecordedElement.Reset()), Value(type), Value(sequence));
            Assert.Equal(new[] { "x", "y" }, SequenceValues(forced.Value).Select(LambdaValue.Stringify));
        }

        [Fact]
        public void SelectorScriptKeepsItsJsonAndRefusesOtherCode()
        {
            // SetJSON wraps JSON in script text, and GetJSON takes it back out without the spaces.
            Assert.Equal("{\"css\":\"a\"}", SelectorScript.GetJSON(SelectorScript.SetJSON("{ \"css\": \"a\" }")));
            Assert.Equal("return global.getElementsBySelector({}, element);", SelectorScript.SetJSON("{}", true));
            // Script that is not such a wrapper is refused with this message.
            Assert.Equal("There was an error parsing the script content.", Assert.Throws<Exception>(() => SelectorScript.GetJSON("return 1;")).Message);
            // An array wrapped by SetJSON is refused on the way back out.
            Assert.Throws<Exception>(() => SelectorScript.GetJSON(SelectorScript.SetJSON("[1]")));
        }
    }
}
