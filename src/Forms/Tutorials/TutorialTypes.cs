/*
 * Handler delegates for HTML button clicks and received messages, plus tutorial buttons and
 * overall tutorial states with Unknown as zero.
 */
namespace CefSharpScraper.Forms.Tutorials
{
    public delegate void HtmlButtonClickedEventHandler(object s, HtmlButtonClickedEventArgs e);
    public delegate void MessageReceivedEventHandler(object s, MessageReceivedEventArgs e);
    public enum TutorialButton
    {
        Undo = 0,
        Restart = 1,
        Quit = 2,
        SubStep = 3
    }
    public enum TutorialMetaState
    {
        Unknown = 0,
        Running = 1,
        NeedsUndo = 2,
        NeedsRestart = 3,
        Completed = 4
    }
}
