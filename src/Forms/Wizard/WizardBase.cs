using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharpScraper.Project;
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// A wizard's pages, shown one at a time above its navigator. Next and Skip go to the following
    /// page unless the wizard overrides them; Done and Cancel belong to whoever shows the wizard.
    /// </summary>
    public abstract class WizardBase : UserControl, IWizard
    {
        private readonly List<(Control Page, WizardNavigatorButton Buttons)> Pages = new List<(Control, WizardNavigatorButton)>();

        protected ScraperProject Project { get; }
        protected MainBrowser Browser { get; }
        /// <summary>Makes the terms of the code the wizard generates.</summary>
        protected ILambdaTermGenerator Term => Project.Assignments.Generator.Term;

        public IWizardFactory Factory { get; }
        public WizardNavigator Navigator { get; } = new WizardNavigator { Dock = DockStyle.Bottom };
        public int CurrentPage { get; private set; }

        protected WizardBase(IWizardFactory factory, ScraperProject project, MainBrowser browser)
        {
            Factory = factory;
            Project = project;
            Browser = browser;
            Controls.Add(Navigator);
            Navigator.NextClicked += (s, e) => OnNext();
            Navigator.SkipClicked += (s, e) => OnSkip();
        }

        /// <summary>Adds a page; while it is shown the navigator offers the given buttons (and Cancel).</summary>
        protected void AddPage(Control page, WizardNavigatorButton buttons)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            Pages.Add((page, buttons));
            Controls.Add(page);
            // A filling control takes the room the navigator leaves only when it is in front of it.
            page.BringToFront();
            if (Pages.Count == 1) ShowPage(0);
        }

        protected void ShowPage(int index)
        {
            Pages[CurrentPage].Page.Visible = false;
            CurrentPage = index;
            Pages[index].Page.Visible = true;
            Navigator.Buttons = Pages[index].Buttons;
        }

        protected virtual void OnNext() => ShowPage(CurrentPage + 1);
        protected virtual void OnSkip() => ShowPage(CurrentPage + 1);

        /// <summary>A page showing the controls from top to bottom; the last one may fill the rest.</summary>
        protected static Panel Page(params Control[] controls)
        {
            var page = new Panel { Padding = new Padding(8) };
            foreach (var control in Enumerable.Reverse(controls))
            {
                if (control.Dock == DockStyle.None) control.Dock = DockStyle.Top;
                page.Controls.Add(control);
            }
            return page;
        }

        /// <summary>A region of this wizard holding one do-block item for each term.</summary>
        protected DoBlockRegion Region(params ILambdaTerm[] terms) =>
            new DoBlockRegion(Factory.Name, terms.Select(t => Term.CreateDoBlockItem(t)).ToList());

        /// <summary>The arguments of the term when it calls the named function, as in (F a b).</summary>
        protected static IReadOnlyList<ICodedElement> ReadCall(ICodedElement term, string function)
        {
            if (term is IApplicationTerm && term.Children[0] is IVariableTerm variable && variable.Name == function)
                return term.Children.Skip(1).ToList();
            throw new ArgumentException($"Element is not a call of {function}.");
        }

        public abstract Task<DoBlockRegion> CreateRegion();
        public abstract void Parse(DoBlockRegion region);
    }
}
