using System;
using System.Windows.Forms;
using CefSharpScraper.Forms.Persistence;
using CefSharpScraper.Forms.Tutorials.Cards;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>
	/// Runs a tutorial: follows the project's history against the expected one, shows in the
	/// tutorial window the card that the tutorial gives for the screen as it is now (looked at again
	/// several times a second), and acts on the window's buttons. One tutorial runs at a time.
	/// </summary>
	public abstract class TutorialBase {
		private static TutorialBase Running;
		private readonly Timer Timer = new Timer { Interval = 250 };
		private TutorialForm Window;
		private CardInfo Shown;

		protected ScraperForm MainForm { get; }
		protected TutorialStateWatcher Watcher { get; }

		protected TutorialBase(ScraperForm mainForm, History<MetaProjectCommand> expectedHistory) {
			MainForm = mainForm;
			Watcher = new TutorialStateWatcher(mainForm, expectedHistory);
			Timer.Tick += (s, e) => ShowCard();
		}

		/// <summary>The card for the screen as it is now while the history is as expected so far; null for none.</summary>
		protected abstract CardInfo GetCard();

		protected CardInfo Card(CardCat category, string html, VisualRectangle rectangle = null) => new CardInfo(category, html, rectangle);

		protected CardInfo InfoCard(string html) => Card(CardCat.Info, html);

		public void Start() {
			Running?.Quit();
			Running = this;
			Window = new TutorialForm();
			Window.Show(MainForm);
			TutorialIPC.HtmlButtonClicked += TutorialIPC_HtmlButtonClicked;
			MainForm.FormClosed += MainForm_FormClosed;
			Timer.Start();
			ShowCard(true);
		}

		public void Quit() {
			if (Running != this) return;
			Running = null;
			Timer.Stop();
			TutorialIPC.HtmlButtonClicked -= TutorialIPC_HtmlButtonClicked;
			MainForm.FormClosed -= MainForm_FormClosed;
			Watcher.Dispose();
			Window.Close();
		}

		private void MainForm_FormClosed(object sender, FormClosedEventArgs e) => Quit();

		private void TutorialIPC_HtmlButtonClicked(object s, HtmlButtonClickedEventArgs e) => OnButtonClicked(e.Button);

		/// <summary>Undo goes back to where the history is as expected (and before a restore point the step gives); Restart starts the history anew.</summary>
		protected virtual void OnButtonClicked(TutorialButton button) {
			if (button == TutorialButton.Quit) {
				Quit();
				return;
			}
			if (button == TutorialButton.Undo)
				Watcher.Restore();
			else if (button == TutorialButton.Restart)
				Watcher.Restart();
			ShowCard(true);
		}

		private void ShowCard(bool always = false) {
			CardInfo card;
			try {
				var state = Watcher.State.MetaState;
				card = state == TutorialMetaState.NeedsUndo ? Card(CardCat.Warning, "This is not what the tutorial expects. Press <b>Undo</b> to go back.")
					: state == TutorialMetaState.NeedsRestart ? Card(CardCat.Error, "The tutorial cannot go on from here. Press <b>Restart</b> to start over.")
					: GetCard();
			} catch (CardInfo thrown) {
				card = thrown;
			} catch (StuckTutorialException) {
				// The annotation takes the history off the expected path, so the next card asks for Undo.
				Watcher.ForceRestore();
				return;
			} catch (Exception ex) {
				card = Card(CardCat.Error, ex.Message);
			}
			if (!always && card?.Category == Shown?.Category && card?.Html == Shown?.Html && card?.Rectangle?.Bounds == Shown?.Rectangle?.Bounds)
				return;
			Shown = card;
			TutorialIPC.SendCard(card);
		}
	}

	/// <summary>The screen is where the tutorial cannot lead the user back from; Undo can.</summary>
	public class StuckTutorialException : Exception { }
}
