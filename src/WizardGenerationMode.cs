/*
 * Editing modes with display text held in Description attributes; Unlocked is shown as Code
 * Editor.
 */
using System.ComponentModel;
namespace CefSharpScraper
{
    public enum WizardGenerationMode
    {
        [Description("Wizard (Expanded)")]
        Expanded = 0,
        [Description("Wizard (Collapsed)")]
        Collapsed = 1,
        [Description("Code Editor")]
        Unlocked = 2
    }
}
