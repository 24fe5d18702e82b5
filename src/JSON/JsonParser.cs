/*
 * Turns JSON text into a tree and keeps going after errors. Scanner produces the tokens, with
 * whitespace dropped. Parser then walks them by recursive descent through ParseValue, ParseList
 * and ParseMember, which share the token list, an index and the tree, all reset by each Parse
 * call. Every token ends up in the tree exactly once, either in its place or under the node where
 * recovery happened. An error records the start of the token where it was noticed, or -1 at the
 * end of input.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CefSharpScraper.JSON;

namespace CefSharpScraper.Extraction
{
    public class Token
    {
        public readonly TokenType Type;
        public readonly int StartPos;
        public readonly string Text;
        public Token(TokenType type, int startPos, string text) { Type = type; StartPos = startPos; Text = text; }
        public int Length => Text.Length;
    }

    /// <summary>
    /// Splits JSON text into tokens; a character that starts no token becomes an _UNDETERMINED_ token.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// The patterns are tried in this order at the current position, and \G anchors each match
        /// there. The \b after true, false and null means 'trueish' matches none of them, so it
        /// scans as one _UNDETERMINED_ token per character. Strings may not hold raw line breaks,
        /// and a backslash escapes any one character.
        /// </summary>
        static readonly (TokenType type, Regex regex)[] Patterns =
        {
            (TokenType.WHITESPACE, new Regex(@"\G\s+")),
            (TokenType.STRING, new Regex(@"\G""(?:[^""\\\r\n]|\\.)*""")),
            (TokenType.NUMBER, new Regex(@"\G-?(?:0|[1-9]\d*)(?:\.\d+)?(?:[eE][+-]?\d+)?")),
            (TokenType.TRUE, new Regex(@"\Gtrue\b")),
            (TokenType.FALSE, new Regex(@"\Gfalse\b")),
            (TokenType.NULL, new Regex(@"\Gnull\b")),
            (TokenType.LCBRACKET, new Regex(@"\G\{")),
            (TokenType.RCBRACKET, new Regex(@"\G\}")),
            (TokenType.LSBRACKET, new Regex(@"\G\[")),
            (TokenType.RSBRACKET, new Regex(@"\G\]")),
            (TokenType.COLON, new Regex(@"\G:")),
            (TokenType.COMMA, new Regex(@"\G,")),
        };

        public List<Token> Scan(string input)
        {
            var tokens = new List<Token>();
            for (var pos = 0; pos < input.Length;)
            {
                // The fallback is one character long, so pos always advances even when no pattern
                // matches.
                var token = new Token(TokenType._UNDETERMINED_, pos, input.Substring(pos, 1));
                foreach (var (type, regex) in Patterns)
                {
                    var match = regex.Match(input, pos);
                    if (match.Success) { token = new Token(type, pos, match.Value); break; }
                }
                // Whitespace is dropped, but StartPos still counts offsets in the original input.
                if (token.Type != TokenType.WHITESPACE) tokens.Add(token);
                pos += token.Length;
            }
            return tokens;
        }
    }

    public class ParseNode
    {
        public readonly TokenType Type;
        public readonly Token Token;
        public readonly ParseNode Parent;
        public readonly List<ParseNode> Nodes = new List<ParseNode>();
        public ParseNode(TokenType type, Token token, ParseNode parent) { Type = type; Token = token; Parent = parent; }
    }

    public class ParseError
    {
        public readonly string Message;
        public readonly int Position;
        public ParseError(string message, int position) { Message = message; Position = position; }
    }

    public class ParseTree : ParseNode
    {
        public readonly List<ParseError> Errors = new List<ParseError>();
        public ParseTree() : base(TokenType.Start, null, null) { }
    }

    /// <summary>
    /// Builds the tree of a JSON text: Start holds one VALUE; OBJECT holds MEMBERs (a STRING, then a
    /// VALUE); ARRAY holds VALUEs. Errors are collected and parsing goes on where it can.
    /// </summary>
    public class Parser
    {
        readonly Scanner Scanner;
        List<Token> Tokens;
        int Index;
        ParseTree Tree;

        public Parser(Scanner scanner) { Scanner = scanner; }

        public ParseTree Parse(string input)
        {
            Tokens = Scanner.Scan(input);
            Index = 0;
            Tree = new ParseTree();
            // Empty or all-whitespace input gives a tree with no nodes and no errors.
            if (Tokens.Count > 0) ParseValue(Tree);
            // For input '1 2', the 2 gets one error and is hung flat under the root.
            if (Index < Tokens.Count) Error("Unexpected text after the value.");
            while (Index < Tokens.Count) Tree.Nodes.Add(new ParseNode(Tokens[Index].Type, Tokens[Index++], Tree));
            return Tree;
        }

        Token Peek => Index < Tokens.Count ? Tokens[Index] : null;

        /// <summary>
        /// At the end of input there is no token, so the position is -1.
        /// </summary>
        void Error(string message) => Tree.Errors.Add(new ParseError(message, Peek?.StartPos ?? -1));

        ParseNode Take(ParseNode parent)
        {
            // Needs a current token; every caller checks Peek or its type first.
            var node = new ParseNode(Peek.Type, Tokens[Index++], parent);
            parent.Nodes.Add(node);
            return node;
        }

        bool Expect(ParseNode parent, TokenType type)
        {
            // On a mismatch nothing is consumed, so the caller sees the same token.
            if (Peek?.Type == type) { Take(parent); return true; }
            Error("Expected " + type + ".");
            return false;
        }

        void ParseValue(ParseNode parent)
        {
            // The VALUE node is added even when no value follows, so a MEMBER always ends with
            // one.
            var value = new ParseNode(TokenType.VALUE, null, parent);
            parent.Nodes.Add(value);
            switch (Peek?.Type)
            {
                case TokenType.LCBRACKET:
                    ParseList(value, TokenType.OBJECT, TokenType.RCBRACKET, ParseMember);
                    break;
                case TokenType.LSBRACKET:
                    ParseList(value, TokenType.ARRAY, TokenType.RSBRACKET, ParseValue);
                    break;
                case TokenType.STRING:
                case TokenType.NUMBER:
                case TokenType.TRUE:
                case TokenType.FALSE:
                case TokenType.NULL:
                    Take(value);
                    break;
                default:
                    Error("Expected a value.");
                    // Punctuation is left for the enclosing list to handle. An _UNDETERMINED_
                    // token is taken as the bad value, so the list can continue.
                    if (Peek != null && !IsPunctuation(Peek.Type)) Take(value);
                    break;
            }
        }

        void ParseMember(ParseNode parent)
        {
            var member = new ParseNode(TokenType.MEMBER, null, parent);
            parent.Nodes.Add(member);
            Expect(member, TokenType.STRING);
            Expect(member, TokenType.COLON);
            ParseValue(member);
        }

        static bool IsPunctuation(TokenType type) => type == TokenType.COMMA || type == TokenType.COLON || type == TokenType.RCBRACKET || type == TokenType.RSBRACKET;

        void ParseList(ParseNode parent, TokenType type, TokenType close, System.Action<ParseNode> parseItem)
        {
            var list = new ParseNode(type, null, parent);
            parent.Nodes.Add(list);
            Take(list);
            if (Peek?.Type == close) { Take(list); return; }
            while (Peek != null)
            {
                var before = Index;
                parseItem(list);
                // A trailing comma, as in '[1,]', leads to one more ParseValue call at ']', which
                // records 'Expected a value.' without consuming anything.
                if (Peek?.Type == TokenType.COMMA) Take(list);
                else break;
                if (Index == before) break;
            }
            // For '[1 2]', the loop stops at 2 and the error 'Expected RSBRACKET.' is recorded
            // there. Then 2 and the closing bracket are taken into the list.
            if (Expect(list, close)) return;
            // Skips what does not belong here, up to the closing bracket.
            while (Peek != null && Peek.Type != close) Take(list);
            // If the input ends before a closing bracket, nothing more is taken and no second
            // error is added.
            if (Peek != null) Take(list);
        }
    }
}
