/*
 * Buttons a full wizard can offer, numbered from zero.
 */
namespace CefSharpScraper.Forms.Tutorials
{
    public enum FullWizardButton
    {
        Skip = 0,
        Next = 1,
        Done = 2,
        Cancel = 3
    }
}
