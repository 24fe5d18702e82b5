using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using WinForms.Nodes;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>Finds the program's windows, controls, tool strip items and explorer nodes by type and name.</summary>
	public static class HeliumControlHelpers {
		public static EditableNodeEditor FindProjectExplorer(ScraperForm form) => FindDockForm<EditableNodeEditor>(form);

		/// <summary>A top node of the explorer, by name; null when there is none.</summary>
		public static EditableNode FindCategory(EditableNodeEditor explorer, string name) => FindNode(explorer.FindControl<EditableNodeView>(null).Nodes, name);

		public static EditableNode FindChild(EditableNode parent, string name) => FindNode(parent.TreeNode.Nodes, name);

		private static EditableNode FindNode(TreeNodeCollection nodes, string name) =>
			nodes.Cast<TreeNode>().Select(n => (EditableNode)n.Tag).FirstOrDefault(n => n.NodeInfo.Name == name);

		/// <summary>The control of this type in a window of the dock panel, shown or not, whose title is the name, if one is given.</summary>
		public static T FindDockForm<T>(ScraperForm form, string name = null) where T : Control =>
			form.DockPanel.Contents.OfType<DockContent>().Where(c => !c.IsDisposed && (name is null || c.Text == name))
				.Select(c => c.FindControl<T>(null)).FirstOrDefault(c => c != null);

		public static T FindForm<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

		/// <summary>The first control of this type inside the parent, at any depth, with the name if one is given.</summary>
		public static T FindControl<T>(this Control parent, string name) where T : Control =>
			parent.Controls.Cast<Control>().Select(c => c is T t && (name is null || c.Name == name) ? t : c.FindControl<T>(name)).FirstOrDefault(c => c != null);

		/// <summary>The item with the name, in the items or their drop-downs.</summary>
		public static ToolStripItem FindToolStripItem(this ToolStripItemCollection items, string name) => items.Find(name, true).FirstOrDefault();

		public static ToolStripItem FindToolStripItem(this Control parent, string toolStripName, string itemName) =>
			parent.FindControl<ToolStrip>(toolStripName).Items.FindToolStripItem(itemName);
	}
}
