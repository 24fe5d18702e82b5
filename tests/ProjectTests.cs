/*
 * Tests that a scraper project survives being written to its .hss file and read back. Each test
 * gets its own folder from Isolated.NewHome and creates projects with ScraperProject.Create. It
 * then reopens them through ScraperProject.Load, often after editing the saved XML text directly
 * to simulate a file changed outside the program. The tests cover the defaults a new project gets,
 * the round trip of each kind of content, the prompt for changed code, reporting of required
 * extensions, read-only opening, per-project settings and the version upgrade. xUnit makes a new
 * instance per test, so Dispose removes that test's folder tree.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.TextManipulation;
using CefSharpShared.Utils;
using TreeLanguage.Core.Cache;
using Utilities;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// One fresh folder per test instance; every project of the test lives in a subfolder named
        /// after the project.
        /// </summary>
        readonly string Folder = Isolated.NewHome();
        /// <summary>
        /// The recursive delete removes every project subfolder together with its .hss and
        /// Data.sqlite files.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);

        /// <summary>
        /// Creates the subfolder before ScraperProject.Create writes into it, so the files land at
        /// Folder/name/name.hss, the path that Load and EditProjectFile rebuild.
        /// </summary>
        ScraperProject Create(string name = "Shop")
        {
            var folder = Path.Combine(Folder, name);
            Directory.CreateDirectory(folder);
            return ScraperProject.Create(folder, name);
        }

        /// <summary>
        /// Rebuilds the same path that Create used. The extension-error callback does nothing and
        /// the out result is discarded; openOnBadCode stays null unless the test expects the
        /// prompt.
        /// </summary>
        ScraperProject Load(string name = "Shop", bool readOnly = false, Func<bool> openOnBadCode = null) =>
            ScraperProject.Load(Path.Combine(Folder, name, name + ".hss"), readOnly, openOnBadCode, _ => { }, out _);

        /// <summary>
        /// A fresh project is on disk as soon as it is created, and HasChanges is false even though
        /// the built-in extractors, gatherers, block list and placeholder assignment were filled
        /// in.
        /// </summary>
        [Fact]
        public void NewProjectHasItsFilesAndDefaults()
        {
            using (var project = Create())
            {
                Assert.True(File.Exists(Path.Combine(Folder, "Shop", "Shop.hss")));
                Assert.True(File.Exists(Path.Combine(Folder, "Shop", "Data.sqlite")));
                Assert.Contains(project.Extractors, e => e.Name == "Text" && e.Visible && e.Locked);
                Assert.Contains(project.Extractors, e => e.Name == "Html" && !e.Visible);
                Assert.Contains(project.KindGatherers, g => g.Name == "Visible" && !g.Visible);
                Assert.Contains(project.BlockList, p => p.Pattern == "*doubleclick.net*");
                Assert.Equal("Main = { ? }", project.Assignments.Single().Code);
                Assert.Equal(500, project.Settings.AutoWait);
                Assert.False(project.HasChanges);
            }
        }

        /// <summary>
        /// A list of objects with one string member "name"; it is shared so that the loaded type's
        /// ToString can be compared with the saved one.
        /// </summary>
        static readonly UniversalListType ItemsType = new UniversalListType(new UniversalObjectType(new[] { new UniversalObjectMember("name", UniversalSimpleType.String) }));

        /// <summary>
        /// Adds one item of every kind of content, checks that HasChanges turns true, then saves. A
        /// second project loaded from the file is checked by behaviour rather than identity, and it
        /// again reports no changes.
        /// </summary>
        [Fact]
        public void EveryPartComesBackAfterSaveAndLoad()
        {
            using (var project = Create())
            {
                project.Assignments.Add(project.Assignments.Generator.Top.CreateAssignment("Greeting", project.Assignments.Generator.Term.CreateLiteral("hi")));
                var gatherer = new TextGatherer(new BindingList<Step>(), "Text", "Short", true);
                var slice = new Slice();
                // Start keeps its default and End is 3, so after reload the gatherer cuts "abcdef"
                // to "abc".
                slice.End.Value = 3;
                gatherer.AddStep(slice);
                project.TextGatherers.Add(gatherer);
                project.Database.Add("items", ItemsType);
                project.Kinds.Add(new NamedKind("Price", "{\"css\":\".price\"}").SetTolerance(0.05));
                // Added extractors are unlocked, unlike the built-in Text one; the reload check
                // relies on this.
                project.Extractors.Add(new Gatherer("Title", "return function (e) { return e.title; };", true, false));
                project.KindGatherers.Add(new Gatherer("Wide", "return function (e) { return e.offsetWidth > 100; };", true, false));
                project.Scripts.Add(new Script("Prices", SelectorScript.SetJSON("{\"a\":1}")));
                // CreateDefault derives the query template from the given name; after reload the
                // template holds the name in lower case.
                project.Queries.Add(QueryInputItem.CreateDefault("Sample", project.SpecificDatabase));
                project.JsonReaders.Add(new JsonInputItem("Person", "{\"type\":\"object\",\"properties\":{\"age\":{\"type\":\"number\"}}}"));
                project.AjaxReaders.Add(AjaxInputItem.CreateDefault("Feed"));
                project.Settings.AutoWait = 750;
                // The default argument is a query string; after reload GetArgument("page") returns
                // "2".
                project.Settings.DefaultArgument = "page=2";
                // Assigning replaces the whole default block list, so after reload only this one
                // pattern remains.
                project.BlockList = UrlPattern.Parse("*ads.example*");
                project.DynamicInject = "window.x = 1;";
                Assert.True(project.HasChanges);
                project.Save();
            }
            using (var project = Load())
            {
                Assert.Contains(project.Assignments, a => a.Code == "Greeting = \"hi\"");
                var gatherer = project.TextGatherers.Single(g => g.Name == "Short");
                Assert.Equal("abc", gatherer.Execute("abcdef"));
                Assert.Equal(ItemsType.ToString(), project.Database.TryGetValue("items").Value.UniversalType.ToString());
                Assert.Equal(0.05, project.Kinds.Single().Tolerance);
                Assert.Contains(project.Extractors, e => e.Name == "Title" && !e.Locked);
                Assert.Contains(project.KindGatherers, g => g.Name == "Wide");
                Assert.Equal("{\"a\":1}", SelectorScript.GetJSON(project.Scripts.Single().Code));
                Assert.Equal(ScriptType.Selector, project.Scripts.Single().Type);
                Assert.Equal("select \"sample\" as `sample`", project.Queries.Single().Query.Template);
                Assert.Equal(UniversalSimpleType.Number, ((UniversalObjectType)project.JsonReaders.Single().UniversalType.ResultType).Members[0].Type);
                Assert.Equal("Feed", project.AjaxReaders.Single().Name);
                Assert.Equal(750, project.Settings.AutoWait);
                Assert.Equal("2", project.Settings.GetArgument("page"));
                Assert.Equal("*ads.example*", project.BlockList.Single().Pattern);
                Assert.Equal("window.x = 1;", project.DynamicInject);
                Assert.False(project.HasChanges);
            }
        }

        /// <summary>
        /// Rewrites the saved .hss text in place through a string transform. Tests call it only
        /// after the project's using block has ended.
        /// </summary>
        void EditProjectFile(Func<string, string> edit, string name = "Shop")
        {
            var path = Path.Combine(Folder, name, name + ".hss");
            File.WriteAllText(path, edit(File.ReadAllText(path)));
        }

        /// <summary>
        /// Loading an unchanged saved file never calls openOnBadCode. After the DynamicInject text
        /// is changed, Load asks once: answering false makes Load return null, and answering true
        /// opens the project with the edited value.
        /// </summary>
        [Fact]
        public void ProjectFromElsewhereAsksBeforeOpening()
        {
            using (var project = Create()) project.Save();
            var asked = 0;
            using (var project = Load(openOnBadCode: () => { asked++; return false; })) Assert.NotNull(project);
            Assert.Equal(0, asked);

            // Relies on Save writing an empty DynamicInject as a self-closing element. If that
            // text is not found, the file stays as it was and the ask count stays at 0.
            EditProjectFile(xml => xml.Replace("<DynamicInject />", "<DynamicInject>changed</DynamicInject>"));
            Assert.Null(Load(openOnBadCode: () => { asked++; return false; }));
            Assert.Equal(1, asked);
            using (var project = Load(openOnBadCode: () => true)) Assert.Equal("changed", project.DynamicInject);
        }

        /// <summary>
        /// Injects a required extension that is not installed. The project still opens, and the
        /// missing extension is passed to the error callback, whose exception lists it by name.
        /// </summary>
        [Fact]
        public void MissingExtensionsAreReportedBeforeOpening()
        {
            using (var project = Create()) project.Save();
            EditProjectFile(xml => xml.Replace("<DynamicInject />", "<DynamicInject /><Extensions><RequiredExtension><Guid>0f00</Guid><Name>Maps</Name><Version>2.1</Version></RequiredExtension></Extensions>"));
            LambdaExtensions.MissingExtensionsException missing = null;
            using (var project = ScraperProject.Load(Path.Combine(Folder, "Shop", "Shop.hss"), false, () => true, e => missing = e, out _))
                Assert.NotNull(project);
            Assert.Equal("Maps", missing.Extensions.Single().Name);
        }

        [Fact]
        public void ReadOnlyProjectOpensBesideTheEditedOneAndCannotBeSaved()
        {
            // The read-only copy opens while the writable project is still open. A second writable
            // Load of the same file throws an IOException, and Save on the read-only copy throws
            // an InvalidOperationException.
            using (var project = Create())
            using (var readOnly = Load(readOnly: true))
            {
                Assert.True(readOnly.ReadOnly);
                Assert.Throws<InvalidOperationException>(() => readOnly.Save());
                Assert.ThrowsAny<IOException>(() => Load());
            }
        }

        /// <summary>
        /// Raising the first project's AutoWait to 900 leaves the second new project at 500, so new
        /// projects do not share one settings instance.
        /// </summary>
        [Fact]
        public void NewProjectsDoNotShareTheirSettings()
        {
            using (var first = Create("First"))
            {
                first.Settings.AutoWait = 900;
                using (var second = Create("Second"))
                {
                    Assert.Equal(500, second.Settings.AutoWait);
                    Assert.Equal(900, first.Settings.AutoWait);
                }
            }
        }

        /// <summary>
        /// The project is saved with one text gatherer and its version number rewritten. A project
        /// loaded as version 8 has lost the gatherer; one loaded as version 9 keeps it.
        /// </summary>
        [Theory]
        [InlineData(8, false)]
        [InlineData(9, true)]
        public void UpgradeRemovesTextGatherersOnlyOfProjectsOlderThanVersionNine(int version, bool kept)
        {
            using (var project = Create())
            {
                project.TextGatherers.Add(new TextGatherer(new BindingList<Step>(), "Text", "Short", true));
                project.Save();
            }
            // The regex rewrites every Version element in the file, not only the first one.
            EditProjectFile(xml => System.Text.RegularExpressions.Regex.Replace(xml, "<Version>\\d+</Version>", $"<Version>{version}</Version>"));
            using (var project = Load()) Assert.Equal(kept, project.TextGatherers.Any());
        }
    }
}
