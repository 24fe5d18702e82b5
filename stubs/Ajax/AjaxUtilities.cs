// Stand-in for Microsoft.Ajax.Utilities (AjaxMin, not served): the JavaScript parser and syntax tree
// the program walks, handed on to NUglify's JavaScript parser.
using System.Collections.Generic;
using System.Linq;
using NUglify.JavaScript;
using NUglify.JavaScript.Syntax;

namespace Microsoft.Ajax.Utilities
{
    /// <summary>The token kinds the program compares, as NUglify names them.</summary>
    public static class JSToken
    {
        public const NUglify.JavaScript.JSToken Identifier = NUglify.JavaScript.JSToken.Identifier;
    }

    public class Context
    {
        private readonly SourceContext Source;
        internal Context(SourceContext source) { Source = source; }
        public NUglify.JavaScript.JSToken Token => Source?.Token ?? NUglify.JavaScript.JSToken.None;
        public string Code => Source?.Code;
    }

    public class AstNode
    {
        protected readonly NUglify.JavaScript.Syntax.AstNode Node;
        internal AstNode(NUglify.JavaScript.Syntax.AstNode node) { Node = node; }
        public Context Context => new Context(Node.Context);
        public IEnumerable<AstNode> Children => Node.Children.Where(c => c != null).Select(Wrap);

        /// <summary>
        /// Here only lookups and blocks get their own class. AjaxMin has a node class for each kind
        /// of syntax, such as calls and functions.
        /// </summary>
        internal static AstNode Wrap(NUglify.JavaScript.Syntax.AstNode node)
        {
            switch (node)
            {
                case LookupExpression _: return new Lookup(node);
                case BlockStatement _: return new Block(node);
                default: return new AstNode(node);
            }
        }
    }

    public class Lookup : AstNode
    {
        internal Lookup(NUglify.JavaScript.Syntax.AstNode node) : base(node) { }
    }

    public class Block : AstNode
    {
        internal Block(NUglify.JavaScript.Syntax.AstNode node) : base(node) { }
    }

    public class JSParser
    {
        public Block Parse(string code) => new Block(new NUglify.JavaScript.JSParser().Parse(code));
    }
}
