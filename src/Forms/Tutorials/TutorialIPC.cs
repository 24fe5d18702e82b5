using CefSharpScraper.Forms.Tutorials.Cards;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>
	/// Carries the running tutorial's cards to its window and the window's button clicks back, in
	/// this process.
	/// </summary>
	public static class TutorialIPC {
		public static event MessageReceivedEventHandler MessageReceived;
		public static event HtmlButtonClickedEventHandler HtmlButtonClicked;

		/// <summary>Shows the card in the tutorial window; null shows none.</summary>
		public static void SendCard(CardInfo card) => MessageReceived?.Invoke(null, new MessageReceivedEventArgs(card));

		public static void ClickButton(TutorialButton button) => HtmlButtonClicked?.Invoke(null, new HtmlButtonClickedEventArgs(button));
	}

	public class MessageReceivedEventArgs : System.EventArgs {
		public CardInfo Card { get; }
		public MessageReceivedEventArgs(CardInfo card) { Card = card; }
	}

	public class HtmlButtonClickedEventArgs : System.EventArgs {
		public TutorialButton Button { get; }
		public HtmlButtonClickedEventArgs(TutorialButton button) { Button = button; }
	}
}
