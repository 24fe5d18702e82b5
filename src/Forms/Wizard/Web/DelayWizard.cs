/*
 * Edits one wait step. The user enters seconds, and the code stores milliseconds, converting in
 * both directions.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard.Web
{
    /// <summary>Waits a time, given in seconds; the code waits in milliseconds.</summary>
    public class DelayWizard : WizardBase
    {
        public static readonly WizardFactory FactoryInstance = new WizardFactory("Delay", (project, browser) => new DelayWizard(project, browser));

        /// <summary>
        /// The box allows one decimal place, from 0 up to 86400 seconds (one day), and starts at 1.
        /// </summary>
        private readonly NumericUpDown delayNumericUpDown = new NumericUpDown { Name = "delayNumericUpDown", DecimalPlaces = 1, Maximum = 86400, Value = 1 };

        public DelayWizard(ScraperProject project, MainBrowser browser) : base(FactoryInstance, project, browser)
        {
            AddPage(Page(new Label { Text = "Seconds to wait:", AutoSize = true }, delayNumericUpDown), WizardNavigatorButton.Finish);
        }

        /// <summary>
        /// Seconds are multiplied by 1000, so 2.5 in the box is written as the literal 2500.
        /// </summary>
        public override Task<DoBlockRegion> CreateRegion() =>
            Task.FromResult(Region(Term.App("Action.Wait", Term.CreateLiteral((double)delayNumericUpDown.Value * 1000))));

        /// <summary>
        /// This divides by 1000, so 2500 reads back as 2.5; a stored wait above 86,400,000 ms is
        /// out of the box's range, and NumericUpDown rejects it with an exception.
        /// </summary>
        public override void Parse(DoBlockRegion region) =>
            delayNumericUpDown.Value = (decimal)ReadCall(region.ReadDoBlock(), "Action.Wait")[0].ReadLiteral<double>() / 1000;
    }
}
