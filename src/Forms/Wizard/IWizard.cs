using System;
using System.Linq;
using System.Threading.Tasks;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// A running wizard. Disposing it ends that instance.
    /// </summary>
    public interface IWizard : IDisposable
    {
        IWizardFactory Factory { get; }
        WizardNavigator Navigator { get; }
        /// <summary>
        /// CurrentPage is the index of the wizard's current page.
        /// </summary>
        int CurrentPage { get; }
        /// <summary>
        /// Executes all scripts and generates a region.
        /// </summary>
        Task<DoBlockRegion> CreateRegion();
        /// <summary>
        /// Parses a region into the wizard, also provides certain functionality that cannot be done from within.
        /// </summary>
        void Parse(DoBlockRegion region);
    }
}
