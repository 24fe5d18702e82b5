/*
 * Matches a JavaScript snippet against a template of the same shape and captures the code's syntax
 * nodes at the template's placeholder identifiers. Both strings are parsed with JSParser, then
 * their child lists are walked in parallel. A template identifier whose name is in the lookup set
 * binds to whatever code node sits at that position. Every other node must have the same token
 * kind and the same number of children as its counterpart, or an exception ends the match.
 */
using Microsoft.Ajax.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CefSharpScraper.Utils
{
    public class JsTemplateParser
    {
        static Block Parse(string code)
        {
            var parser = new JSParser();
            return parser.Parse(code);
        }

        static void Parse(IReadOnlyList<AstNode> templateChildren, IReadOnlyList<AstNode> codeChildren, ISet<string> lookups, Dictionary<string, AstNode> results)
        {
            // Differing child counts at any level mean the shapes differ, so the whole match
            // fails.
            if (templateChildren.Count != codeChildren.Count) throw new Exception("Not the same number of arguments.");
            for (var i = 0; i < templateChildren.Count; i++)
            {
                var templateNode = templateChildren[i];
                var codeNode = codeChildren[i];
                if (templateNode.Context.Token == JSToken.Identifier && templateNode is Lookup lkp && lookups.Contains(lkp.Context.Code))
                {
                    // A placeholder that appears twice keeps only the last matched node, and the
                    // code subtree under a placeholder is not compared.
                    results[lkp.Context.Code] = codeNode;
                    continue;
                }
                // Only token kinds are compared, not names or literal values, so template 'f(x)'
                // with lookup x also matches 'g(1)' and binds x to the literal 1.
                if (templateNode.Context.Token != codeNode.Context.Token)
                    throw new Exception($"Template '{templateNode.Context.Code}' does not match code '{codeNode.Context.Code}';");
                Parse(templateNode.Children.ToList(), codeNode.Children.ToList(), lookups, results);
            }
        }

        public static Dictionary<string, AstNode> Parse(string template, string code, ISet<string> lookups)
        {
            var result = new Dictionary<string, AstNode>();
            var t = Parse(template);
            var c = Parse(code);
            Parse(t.Children.ToList(), c.Children.ToList(), lookups, result);
            return result;
        }

        /// <summary>
        /// Overload that turns the placeholder names into a set.
        /// </summary>
        public static Dictionary<string, AstNode> Parse(string template, string code, params string[] lookups)
        {
            return Parse(template, code, new HashSet<string>(lookups));
        }
    }
}
