/*
 * Generates documentation for the global functions of a type environment. It can write a skeleton
 * navigation section, merge a regenerated Functions section into an existing mkdocs.yml, turn that
 * file into JSON, and write one Markdown page per function. YamlItem is a small reader for
 * indented YAML with four spaces per level. It parses a file into a tree of items under a wrapper
 * root, finds nodes by slash-separated paths, and rebuilds the tree with one node swapped.
 * MakeGroups supplies the current functions from the environment, and YamlNamespace and
 * YamlFunctionData read the "nav/Functions" subtree back for the JSON and Markdown output.
 */
using CefSharpScraper.Utils;
using LambdaGUI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace CefSharpScraper
{
    public static class Documentator
    {
        /// <summary>
        /// Folder is computed from CATEGORY: "Functions" has no inner capitals, so MakeLower gives
        /// "functions".
        /// </summary>
        static Documentator()
        {
            Folder = MakeLower(CATEGORY);
        }

        private const string CATEGORY = "Functions";
        private const string TEMPLATE = "template.yml";
        private const string DOCUMENTATION = "documentation.yml";

        private const string YML_FILE_NAME = "mkdocs.yml";

        /// <summary>
        /// Folder is the first path segment of every generated .md link, as in
        /// "functions/math/abs.md".
        /// </summary>
        private static string Folder;

        /// <summary>
        /// Writes count empty lines; zero or a negative count writes nothing.
        /// </summary>
        private static void WriteLines(TextWriter writer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Converts camel case to lower snake case. An underscore goes only before a capital that
        /// follows a lowercase letter, so runs of capitals stay joined: "ParseJSONFile" becomes
        /// "parse_jsonfile", and "a1B" becomes "a1b" because '1' is not lowercase. Empty input is
        /// returned as is.
        /// </summary>
        public static string MakeLower(string camel)
        {
            if (camel.Length == 0)
            {
                return camel;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append(char.ToLowerInvariant(camel[0]));
            for (int i = 1; i < camel.Length; i++)
            {
                if (char.IsUpper(camel[i]))
                {
                    if (char.IsLower(camel[i - 1]))
                    {
                        sb.Append('_');
                    }
                    sb.Append(char.ToLowerInvariant(camel[i]));
                }
                else
                {
                    sb.Append(camel[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pairs a name with its MakeLower form. As a struct it is compared field by field by
        /// default, so GroupBy in MakeGroups can use it directly as a key.
        /// </summary>
        private struct VariableName
        {
            public readonly string Camel;
            public readonly string Lower;

            public VariableName(string section)
            {
                Camel = section;
                Lower = MakeLower(section);
            }
        }

        private class GlobalName
        {
            public readonly string FullName;
            public readonly VariableName Namespace;
            public readonly VariableName Name;

            /// <summary>
            /// Only the first two dot-separated parts are used: "A.B.C" gives namespace "A" and
            /// name "B". A name without a dot throws on parts[1].
            /// </summary>
            public GlobalName(string fullName)
            {
                FullName = fullName;
                var parts = fullName.Split('.');
                Namespace = new VariableName(parts[0]);
                Name = new VariableName(parts[1]);
            }

            public GlobalName(string ns, string name)
            {
                FullName = ns + "." + name;
                Namespace = new VariableName(ns);
                Name = new VariableName(name);
            }
        }

        private class ItemInfo : GlobalName
        {
            public readonly ICountable<string> Parameters;

            public ItemInfo(string fullName, ICountable<string> parameters) : base(fullName)
            {
                Parameters = parameters;
            }
        }

        /// <summary>
        /// One parsed line plus the items nested under it. Instances are never changed after
        /// construction; Replace builds a new tree instead.
        /// </summary>
        private class YamlItem
        {
            /// <summary>
            /// One indentation level; TAB_SIZE is a constant, so it is set before this initializer
            /// runs.
            /// </summary>
            public static string Tab = new string(' ', TAB_SIZE);

            public const int TAB_SIZE = 4;
            public readonly string Name;
            public readonly string Value;
            /// <summary>
            /// Holds a leading '#' or '-' that was stripped from the line, or null; Text puts it
            /// back on output.
            /// </summary>
            public readonly char? FirstChar;
            public readonly ICountable<YamlItem> Children;

            public bool IsComment => FirstChar == '#';

            /// <summary>
            /// Rebuilds the source line, for example "- Foo: x.md". A null Value drops the colon,
            /// while an empty Value keeps it with a trailing space, so "- Functions:" comes back as
            /// "- Functions: ".
            /// </summary>
            public string Text => (FirstChar.HasValue ? string.Format("{0} ", FirstChar) : "") + Name + (Value != null ? ": " + Value : "");

            /// <summary>
            /// The text must be non-empty because text[0] is read. Everything after the first colon
            /// is rejoined, so "a: b:c" gives Name "a" and Value "b:c". Comment lines are parsed
            /// like entries: "# summary: x" becomes an item named "summary" with Value "x".
            /// </summary>
            public YamlItem(string text, ICountable<YamlItem> children)
            {
                var firstChar = text[0];
                if (firstChar == '#' || firstChar == '-')
                {
                    FirstChar = firstChar;
                    text = text.Substring(1).Trim();
                }
                var parts = text.Split(':');
                Name = parts[0].Trim();
                Value = parts.Length > 1 ? parts.Skip(1).Join(":").Trim() : null;
                Children = children;
            }

            public YamlItem(string text, IEnumerable<YamlItem> children) : this(text, children.ToCountable()) { }

            public YamlItem(string text) : this(text, Countable.Empty<YamlItem>()) { }

            /// <summary>
            /// Returns the indentation level and the rest of the line; "        - a" (eight spaces)
            /// gives (2, "- a"). A tab before the text throws, and so does a space count not
            /// divisible by four.
            /// </summary>
            private static (int tabs, string withoutTabs) ReadLine(string line)
            {
                var i = 0;
                for (; i < line.Length; i++)
                {
                    if (line[i] == '\t')
                    {
                        throw new ArgumentException("Tabs are not supported.");
                    }
                    else if (line[i] != ' ')
                    {
                        break;
                    }
                }
                if (i % TAB_SIZE != 0)
                {
                    throw new ArgumentException("Spaces must be multiples of 4.");
                }
                return (i / TAB_SIZE, line.Substring(i));
            }

            /// <summary>
            /// Recursive descent over indentation levels. A line at the current level becomes an
            /// item whose children are the lines that follow one level deeper. A shallower line
            /// ends this level and leaves index on it for the caller. A jump of two or more levels
            /// throws. Blank lines are skipped.
            /// </summary>
            private static ICountable<YamlItem> ReadChildren(int tabs, ref int index, ICountable<string> lines)
            {
                var items = new List<YamlItem>();
                while (index < lines.Count)
                {
                    if (string.IsNullOrWhiteSpace(lines[index])) { index++; continue; }
                    var line = ReadLine(lines[index]);
                    if (line.tabs == tabs)
                    {
                        index++;
                        // The recursive call consumes every deeper line and leaves index on the
                        // next line at this level or above.
                        var children = ReadChildren(tabs + 1, ref index, lines);
                        items.Add(new YamlItem(line.withoutTabs, children));
                    }
                    else if (line.tabs < tabs)
                    {
                        break;
                    }
                    else
                    {
                        // The message adds one to index to give a one-based position.
                        throw new ArgumentException($"Double tab on line {index + 1}.");
                    }
                }
                return items.AsCountable();
            }

            /// <summary>
            /// Matches names without regard to case and returns the first match, or null.
            /// </summary>
            private YamlItem FindOne(string name)
            {
                return Children.FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Walks the path one child name per segment, so "nav/Functions" finds the root's child
            /// "nav" and then its child "Functions". The walk stops at the first miss and returns
            /// null. An empty segment throws only if it is reached while a node is still found.
            /// </summary>
            public YamlItem Find(string path)
            {
                var parts = path.Split('/');
                var current = this;
                for (int i = 0; i < parts.Length && current != null; i++)
                {
                    var part = parts[i];
                    if (string.IsNullOrWhiteSpace(part))
                    {
#pragma warning disable S112 // General exceptions should never be thrown
                        throw new ArgumentException("Path item cannot be empty.");
#pragma warning restore S112 // General exceptions should never be thrown
                    }
                    current = current.FindOne(part);
                }
                return current;
            }

            /// <summary>
            /// Matches by reference, not by content. Every other node is re-created by re-parsing
            /// its Text, so the result shares no items with this tree.
            /// </summary>
            public YamlItem Replace(YamlItem oldItem, YamlItem newItem)
            {
                if (this == oldItem)
                {
                    return newItem;
                }
                return new YamlItem(Text, Children.SelectEager(c => c.Replace(oldItem, newItem)));
            }

            /// <summary>
            /// If the path is not found, the tree is returned unchanged.
            /// </summary>
            public YamlItem FindAndReplace(string path, YamlItem newItem)
            {
                var found = Find(path);
                if (found == null)
                {
                    return this;
                }
                return Replace(found, newItem);
            }

            /// <summary>
            /// The first line's indentation sets the base level, so a uniformly indented file also
            /// parses. Lines shallower than the first end the parse, and the rest of the file is
            /// not read. The "- Root:" wrapper lets paths start at top-level keys such as "nav".
            /// </summary>
            public static YamlItem Load(string file)
            {
                var lines = File.ReadAllLines(file);
                if (lines.Length == 0)
                {
                    throw new ArgumentException("File is empty.");
                }
                var info = ReadLine(lines[0]); // Read first line to check tab count.
                int dummy = 0;
                var children = ReadChildren(info.tabs, ref dummy, lines.AsCountable());
                return new YamlItem("- Root:", children); // Wrapper item.
            }

            /// <summary>
            /// Writes only the children, so the wrapper root never appears in output. Each level is
            /// indented four more spaces, starting at tabs levels.
            /// </summary>
            public void WriteChildren(StreamWriter writer, int tabs = 0)
            {
                foreach (var child in Children)
                {
                    var text = new string(' ', TAB_SIZE * tabs) + child.Text;
                    writer.WriteLine(text);
                    child.WriteChildren(writer, tabs + 1);
                }
            }

            /// <summary>
            /// File.CreateText overwrites an existing file at path.
            /// </summary>
            public void WriteChildren(string path, int tabs = 0)
            {
                using (var writer = File.CreateText(path))
                {
                    WriteChildren(writer, tabs);
                }
            }

            /// <summary>
            /// A readable dump for debugging that puts children under their parent with a
            /// four-space prefix.
            /// </summary>
            public override string ToString()
            {
                var childString = Children.Count > 0 ? Environment.NewLine + Children.Select(c => $"    {c}").Join(Environment.NewLine) : "";
                return Text + childString;
            }
        }

        /// <summary>
        /// One function entry under a namespace: the item's name is the function name and its value
        /// is the page path relative to docs. Its children supply the flags and texts. These
        /// children are matched by exact, case-sensitive name, unlike Find. Because the '#' marker
        /// is stripped during parsing, commented placeholders such as "# summary:" still count.
        /// </summary>
        private class YamlFunctionData
        {
            public VariableName Name { get; }
            public string Path { get; }
            public bool Skip { get; }
            public string Summary { get; }
            public string Result { get; }
            public string Remarks { get; }
            public ICountable<(string title, string explanation)> Parameters { get; }


            private YamlFunctionData(VariableName name, string path, bool skip, string summary, string result, string remarks, ICountable<(string title, string explanation)> parameters)
            {
                Name = name;
                Skip = skip;
                Path = path;
                Summary = summary;
                Result = result;
                Remarks = remarks;
                Parameters = parameters;
            }

            public static YamlFunctionData Load(YamlItem yaml)
            {
                var name = yaml.Name;
                var path = yaml.Value;
                // Any child named "skip" marks the entry, whatever its value.
                var skip = yaml.Children.Any(i => i.Name == "skip");
                var sum = yaml.Children.FirstOrDefault(i => i.Name == "summary")?.Value;
                var result = yaml.Children.FirstOrDefault(i => i.Name == "result")?.Value;
                var remarks = yaml.Children.FirstOrDefault(i => i.Name == "remarks")?.Value;
                var paramItem = yaml.Children.FirstOrDefault(i => i.Name == "parameters");

                // Each child under "parameters" becomes a pair: its name is the title and its
                // value is the explanation. The projection is lazy, so it runs when Parameters is
                // read.
                var parameters = paramItem == null ? null : paramItem.Children.SelectLazy(child => (child.Name, child.Value));

                return new YamlFunctionData(new VariableName(name), path, skip, sum, result, remarks, parameters ?? Countable.Empty<(string, string)>());
            }
        }

        private class YamlNamespace
        {
            public VariableName Namespace { get; }
            public ICountable<YamlFunctionData> Functions { get; }

            public YamlNamespace(VariableName ns, ICountable<YamlFunctionData> functions)
            {
                Namespace = ns;
                Functions = functions;
            }

            /// <summary>
            /// Every child of the namespace item is loaded as a function entry, including any child
            /// that is not one.
            /// </summary>
            public static YamlNamespace Load(YamlItem yamlItem)
            {
                var ns = new VariableName(yamlItem.Name);
                var functions = yamlItem.Children.SelectEager(YamlFunctionData.Load);
                return new YamlNamespace(ns, functions);
            }
        }

        /// <summary>
        /// Lists the environment's globals, leaving out names that begin with '@', sorted by full
        /// name. Because GroupBy keeps the order of first appearance, both namespaces and the
        /// functions inside them come out alphabetical. Globals that are not functions get an empty
        /// parameter list. Function parameters get names from GetDistinctNames with the
        /// environment's ExtraInfo and NameFixing.ParamGenerator.
        /// </summary>
        private static List<IGrouping<VariableName, ItemInfo>> MakeGroups(ITypeEnvironment instance)
        {
            return instance.GetTypes().Globals
                .Where(g => !g.Name.StartsWith("@"))
                .OrderBy(g => g.Name)
                .Select(g => new ItemInfo(g.Name, g.Value.Independize().WhenFunction(Substitutions.Empty)
                    .Select(funcType =>
                    {
                        var parameters = funcType.Parameters;
                        var paramNames = parameters.GetDistinctNames(instance.ExtraInfo, NameFixing.ParamGenerator);
                        return paramNames;
                    }).Else(() => Countable.Empty<string>())))
                .GroupBy(item => item.Namespace)
                .ToList();
        }

        /// <summary>
        /// Process.Start returns null when no new process is started; that case gives -1.
        /// </summary>
        internal static int StartProcess(string process)
        {
            var p = Process.Start(process);
            return p?.Id ?? -1;
        }

        /// <summary>
        /// Runs command through "cmd.exe /C". Standard output is logged as Info and standard error
        /// as Error, line by line as it arrives. The method returns the exit code once the process
        /// exits.
        /// </summary>
        internal static async Task<int> RunCommand(IThreadLogger logger, string workingDirectory, string command, CancellationToken ct, bool windowless = false)
        {
            using (var process = new Process())
            {
                var startInfo = new ProcessStartInfo();
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                // Exited is raised only when EnableRaisingEvents is set, and exitTask depends on
                // that event.
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += (s, e) => e.Data.WhenNotNull().Do(data => logger.Log(LogType.Info, data));
                process.ErrorDataReceived += (s, e) => e.Data.WhenNotNull().Do(data => logger.Log(LogType.Error, data));
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/C " + command;
                startInfo.CreateNoWindow = windowless;
                process.StartInfo = startInfo;

                // The handler is attached before Start, so an exit that happens quickly cannot be
                // missed.
                var exitTask = Tasks.WaitForEvent(h => process.Exited += h, h => process.Exited -= h);

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Cancellation only asks the process to close its main window. The await still
                // lasts until the process really exits, so a process that ignores the request
                // keeps this method waiting.
                using (ct.Register(() => process.CloseMainWindow()))
                {
                    await exitTask;
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Rebuilds the "nav/Functions" section of mkdocs.yml from the current environment; the
        /// file must contain that section. For each namespace, it first keeps the existing entries
        /// marked skip. It then adds one entry per current function. An entry that already exists
        /// keeps its children; a new one gets commented summary, parameters and result
        /// placeholders. Namespaces and functions no longer in the environment are dropped.
        /// </summary>
        internal static void ProduceCopyYaml(ITypeEnvironment instance, string projectFolder)
        {
            var inputPath = Path.Combine(projectFolder, YML_FILE_NAME);
            var yaml = YamlItem.Load(inputPath);
            var namespaces = yaml.Find("nav/Functions");

            var groups = MakeGroups(instance);

            Directory.CreateDirectory(projectFolder);

            // A generated entry looks like "- AbsValue: functions/math/abs_value.md" for function
            // "AbsValue" in namespace "Math".
            var newItem = new YamlItem("- Functions:", groups
                .Select(group => new YamlItem("- " + group.Key.Camel + ":", Enumerables.Concat(
                    namespaces.Find(group.Key.Camel).WhenNotNull().Select(i => i.Children.Where(c => YamlFunctionData.Load(c).Skip)).Else(() => Enumerable.Empty<YamlItem>()),
                    group.Select(item =>
                    new YamlItem("- " + item.Name.Camel + ": " + Folder + "/" + group.Key.Lower + "/" + item.Name.Lower + ".md", namespaces.Find(group.Key.Camel + "/" + item.Name.Camel).WhenNotNull().Select(i => i.Children).Else(() => Enumerables.Concat(
                        new YamlItem("# summary:").Unit(),
                        item.Parameters.Count > 0 ? new YamlItem("# parameters:", item.Parameters.Select(param => new YamlItem("# " + param + ":"))).Unit() : Countable.Empty<YamlItem>(),
                        new YamlItem("# result:").Unit()
                    ))))))));

            // The merged tree is written to the file name FileUtils.NextAvailableFilename gives
            // for the input path.
            var replaced = yaml.Replace(namespaces, newItem);
            replaced.WriteChildren(FileUtils.NextAvailableFilename(inputPath));
        }

        /// <summary>
        /// Writes a fresh skeleton of the Functions section with commented placeholders, and
        /// refuses to overwrite an existing file. Space adds ymlSpaces base spaces plus four per
        /// level, so with ymlSpaces 4, level 2 is twelve spaces. This lets the output be pasted at
        /// the right depth under nav.
        /// </summary>
        internal static void ProduceYaml(ITypeEnvironment instance, int ymlSpaces, string path)
        {
            string Space(int tabs) => new string(' ', ymlSpaces) + string.Join("", Enumerable.Repeat(YamlItem.Tab, tabs));
            var groups = MakeGroups(instance);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) { throw new Exception("File already exists."); }
            using (var writer = File.CreateText(path))
            {
                writer.WriteLine(Space(0) + "- Functions:"); // Header.
                foreach (var group in groups)
                {
                    writer.WriteLine(Space(1) + "- " + group.Key.Camel + ":");
                    foreach (var item in group)
                    {
                        writer.WriteLine(Space(2) + "- " + item.Name.Camel + ": " + Folder + "/" + group.Key.Lower + "/" + item.Name.Lower + ".md");
                        writer.WriteLine(Space(3) + "# summary: ");
                        if (item.Parameters.Count > 0)
                        {
                            writer.WriteLine(Space(3) + "# parameters: ");
                            foreach (var param in item.Parameters)
                            {
                                writer.WriteLine(Space(4) + "# " + param + ": ");
                            }
                        }
                        writer.WriteLine(Space(3) + "# result: ");
                    }
                }
            }
        }

        /// <summary>
        /// Builds JSON with two keys. "keywords" holds the lowercased names of the children of
        /// "nav/Keywords". "functions" maps each namespace to its functions, each with its summary
        /// and, when present, its parameters. Entries marked skip are still included here, and a
        /// missing summary becomes a JSON null.
        /// </summary>
        internal static string ProduceJSON(string filePath)
        {
            var yaml = YamlItem.Load(filePath);

            JObject documentation = new JObject(new JProperty("keywords", new JArray(yaml.Find("nav/Keywords").Children.Select(child => new JValue(child.Name.ToLowerInvariant())).ToArray())),
                new JProperty("functions", new JObject(yaml.Find("nav/Functions").Children.Select(YamlNamespace.Load).Select(ns =>
                    new JProperty(ns.Namespace.Camel, new JObject(
                        ns.Functions.Where(f => f.Name.Lower != "summary").Select(func =>
                        {
                            var props = new List<JProperty>
                            {
                                new JProperty("summary", new JValue(func.Summary)),
                            };
                            if (func.Parameters != null && func.Parameters.Count > 0)
                            {
                                props.Add(new JProperty("parameters", new JObject(func.Parameters.Select(p => new JProperty(p.title, new JValue(p.explanation))).ToArray())));
                            }
                            return new JProperty(func.Name.Camel, new JObject(props.ToArray()));
                        }).ToArray()))).ToArray())));

            var generated = documentation.ToString('\t', 1);
            return generated;
        }

        /// <summary>
        /// Writes one Markdown page for each entry not marked skip, at docs joined with the entry's
        /// path value, so each entry needs a value. The folders created follow the
        /// functions/namespace layout that ProduceYaml and ProduceCopyYaml generate. Sections
        /// appear in a fixed order: Syntax, then Parameters, Return Value and Remarks when they
        /// have content.
        /// </summary>
        internal static void ProduceFiles(ITypeEnvironment instance, string projectFolder)
        {
            var yaml = YamlItem.Load(Path.Combine(projectFolder, YML_FILE_NAME));
            var namespaces = yaml.Find("nav/Functions").Children.SelectEager(YamlNamespace.Load);

            var folderName = MakeLower(CATEGORY);
            var functionDir = Path.Combine(projectFolder, "docs");

            Directory.CreateDirectory(Path.Combine(functionDir, folderName));

            foreach (var group in namespaces)
            {
                Directory.CreateDirectory(Path.Combine(functionDir, folderName, group.Namespace.Lower));

                foreach (var item in group.Functions.Where(f => !f.Skip))
                {
                    using (var mdWriter = File.CreateText(Path.Combine(functionDir, item.Path)))
                    {
                        mdWriter.WriteLine("#" + item.Name.Camel);
                        mdWriter.WriteLine();
                        mdWriter.WriteLine(item.Summary);

                        // Writes a blank line, a "##" heading, another blank line, and then the
                        // section body.
                        void Section(string name, Action writeContents) { mdWriter.WriteLine(); mdWriter.WriteLine("##" + name); mdWriter.WriteLine(); writeContents(); }

                        Section("Syntax", () =>
                        {
                            mdWriter.WriteLine("```helium");
                            // With parameters, the qualified name is followed by one "   ·
                            // [title]" line per parameter; without them, the name appears alone.
                            if (item.Parameters.Count > 0)
                            {
                                mdWriter.WriteLine(group.Namespace.Camel + "." + item.Name.Camel);
                                foreach (var param in item.Parameters)
                                {
                                    mdWriter.WriteLine("   ·  [" + param.title + "]");
                                }
                            }
                            else
                            {
                                mdWriter.WriteLine(group.Namespace.Camel + "." + item.Name.Camel);
                            }
                            mdWriter.WriteLine("```");
                        });

                        if (item.Parameters.Count > 0)
                        {
                            Section("Parameters", () =>
                            {
                                mdWriter.WriteLine("<dl>");
                                foreach (var param in item.Parameters)
                                {
                                    mdWriter.WriteLine("\t<dt>" + param.title + "</dt>");
                                    mdWriter.WriteLine("\t<dd>" + param.explanation + "</dd>");
                                }
                                mdWriter.WriteLine("</dl>");
                            });
                        }

                        // Result is null only when no "result" child exists. A bare "# result:"
                        // gives an empty string, so the section is written with an empty body.
                        if (item.Result != null)
                        {
                            Section("Return Value", () => mdWriter.WriteLine(item.Result));
                        }

                        if (item.Remarks != null)
                        {
                            var remarks = item.Remarks.Trim();
                            // Remarks in parentheses name a file relative to docs:
                            // "(remarks/map.md)" reads docs/remarks/map.md and inlines its text.
                            if (remarks.StartsWith("(") && remarks.EndsWith(")"))
                            {
                                var path = Path.Combine(functionDir, remarks.Substring(1, remarks.Length - 2));
                                remarks = File.ReadAllText(path);
                            }
                            Section("Remarks", () => mdWriter.WriteLine(remarks));
                        }
                    }
                }
            }
        }
    }
}
