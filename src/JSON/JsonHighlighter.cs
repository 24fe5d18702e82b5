/*
 * Colours the JSON in a RichTextBox on every text change by reparsing the whole text, resetting it
 * to black, then walking the parse tree and colouring each token's span. The user's selection is
 * saved before colouring and restored afterwards. While one Highlight call is running, the
 * Highlighting flag makes any further call return at once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CefSharpScraper.JSON;

namespace CefSharpScraper.Extraction
{
    /// <summary>
    /// Colours the JSON in a text box by the kind of each token: member names, strings, numbers,
    /// literals, and text the parser could not place.
    /// </summary>
    public class JsonHighlighter
    {
        /// <summary>
        /// Token types missing from this table are drawn black by GetColor.
        /// </summary>
        static readonly Dictionary<TokenType, Color> Colors = new Dictionary<TokenType, Color>
        {
            { TokenType.STRING, Color.Brown },
            { TokenType.NUMBER, Color.DarkGreen },
            { TokenType.TRUE, Color.Blue },
            { TokenType.FALSE, Color.Blue },
            { TokenType.NULL, Color.Blue },
            { TokenType.MEMBER, Color.DarkBlue },
            { TokenType._UNDETERMINED_, Color.Red },
        };

        readonly RichTextBox TextBox;
        readonly Parser Parser;
        bool Highlighting;

        public ParseTree Tree { get; private set; }

        public JsonHighlighter(RichTextBox textBox, Parser parser)
        {
            TextBox = textBox;
            Parser = parser;
            TextBox.TextChanged += (s, e) => Highlight();
        }

        public string Text
        {
            get { return TextBox.Text; }
            // A null value is stored as an empty string.
            set { TextBox.Text = value ?? ""; }
        }

        /// <summary>
        /// The colour the token of this node gets: a string directly in a member is its name.
        /// </summary>
        public static Color GetColor(ParseNode node)
        {
            // For example, a STRING whose parent is a MEMBER is treated as MEMBER, so it is drawn
            // dark blue instead of brown.
            var type = node.Type == TokenType.STRING && node.Parent?.Type == TokenType.MEMBER ? TokenType.MEMBER : node.Type;
            return Colors.TryGetValue(type, out var color) ? color : Color.Black;
        }

        void Highlight()
        {
            if (Highlighting) return;
            Highlighting = true;
            try
            {
                Tree = Parser.Parse(TextBox.Text);
                // Colouring moves the selection to each token in turn, so the caret and selection
                // are saved here and restored afterwards.
                var (start, length) = (TextBox.SelectionStart, TextBox.SelectionLength);
                TextBox.SelectAll();
                // Everything is reset to black first, so colours from the previous parse never
                // linger on text that has no token now.
                TextBox.SelectionColor = Color.Black;
                Colour(Tree);
                TextBox.Select(start, length);
            }
            finally { Highlighting = false; }
        }

        void Colour(ParseNode node)
        {
            // A node without a token colours nothing itself, but its children are still visited.
            if (node.Token != null)
            {
                TextBox.Select(node.Token.StartPos, node.Token.Length);
                TextBox.SelectionColor = GetColor(node);
            }
            foreach (var child in node.Nodes) Colour(child);
        }
    }
}
