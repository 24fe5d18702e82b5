using System.Drawing;
using System.Windows.Forms;
using CefSharpScraper.Forms.Tutorials.Cards;
using WinForms.Nodes;

namespace CefSharpScraper.Forms.Tutorials.Cards {
	/// <summary>
	/// A card of a tutorial: what it asks of the user, its text (HTML) and what on the screen it points
	/// at, if anything. The tutorial's helpers throw it when the screen is not yet where a step needs it.
	/// </summary>
	public class CardInfo : System.Exception {
		public CardCat Category { get; }
		public string Html { get; }
		public VisualRectangle Rectangle { get; }

		public CardInfo(CardCat category, string html, VisualRectangle rectangle = null) : base(html) {
			Category = category;
			Html = html;
			Rectangle = rectangle;
		}
	}
}

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>A rectangle of the screen that a card points at.</summary>
	public class VisualRectangle {
		public Rectangle Bounds { get; }

		public VisualRectangle(Rectangle bounds) {
			Bounds = bounds;
		}

		/// <summary>A window, or a control where it is shown.</summary>
		public static VisualRectangle At(Control control) =>
			new VisualRectangle(control.Parent is null ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds));

		public static VisualRectangle At(ToolStripItem item) => new VisualRectangle(item.Owner.RectangleToScreen(item.Bounds));

		public static VisualRectangle At(TreeNode node) => new VisualRectangle(node.TreeView.RectangleToScreen(node.Bounds));

		/// <summary>A line of the global editor's code, counted from 0.</summary>
		public static VisualRectangle AtLambdaCode(AssignmentEditor editor, int line) {
			var code = editor.FindControl<TextBoxBase>(null);
			var start = code.GetPositionFromCharIndex(code.GetFirstCharIndexFromLine(line));
			return new VisualRectangle(code.RectangleToScreen(new Rectangle(0, start.Y, code.ClientSize.Width, code.Font.Height)));
		}
	}

	/// <summary>Points a card at a part of the screen.</summary>
	public static class CardInfoHelpers {
		private static CardInfo At(this CardInfo card, VisualRectangle rectangle) => new CardInfo(card.Category, card.Html, rectangle);

		public static CardInfo At(this CardInfo card, Control control) => card.At(VisualRectangle.At(control));

		public static CardInfo At(this CardInfo card, ToolStripItem item) => card.At(VisualRectangle.At(item));

		public static CardInfo At(this CardInfo card, TreeNode node) => card.At(VisualRectangle.At(node));

		public static CardInfo At(this CardInfo card, EditableNode node) => card.At(node.TreeNode);

		public static CardInfo AtWizardNavigatorButton(this CardInfo card, Wizard.IWizard wizard, FullWizardButton button) {
			var name = button.ToString();
			return card.At(wizard.Navigator.FindToolStripItem("toolStrip1", char.ToLower(name[0]) + name.Substring(1) + "Button"));
		}

		public static CardInfo AtDataGridViewCell(this CardInfo card, DataGridView grid, string column, int row) =>
			card.AtDataGridViewCell(grid, grid.Columns[column].Index, row);

		/// <summary>A row of -1 stands for the whole column.</summary>
		public static CardInfo AtDataGridViewCell(this CardInfo card, DataGridView grid, int column, int row) =>
			card.At(new VisualRectangle(grid.RectangleToScreen(row < 0 ? grid.GetColumnDisplayRectangle(column, false) : grid.GetCellDisplayRectangle(column, row, false))));

		public static CardInfo AtLambdaCode(this CardInfo card, AssignmentEditor editor, int line) => card.At(VisualRectangle.AtLambdaCode(editor, line));
	}
}
