/*
 * Pairs a wizard kind's name with a delegate that builds a wizard for a project and browser. Each
 * wizard class keeps one such factory in a static field, and All lists them for the menu.
 */
using System;
using System.Collections.Generic;
using CefSharpScraper.Forms.Wizard.Web;
using CefSharpScraper.Project;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>Makes the wizards of one kind for a project and its browser.</summary>
    public class WizardFactory : IWizardFactory
    {
        private readonly Func<ScraperProject, MainBrowser, IWizard> Make;

        /// <summary>
        /// Also names every region the wizard makes, because WizardBase.Region passes Factory.Name
        /// to the DoBlockRegion.
        /// </summary>
        public string Name { get; }

        public WizardFactory(string name, Func<ScraperProject, MainBrowser, IWizard> make)
        {
            Name = name;
            Make = make;
        }

        /// <summary>
        /// Nothing is cached: the delegate runs on every call.
        /// </summary>
        public IWizard Create(ScraperProject project, MainBrowser browser) => Make(project, browser);

        /// <summary>The wizards of the global editor's wizard menu, in its order.</summary>
        public static IReadOnlyList<WizardFactory> All => new[]
        {
            LoadPageWizard.FactoryInstance,
            NavigateURLsWizard.FactoryInstance,
            FillFormWizard.FactoryInstance,
            TurnPagesWizard.FactoryInstance,
            ClickWizard.FactoryInstance,
            DelayWizard.FactoryInstance,
            ExtractWizard.FactoryInstance,
            ExtractToVariableWizard.FactoryInstance,
            RelativeElementWizard.FactoryInstance,
            ScriptWizard.FactoryInstance,
            PremadesWizard.FactoryInstance
        };
    }
}
