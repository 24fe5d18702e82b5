using System;
using System.Windows.Forms;
using Utilities;
namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Do not add a underscore char since formatting for whole words.
    /// </summary>
    [Flags]
    public enum WizardNavigatorButton
    {
        /// <summary>
        /// Flags can be combined, for example Next | Finish is 258.
        /// </summary>
        None = 0,
        Skip = 1,
        Next = 2,
        Finish = 256
    }
}
