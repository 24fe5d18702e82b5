// Stand-in for the maker's WinForms control library (not available): the flat tool strip look and
// the clipboard helpers that retry when another program holds the clipboard.
using System;
using System.Threading;
using System.Windows.Forms;

namespace WinForms
{
    public class FlatToolStripRenderer : ToolStripProfessionalRenderer
    {
        public static readonly FlatToolStripRenderer Instance = new FlatToolStripRenderer();
        private FlatToolStripRenderer() { RoundedEdges = false; }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
    }
}

namespace WinForms.WindowsFuckupsWorkarounds
{
    public static class Clipboard
    {
        private const int Tries = 5;

        public static bool TrySetText(string text)
        {
            for (int i = 0; i < Tries; i++)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText(text);
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        /// <summary>Null when the clipboard holds no text or cannot be read.</summary>
        public static string TryGetText()
        {
            for (int i = 0; i < Tries; i++)
            {
                try
                {
                    return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null;
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                }
            }
            return null;
        }
    }
}
