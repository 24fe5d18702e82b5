using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Forms.Wizard.Web;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using TreeLanguage.Core;
using Utilities;
namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Raised when a column button is clicked.
    /// </summary>
    public delegate void ColumnButtonClickEventHandler(object sender, ColumnButtonClickEventArgs args);
    /// <summary>
    /// Represents a type of wizard.
    /// Doesn't hold the actual wizard.
    /// </summary>
    public interface IWizardFactory
    {
        /// <summary>
        /// Name identifies the wizard type.
        /// </summary>
        string Name { get; }
    }
}
