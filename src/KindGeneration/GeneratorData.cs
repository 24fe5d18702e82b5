/*
 * Collects JSON snapshots of picked page elements, asks the page-side generator script to turn
 * them into identifier/kind suggestions, and turns those suggestions into uniquely named kinds and
 * struct members of a scraper project. Add and Data share the Elements list under Locker, and the
 * stopwatch started by the first Add lowers the item cap as time passes. The static naming helpers
 * feed CreateMembers, which AddKinds and AddExtract both call before registering the new kinds in
 * project.Kinds; AddExtract also rewrites an assignment on an environment page.
 */
using CefSharpScraper.Project;
using CefSharpShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace CefSharpScraper.KindGeneration
{
    public class GeneratorData
    {
        /// <summary>
        /// HasEnoughData needs at least this many stored elements.
        /// </summary>
        private readonly int MinItems = 3;
        private readonly int MaxItemsLow = 5;
        private readonly int MaxItemsHigh = 10;
        private const int MAX_LENGTH = 64;

        private readonly object Locker = new object();
        private readonly List<string> Elements = new List<string>();
        private readonly Stopwatch Stopwatch = new Stopwatch();

        public ICountable<string> Data => GetData();

        public bool HasEnoughData => Data.Count >= MinItems;
        /// <summary>
        /// Starts at 10 and drops by one for every 10 seconds since the first Add, but never below
        /// 5: after 30 s it is 10 - 3 = 7, and after 60 s it is max(5, 4) = 5; Convert.ToInt32
        /// rounds fractional values.
        /// </summary>
        private int MaxItems => Convert.ToInt32(Math.Max(MaxItemsLow, MaxItemsHigh - Stopwatch.Elapsed.TotalSeconds / 10));

        /// <summary>
        /// A word starts with any letter or digit and continues only with lowercase letters, digits
        /// or underscores, so each uppercase letter begins a new word.
        /// </summary>
        private static readonly Regex WordRegex = new Regex("[A-Za-z0-9][a-z0-9_]*", RegexOptions.Compiled);
        /// <summary>
        /// Capitalises each regex word and drops everything between matches: "product-name" gives
        /// "ProductName", "fooBar" gives "FooBar", "my_var" gives "My_var", and "HTML" stays "HTML"
        /// because every capital is its own word.
        /// </summary>
        public static string MakePascalCase(string text)
        {
            StringBuilder builder = new StringBuilder();
            for (Match match = WordRegex.Match(text); match.Success; match = match.NextMatch())
            {
                string value = match.ToString();
                if (value.Length > 0)
                {
                    string lower = value.ToLowerInvariant();
                    builder.Append(char.ToUpperInvariant(lower[0]) + lower.Substring(1));
                }
            }
            return builder.ToString();
        }

        public static string MakeCamelCase(string text)
        {
            string result = MakePascalCase(text);
            if (result.Length > 0)
                result = char.ToLowerInvariant(result[0]) + result.Substring(1);
            return result;
        }

        public static string MakeName(string identifier, bool firstLower)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return firstLower ? "parameter" : "Parameter";
            string result = firstLower ? MakeCamelCase(identifier) : MakePascalCase(identifier);
            if (string.IsNullOrWhiteSpace(result))
                return firstLower ? "parameter" : "Parameter";
            if (char.IsDigit(result[0]))
                result = $"{(firstLower ? '_' : '@')}{result}";
            return result.Length <= MAX_LENGTH ? result : result.Substring(0, MAX_LENGTH);
        }

        /// <summary>
        /// Returns true while the count stays below the current MaxItems, which tells the caller it
        /// may keep adding.
        /// </summary>
        public bool Add(string json)
        {
            lock (Locker)
            {
                if (Elements.Count == 0)
                    Stopwatch.Start();
                Elements.Add(json);
                return MaxItems > Elements.Count;
            }
        }

        /// <summary>
        /// The stored strings are inserted unquoted into a JavaScript array literal, so each one
        /// must already be a JSON value; the script's string result is deserialized as the
        /// suggestion list.
        /// </summary>
        public async Task<List<GeneratorResult>> GetResult(IReadOnlyBrowser browser, int timeout)
        {
            var result = await browser.EvaluateReadOnlyScript(-1, $"window.___generator.resolve([{Strings.Join(Data, ",")}]);", timeout);
            return JsonConvert.DeserializeObject<List<GeneratorResult>>((string)result.Result);
        }

        /// <summary>
        /// Works on the page's current selection instead of the stored elements, and throws with
        /// the script's message when the evaluation fails.
        /// </summary>
        public async static Task<List<GeneratorResult>> GenerateFromSelection(IReadOnlyBrowser browser, int timeout)
        {
            var result = await browser.EvaluateReadOnlyScript(-1, "___generator.resolve(___selection.getElements().map(e => ___$JSON.parse(___generator.getElements(e))))", timeout);
            if (!result.Success) throw new Exception(result.Message);
            return JsonConvert.DeserializeObject<List<GeneratorResult>>((string)result.Result);
        }

        private ICountable<string> GetData()
        {
            // Taking the lock keeps the snapshot from overlapping an Add that is changing the
            // list.
            lock (Locker)
                return Countable.ToCountable(Elements);
        }

        /// <summary>
        /// If "Price" and "Price2" are in the set, the suggestion "Price" becomes "Price3". The
        /// chosen name is added to the set, so later calls that share the set cannot return it
        /// again.
        /// </summary>
        private static string UniqueName(string suggested, HashSet<string> existing)
        {
            string deconflicted = suggested;
            int nextNumber = 2;
            while (existing.Contains(deconflicted))
            {
                deconflicted = $"{suggested}{nextNumber}";
                nextNumber++;
            }
            existing.Add(deconflicted);
            return deconflicted;
        }

        public static string MakeUniqueParameterName(string identifier, HashSet<string> localNames)
            => UniqueName(MakeName(identifier, true), localNames);
        public static IReadOnlyList<GeneratorMember> CreateMembers(ScraperProject project, IEnumerable<GeneratorResult> elements)
        {
            // Kind names must not clash with any global name already in the project's type
            // environment.
            HashSet<string> existingKinds = new HashSet<string>(
                    TypeEnvironment.GetTypes(
                            project.EnvManager.Environment).Globals.Select(g => g.Name));
            // A new set for each call, so parameter names are unique only within this batch.
            HashSet<string> local = new HashSet<string>();
            List<GeneratorMember> namePairs = new List<GeneratorMember>();
            foreach (var element in elements)
            {
                string parameterName = UniqueName(MakeName(element.Identifier, true), local);
                // Two elements named "price" give parameters price and price2 and kinds
                // Select.Price and Select.Price2, unless those kinds already exist. The NamedKind
                // gets the name with the "Select." prefix removed.
                string kindName = UniqueName("Select." + MakeName(element.Identifier, false), existingKinds);
                namePairs.Add(
                    new GeneratorMember(
                        parameterName,
                        kindName,
                        new NamedKind(
                            kindName.Substring("Select.".Length),
                            element.Kind)));
            }
            return namePairs;
        }
        public static IReadOnlyList<GeneratorMember> CreateMembers(ScraperProject project, params GeneratorResult[] elements)
            => CreateMembers(project, (IEnumerable<GeneratorResult>)elements);
        public static GeneratorMember CreateMember(ScraperProject project, string identifier, string kind)
            => CreateMembers(project, new GeneratorResult[] { new GeneratorResult { Identifier = identifier, Kind = kind } })[0];

        /// <summary>
        /// Names the members and registers their kinds without touching any code.
        /// </summary>
        public static IReadOnlyList<GeneratorMember> AddKinds(IEnumerable<GeneratorResult> elements, ScraperProject project)
        {
            var namePairs = CreateMembers(project, elements);
            project.Kinds.AddRange(namePairs.Select(m => m.Kind));
            return namePairs;
        }
        public static IReadOnlyList<GeneratorMember> AddExtract(IEnumerable<GeneratorResult> elements, ScraperProject project, EnvironmentManager.Page<ICodedTopElement> envPage, IAssignmentElement assignment, ILambdaTerm term)
        {
            var namePairs = CreateMembers(project, elements);
            try
            {
                // Matches only the child that equals the given term.
                bool ReplaceChild(ILambdaTerm trm) => trm == term;

                ICodedElementGenerator gen = envPage.Generator;
                // Builds @Core.Unit applied to a struct in which each member parameter is bound to
                // a do block reading its kind, for example price bound to Select.Price.
                IApplicationTerm extract = TermGenerator.App(
                    gen.Term,
                    "@Core.Unit",
                    gen.Term.CreateStruct(
                        namePairs.Select(
                            member => gen.Term.CreateStructMember(
                                TermGenerator.CreateParameter(gen.Term, member.MemberName),
                                gen.Term.CreateDoBlock(
                                    TermGenerator.CreateDoBlockItem(
                                        gen.Term,
                                        TermGenerator.Var(gen.Term, member.KindName))))).ToCountable()));

                IAssignmentElement newAssignment =
                    (IAssignmentElement)
                    CodedElementGenerator.ReplaceChildren(
                        gen,
                        assignment,
                        elem => Maybe.WhenAs<ILambdaTerm>(elem).If(ReplaceChild).Select(trm => extract));
                // Kinds are registered before the page is changed, and the catch removes them
                // again and rethrows, so a failure leaves project.Kinds without them.
                project.Kinds.AddRange(namePairs.Select(m => m.Kind));
                envPage.Replace(assignment, newAssignment);
                return namePairs;
            }
            catch 
            {
                project.Kinds.RemoveRange(namePairs.Select(m=>m.Kind));
                throw;
            }
        }
    }
}
