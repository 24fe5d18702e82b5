/*
 * Checks the JSON editor control's text, colours and change flag, and that the JSON parser records
 * error positions while still building a tree.
 */
using System.Collections.Generic;
using System.Drawing;
using CefSharpScraper.Extraction;
using CefSharpScraper.JSON;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class JsonEditorTests
    {
        /// <summary>
        /// Moves the editor's selection as a side effect of reading the colour.
        /// </summary>
        static Color ColorAt(JsonEditor editor, int start, int length)
        {
            editor.Select(start, length);
            return editor.SelectionColor;
        }

        [Fact]
        public void EditorKeepsItsTextHighlightsItAndTracksChanges()
        {
            using (var editor = new JsonEditor())
            {
                var changes = new List<bool>();
                editor.HasChangesProperty.Subscribe(changes.Add);
                // ResetText sets the baseline, so HasChanges starts false. Offsets 1 to 6 cover
                // the quoted key and 9 to 10 the number.
                editor.ResetText("{\"name\": 12}");
                Assert.Equal("{\"name\": 12}", editor.Text);
                Assert.False(editor.HasChanges);
                Assert.Equal(Color.DarkBlue.ToArgb(), ColorAt(editor, 1, 6).ToArgb());
                Assert.Equal(Color.DarkGreen.ToArgb(), ColorAt(editor, 9, 2).ToArgb());

                editor.Text = "{\"name\": true}";
                Assert.True(editor.HasChanges);
                Assert.Equal(Color.Blue.ToArgb(), ColorAt(editor, 9, 4).ToArgb());
                // Restoring the reset text clears HasChanges, so the flag compares with the
                // baseline rather than counting edits.
                editor.Text = "{\"name\": 12}";
                Assert.False(editor.HasChanges);
                Assert.Contains(true, changes);
            }
        }

        [Fact]
        public void ParserReportsErrorsAndKeepsGoing()
        {
            // The errors fall at 12, the ] after a trailing comma, at 19, the 3 with no colon
            // before it, and at 22, the stray x.
            var tree = new Parser(new Scanner()).Parse("{\"a\": [1, 2,], \"b\" 3} x");
            Assert.Equal(new[] { 12, 19, 22 }, tree.Errors.ConvertAll(e => e.Position));
            var member = tree.Nodes[0].Nodes[0].Nodes[1];
            Assert.Equal(TokenType.MEMBER, member.Type);
            Assert.Equal(Color.DarkBlue, JsonHighlighter.GetColor(member.Nodes[0]));
            Assert.Equal(Color.Red, JsonHighlighter.GetColor(tree.Nodes[1]));
        }
    }
}
