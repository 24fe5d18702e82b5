/*
 * Gives tutorial steps checks against the main window's live state. Each helper either returns the
 * control or value a step needs, or produces a card that tells the user the next action and where
 * to perform it. Helpers that return a control throw the card, so a chain such as GetGlobalEditor,
 * GetExplorerCategoryChild and GetProjectExplorer stops at the first unmet condition and shows
 * that card. Helpers typed CardInfo return the card instead. StuckTutorialException marks states
 * that no single card can lead the user out of.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ServiceModel;
using System.Collections.Immutable;
using System.IO;
using Microsoft.Win32;
using CefSharpScraper.Forms.Tutorials.Cards;
using CefSharpScraper.Forms.Wizard;
using CefSharpScraper.Forms.Wizard.Web;
using CefSharpServer;
using CefSharpShared;
using CefSharpScraper.Forms.Persistence;
using WinForms.Nodes;
using WeifenLuo.WinFormsUI.Docking;
using static CefSharpScraper.Forms.Tutorials.TutorialIPC;

namespace CefSharpScraper.Forms.Tutorials {
	public abstract class Tutorial : TutorialBase {
		/// <summary>
		/// Captures the double-quoted value of a data-helium-id attribute; only the first match in
		/// each HTML string is compared.
		/// </summary>
		private static readonly Regex DataIdentifierRegex = new Regex(@"\bdata-helium-id=""([^""]+)""", RegexOptions.Compiled);

		/// <summary>
		/// Maps each wizard type to its factory. GetWizardEditor uses the factory Name as the menu
		/// item text, and a TWiz missing from this map makes the indexer throw
		/// KeyNotFoundException.
		/// </summary>
		private static readonly IReadOnlyDictionary<Type, IWizardFactory> WizardTypes = new Dictionary<Type, IWizardFactory>() {
			{ typeof(LoadPageWizard), LoadPageWizard.FactoryInstance },
			{ typeof(NavigateURLsWizard), NavigateURLsWizard.FactoryInstance },
			{ typeof(FillFormWizard), FillFormWizard.FactoryInstance },
			{ typeof(TurnPagesWizard), TurnPagesWizard.FactoryInstance },
			{ typeof(ClickWizard), ClickWizard.FactoryInstance },
			{ typeof(DelayWizard), DelayWizard.FactoryInstance },
			{ typeof(ExtractWizard), ExtractWizard.FactoryInstance },
			{ typeof(ExtractToVariableWizard), ExtractToVariableWizard.FactoryInstance },
			{ typeof(RelativeElementWizard), RelativeElementWizard.FactoryInstance },
			{ typeof(ScriptWizard), ScriptWizard.FactoryInstance },
			{ typeof(PremadesWizard), PremadesWizard.FactoryInstance }
		};

		public Tutorial(ScraperForm mainForm, History<MetaProjectCommand> expectedHistory)
			: base(mainForm, expectedHistory) { }

		/// <summary>
		/// The path is resolved against the application's base directory, not the working
		/// directory.
		/// </summary>
		protected static History<MetaProjectCommand> LoadHistory(string path) =>
			MetaProjectHistoryManager.DeserializeHistory(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)), false);

		#region helpers

		/// <summary>
		/// Returns true only when the selection preview's outer-HTML results number exactly
		/// expectedCount and each result's first data-helium-id equals identifier. With
		/// expectedCount 1, two selected elements give false even if both carry the id.
		/// </summary>
		protected bool IsElementSelected(string identifier, int expectedCount = 1) {
			var preview = MainForm.MainBrowser.FullBrowser.SelectionPreview;
			if (preview is null || !preview.Extractors.TryGetValue(BuiltInExtractorNames.Outer.Name(), out var matches) || matches.Count != expectedCount)
				return false;
			return matches.All(html => {
				var dataMatches = DataIdentifierRegex.Matches(html);
				return dataMatches is object && dataMatches.Count > 0 && dataMatches[0].Groups.Count > 1 && dataMatches[0].Groups[1].Value == identifier;
			});
		}

		/// <summary>
		/// A missing or hidden explorer throws a card that asks the user to open it from the View
		/// menu.
		/// </summary>
		public WinForms.Nodes.EditableNodeEditor GetProjectExplorer() {
			var projExp = HeliumControlHelpers.FindProjectExplorer(MainForm);
			if (projExp is null || !projExp.Visible)
				throw Card(CardCat.Action, "Select <b>View &gt; Project Explorer</b> from the main menu.");
			return projExp;
		}

		public EditableNode GetExplorerCategory(string categoryName) =>
			HeliumControlHelpers.FindCategory(GetProjectExplorer(), categoryName);

		/// <summary>
		/// A collapsed parent throws a card at its tree node, calling it a category when it has no
		/// parent tree node and a node otherwise.
		/// </summary>
		public EditableNode GetEditableNodeChild(EditableNode parent, string childName) {
			if (!parent.TreeNode.IsExpanded)
				throw Card(CardCat.Action, "Expand the <b>" + parent.NodeInfo.Name + "</b> " + (parent.TreeNode.Parent is null ? "category" : "node") + ".").At(parent.TreeNode);
			return HeliumControlHelpers.FindChild(parent, childName);
		}

		public EditableNode GetExplorerCategoryChild(string categoryName, string childName) =>
			GetEditableNodeChild(GetExplorerCategory(categoryName), childName);

		/// <summary>
		/// When no editor is docked under that name, resolving the Globals child can itself throw
		/// an earlier card, such as for a hidden explorer or a collapsed category, before the
		/// double-click card is reached.
		/// </summary>
		public T GetGlobalEditor<T>(string name) where T : Control {
			var editor = HeliumControlHelpers.FindDockForm<T>(MainForm, name);
			if (editor is null) {
				var node = GetExplorerCategoryChild("Globals", name);
				throw Card(CardCat.Click, "Double-click the <b>" + name + "</b> global to edit it.").At(node.TreeNode);
			}
			return editor;
		}

		/// <summary>
		/// Requires the plain editor with no wizard open; an open wizard produces a card pointing
		/// at its Cancel item.
		/// </summary>
		public AssignmentEditor GetPlainAssignmentEditor(string assignmentName) {
			var editor = GetGlobalEditor<AssignmentEditor>(assignmentName);
			if (editor.CurrentWizard is IWizard wiz)
				throw Card(CardCat.Click, "Press the <b>Cancel</b> button to close this wizard.").At(HeliumControlHelpers.FindToolStripItem(HeliumControlHelpers.FindControl<ToolStrip>(wiz.Navigator, "toolStrip1").Items, "cancelButton"));
			return editor;
		}

		public (AssignmentEditor editor, TWiz wiz) GetWizardEditor<TWiz>(string assignmentName) where TWiz : IWizard =>
			GetWizardEditor<TWiz>(assignmentName, 0, 0);

		public (AssignmentEditor editor, TWiz wiz) GetWizardEditor<TWiz>(string assignmentName, int page) where TWiz : IWizard =>
			GetWizardEditor<TWiz>(assignmentName, page, page);

		/// <summary>
		/// Pages match inclusively from minPage to maxPage. With no wizard open, a card can lead
		/// the user only to page 0: first open the wizard menu, then click the item named by the
		/// factory. A wizard of the right type on an allowed page is returned. Otherwise, minPage 0
		/// asks the user to close the wizard, and any other range throws StuckTutorialException.
		/// For example, range 0 to 2 with the wizard on page 3 gives the close card, and range 1 to
		/// 1 with no wizard open is stuck.
		/// </summary>
		public (AssignmentEditor editor, TWiz wiz) GetWizardEditor<TWiz>(string assignmentName, int minPage, int maxPage) where TWiz : IWizard {
			var editor = GetGlobalEditor<AssignmentEditor>(assignmentName);
			if (!(editor.CurrentWizard is IWizard uncastedWizard)) {
				if (minPage == 0) {
					string wizName = WizardTypes[typeof(TWiz)].Name;
					if (!editor.WizardMenu.DropDown.Visible)
						throw Card(CardCat.Click, "Click the wizard button.").At(editor.WizardMenu);
					throw Card(CardCat.Click, "Click the <b>" + wizName + "</b> button.").At(HeliumControlHelpers.FindToolStripItem(editor.WizardMenu.DropDownItems, wizName));
				} else {
					throw new StuckTutorialException();
				}
			}
			if (uncastedWizard is TWiz wiz && wiz.CurrentPage >= minPage && wiz.CurrentPage <= maxPage)
				return (editor, wiz);
			if (minPage == 0)
				throw Card(CardCat.Click, "Close this wizard to return to the editor.").At(HeliumControlHelpers.FindToolStripItem(HeliumControlHelpers.FindControl<ToolStrip>(uncastedWizard.Navigator, "toolStrip1").Items, "cancelButton"));

			throw new StuckTutorialException();
		}

		/// <summary>
		/// Works in two stages. Until the target node is selected and the context menu is visible,
		/// a right-click card is returned, with introduction prepended only to that card. After
		/// that, the card points at the menu item.
		/// </summary>
		public CardInfo ClickProjectExplorerContextMenuItem(string categoryName, string childName, string menuItemName, string menuItemPurpose, string introduction = "") {
			var projExp = GetProjectExplorer();
			var contextMenu = HeliumControlHelpers.FindControl<EditableNodeView>(projExp, null).ContextMenuStrip;
			var node = GetExplorerCategoryChild(categoryName, childName);
			if (projExp.SelectedNode?.TreeNode != node?.TreeNode || !contextMenu.Visible)
				return Card(CardCat.Click, introduction + "Right-click <b>" + childName + "</b> to show the context menu.").At(node);
			var menuItem = HeliumControlHelpers.FindToolStripItem(contextMenu.Items, menuItemName);
			return Card(CardCat.Click, "Click <b>" + menuItemName + "</b> to " + menuItemPurpose + ".").At(menuItem);
		}

		/// <summary>
		/// Follows the same two-stage pattern for a drop-down menu, based on whether its drop-down
		/// is visible.
		/// </summary>
		public CardInfo ClickMenuItem(ToolStripMenuItem menu, string menuItemName, string clickMenuText, string clickItemText) {
			if (!menu.DropDown.Visible)
				return Card(CardCat.Click, clickMenuText).At(menu);
			return Card(CardCat.Click, clickItemText).At(HeliumControlHelpers.FindToolStripItem(menu.DropDownItems, menuItemName));
		}

		/// <summary>
		/// Before the menu shows, the card is placed by targetRectangle rather than by a control.
		/// </summary>
		public CardInfo ClickContextMenuItem(ContextMenuStrip menu, VisualRectangle targetRectangle, string beforeClickHTML, string pressMenuItemText, string menuItemText) {
			if (!menu.Visible)
				return Card(CardCat.Click, beforeClickHTML, targetRectangle);
			return Card(CardCat.Click, pressMenuItemText + " <b>" + menuItemText + "</b>.").At(HeliumControlHelpers.FindToolStripItem(menu.Items, menuItemText));
		}

		/// <summary>
		/// Wraps text in a span with class auto-select; AssertURL uses it for the URL it displays.
		/// </summary>
		public string MakeTextBox(string text) => "<span class=\"auto-select\">" + text + "</span>";

		/// <summary>
		/// Every browser helper below passes through this method, so a browser tab that is not in
		/// front is reported before any other browser condition.
		/// </summary>
		public MainBrowser GetMainBrowser() {
			if (MainForm.DockPanel.ActiveDocument != MainForm.MainBrowser.ParentForm)
				throw Card(CardCat.Click, "Click the browser tab to bring it to the front.");
			return MainForm.MainBrowser;
		}

		public ToolStripButton GetSelectingButton() =>
			GetMainBrowser().FullBrowser.SelectingButton;

		public ToolStripItem GetAddressBar() => HeliumControlHelpers.FindToolStripItem(HeliumControlHelpers.FindControl<ToolStrip>(GetMainBrowser(), "toolStrip").Items, "urlTextBox");

		/// <summary>
		/// Compares the address as an exact string. The template's {0} receives the wrapped URL,
		/// and the card is anchored at the address bar.
		/// </summary>
		public void AssertURL(string url, string template = "Visit {0} on the browser.") {
			if (GetMainBrowser().ChromeBrowser.Address != url)
				throw Card(CardCat.Action, string.Format(template, MakeTextBox(url))).At(GetAddressBar());
		}

		public void AssertMinWidth(int width) {
			if (GetMainBrowser().ChromeBrowser.Size.Width < width)
				throw Card(CardCat.Action, "Resize the browser until it's wide enough to display the full content.");
		}

		/// <summary>
		/// While selection mode is on, the card points at the selecting button, and pageActionText
		/// is shown only once selection mode is off.
		/// </summary>
		public CardInfo UsePage(string turnOffSelectionText, string pageActionText) {
			if (MainForm.MainBrowser.FullBrowser.Selecting)
				return Card(CardCat.Action, turnOffSelectionText).At(GetSelectingButton());
			return Card(CardCat.Action, pageActionText);
		}

		public CardInfo UsePage(string pageActionText) {
			return UsePage("Turn off selection mode so the page becomes usable.", pageActionText);
		}

		#endregion
	}
}
