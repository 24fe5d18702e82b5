// Stand-in for the maker's TreeLanguage library (not available): the region of a do-block that a
// wizard generates. Its code is #region "Wizard name" { item; item } ("collapsed" after the name when
// the editor shows it folded). The items are read back from code as terms (applications, structs,
// do-blocks, functions, arrays, literals and names) in the forms the term generator writes, so a
// wizard can read its values from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Utilities;

namespace TreeLanguage.Core
{
    public class DoBlockRegion : CodedElement, IDoBlockTerm, IDoBlockItem
    {
        private const string Keyword = "#region";

        /// <summary>The name of the wizard that generated the region.</summary>
        public string Name { get; }
        public bool Collapsed { get; }
        public IReadOnlyList<IDoBlockItem> Items { get; }

        public DoBlockRegion(string name, IReadOnlyList<IDoBlockItem> items, bool collapsed = false)
        {
            Name = name;
            Items = items;
            Collapsed = collapsed;
        }

        public IDoBlockItem FirstItem => Items.FirstOrDefault();
        public DoBlockRegion WithCollapsed(bool collapsed) => new DoBlockRegion(Name, Items, collapsed);

        /// <summary>The items as plain code, without the region around them.</summary>
        public string ItemsCode => string.Join("; ", Items.Select(i => i.Code));
        public override string Code => Keyword + " " + JsonConvert.ToString(Name) + (Collapsed ? " collapsed" : "") + " { " + ItemsCode + " }";
        public override IReadOnlyList<ICodedElement> Children => Items;
        public override ICodedElement WithChildren(IReadOnlyList<ICodedElement> children) => new DoBlockRegion(Name, children.Cast<IDoBlockItem>().ToList(), Collapsed);

        /// <summary>The regions in the code (not those inside another), each with where its code starts and its length.</summary>
        public static IEnumerable<(int Start, int Length, DoBlockRegion Region)> Find(string code)
        {
            for (var i = 0; i < code.Length; i++)
            {
                if (code[i] == '"')
                    i += Reader.String.Match(code, i).Length - 1;
                else if (string.CompareOrdinal(code, i, Keyword, 0, Keyword.Length) == 0)
                {
                    var reader = new Reader(code, i);
                    var region = reader.ReadRegion();
                    yield return (i, reader.Position - i, region);
                    i = reader.Position - 1;
                }
            }
        }

        private class Reader
        {
            public static readonly Regex String = new Regex(@"\G""(?:[^""\\]|\\.)*""?");
            private static readonly Regex Number = new Regex(@"\G-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?");
            private static readonly Regex Boolean = new Regex(@"\G(?:true|false)\b");
            private static readonly Regex Name = new Regex(@"\G@?[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*");
            private static readonly Regex Member = new Regex(@"\G[A-Za-z_]\w*(?=\s*:)");
            private static readonly Regex Parameter = new Regex(@"\G&?[A-Za-z_]\w*");
            private static readonly Regex Collapsed = new Regex(@"\Gcollapsed\b");
            private readonly string Code;
            public int Position;

            public Reader(string code, int position)
            {
                Code = code;
                Position = position;
            }

            private string Take(Regex regex)
            {
                while (Position < Code.Length && char.IsWhiteSpace(Code[Position])) Position++;
                var match = regex.Match(Code, Position);
                if (!match.Success) return null;
                Position += match.Length;
                return match.Value;
            }

            private bool Take(string token) => Take(new Regex(@"\G" + Regex.Escape(token))) != null;

            private string Expect(Regex regex, string what) => Take(regex) ?? throw Error(what);

            private void Expect(string token)
            {
                if (!Take(token)) throw Error("'" + token + "'");
            }

            private FormatException Error(string what) => new FormatException($"Expected {what} at {Position} of: {Code}");

            public DoBlockRegion ReadRegion()
            {
                Expect(Keyword);
                var name = JsonConvert.DeserializeObject<string>(Expect(String, "the region's name"));
                var collapsed = Take(Collapsed) != null;
                return new DoBlockRegion(name, ReadItems(), collapsed);
            }

            private List<IDoBlockItem> ReadItems()
            {
                Expect("{");
                var items = new List<IDoBlockItem>();
                if (Take("}")) return items;
                do
                {
                    var start = Position;
                    if (Take(Keyword))
                    {
                        Position = start;
                        items.Add(ReadRegion());
                    }
                    else
                        items.Add(new TermDoBlockItem(ReadTerm()));
                }
                while (Take(";"));
                Expect("}");
                return items;
            }

            private ILambdaTerm ReadTerm()
            {
                if (Take("("))
                {
                    if (Take(Member) is string first)
                    {
                        var members = new List<IStructMember>();
                        for (var name = first; name != null; name = Take(",") ? Expect(Member, "a member") : null)
                        {
                            Expect(":");
                            members.Add(new StructMember(new ParameterElement(name), ReadTerm()));
                        }
                        Expect(")");
                        return new StructTerm(members.ToCountable());
                    }
                    var function = ReadTerm();
                    var arguments = new List<ILambdaTerm>();
                    while (!Take(")")) arguments.Add(ReadTerm());
                    return new ApplicationTerm(function, arguments);
                }
                if (Take("\\"))
                {
                    var parameter = Expect(Parameter, "a parameter");
                    Expect(".");
                    return new AbstractionTerm(parameter, ReadTerm());
                }
                if (Take("["))
                {
                    var items = new List<ILambdaTerm>();
                    if (!Take("]"))
                    {
                        do items.Add(ReadTerm());
                        while (Take(","));
                        Expect("]");
                    }
                    return new ArrayTerm(items.ToCountable());
                }
                var start = Position;
                if (Take("{"))
                {
                    Position = start;
                    return new DoBlockTerm(ReadItems());
                }
                if (Take(String) is string text) return new LiteralTerm<string>(JsonConvert.DeserializeObject<string>(text));
                if (Take(Number) is string number) return new LiteralTerm<double>(double.Parse(number, CultureInfo.InvariantCulture));
                if (Take(Boolean) is string boolean) return new LiteralTerm<bool>(boolean == "true");
                return new VariableTerm(Expect(Name, "a term"));
            }
        }
    }
}
