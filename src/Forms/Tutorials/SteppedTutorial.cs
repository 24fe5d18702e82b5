using System;
using System.Collections.Generic;
using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Forms.Tutorials.Cards;
using CefSharpScraper.Forms.Wizard;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>
	/// A tutorial made of steps: the step shown is the one whose index is the number of expected
	/// commands the history holds. A step's sub-steps come one after another: the window's next
	/// button (on an information card) goes on to the following one.
	/// </summary>
	public abstract class SteppedTutorial : Tutorial {
		private readonly List<Func<CardInfo>[]> Steps = new List<Func<CardInfo>[]>();
		private int Step = -1, SubStep;

		protected SteppedTutorial(ScraperForm mainForm, History<MetaProjectCommand> expectedHistory) : base(mainForm, expectedHistory) { }

		protected void AddStep(params Func<CardInfo>[] subSteps) => Steps.Add(subSteps);

		/// <summary>Undo from here on goes back to before the expected command this step waits for.</summary>
		protected void FlagRestorePoint() => Watcher.FlagRestorePoint(Watcher.State.Step);

		protected override CardInfo GetCard() {
			if (Watcher.State.Step != Step) {
				Step = Watcher.State.Step;
				SubStep = 0;
			}
			return Steps[Step][SubStep]();
		}

		protected override void OnButtonClicked(TutorialButton button) {
			if (button == TutorialButton.SubStep)
				SubStep = Math.Min(SubStep + 1, Steps[Step].Length - 1);
			else if (button == TutorialButton.Restart)
				SubStep = 0;
			base.OnButtonClicked(button);
		}
	}

	/// <summary>The global editor and the wizard open in it, as <see cref="Tutorial.GetWizardEditor{TWiz}(string)"/> gives them.</summary>
	public struct AliasedWizard<TWiz> where TWiz : IWizard {
		public TWiz Item2 { get; }

		private AliasedWizard(TWiz wizard) {
			Item2 = wizard;
		}

		public static implicit operator AliasedWizard<TWiz>((AssignmentEditor editor, TWiz wiz) found) => new AliasedWizard<TWiz>(found.wiz);
	}
}
