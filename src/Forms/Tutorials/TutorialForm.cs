/*
 * Shows the running tutorial's current card in a small tool window and sends its button clicks
 * back through TutorialIPC's static events. The window subscribes to cards in its constructor and
 * unsubscribes when it closes. Each card replaces the kind and the plain text, shows Next only for
 * information cards, and moves or hides the arrow. OnLoad places the window from its Owner, so it
 * must be shown with an owner.
 */
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CefSharpScraper.Forms.Tutorials.Cards;
using WinForms.Arrows;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>
	/// The tutorial's small window: the card sent through <see cref="TutorialIPC"/> (its kind and
	/// text) with an arrow at what it points at, and the buttons, whose clicks go back the same way.
	/// </summary>
	public class TutorialForm : Form {
		private readonly Label CategoryLabel = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
		private readonly Label TextLabel = new Label { Dock = DockStyle.Fill };
		private readonly Button NextButton = new Button { Text = "Next", AutoSize = true };
		/// <summary>
		/// The arrow is a separate window that points at screen coordinates. It takes this form's
		/// owner and is closed with this form.
		/// </summary>
		private readonly Arrow Arrow = new Arrow();

		public TutorialForm() {
			Text = "Tutorial";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ControlBox = false;
			ShowInTaskbar = false;
			// Manual placement lets the location computed in OnLoad take effect.
			StartPosition = FormStartPosition.Manual;
			Size = new Size(380, 220);
			Padding = new Padding(8);
			// With right-to-left flow the first button added sits at the right, so the buttons
			// read Next, Undo, Restart, Quit from left to right.
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
			buttons.Controls.Add(Button("Quit", TutorialButton.Quit));
			buttons.Controls.Add(Button("Restart", TutorialButton.Restart));
			buttons.Controls.Add(Button("Undo", TutorialButton.Undo));
			buttons.Controls.Add(NextButton);
			// Next sends the SubStep kind, which moves the tutorial to the following sub-step.
			NextButton.Click += (s, e) => TutorialIPC.ClickButton(TutorialButton.SubStep);
			Controls.Add(TextLabel);
			Controls.Add(CategoryLabel);
			Controls.Add(buttons);
			TutorialIPC.MessageReceived += TutorialIPC_MessageReceived;
		}

		private static Button Button(string text, TutorialButton button) {
			var control = new Button { Text = text, AutoSize = true };
			control.Click += (s, e) => TutorialIPC.ClickButton(button);
			return control;
		}

		/// <summary>Opens at the bottom right of the main window.</summary>
		protected override void OnLoad(System.EventArgs e) {
			Arrow.Owner = Owner;
			// With the owner's right edge at 1000 and its bottom at 800, the window goes to x =
			// 1000 - 380 - 24 = 596 and y = 800 - 220 - 48 = 532.
			Location = new Point(Owner.Right - Width - 24, Owner.Bottom - Height - 48);
			base.OnLoad(e);
		}

		private void TutorialIPC_MessageReceived(object s, MessageReceivedEventArgs e) {
			var card = e.Card;
			CategoryLabel.Text = card?.Category.ToString();
			// Tags are removed first and entities decoded after. "Press <b>Undo</b> &amp; wait"
			// shows as "Press Undo & wait", and an escaped "&lt;b&gt;" stays visible as "<b>".
			TextLabel.Text = card is null ? "" : WebUtility.HtmlDecode(Regex.Replace(card.Html, "<[^>]*>", ""));
			NextButton.Visible = card?.Category == CardCat.Info;
			if (card?.Rectangle is VisualRectangle rectangle) {
				// The direction is chosen from the target rectangle and the bounds of the screen
				// it lies on, and the tip is then found for that direction.
				var (tip, direction) = ArrowPoint.Tip(rectangle.Bounds, ArrowPoint.For(rectangle.Bounds, Screen.FromRectangle(rectangle.Bounds).Bounds));
				Arrow.PointAt(tip, direction);
			} else {
				Arrow.Hide();
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e) {
			// The event is static, so without this a closed form would stay referenced and keep
			// receiving cards.
			TutorialIPC.MessageReceived -= TutorialIPC_MessageReceived;
			Arrow.Close();
			base.OnFormClosed(e);
		}
	}
}
