// Stand-in for the maker's WinForms control library (not available): the editable node tree the
// project explorer shows, on a standard TreeView. Nodes come from live source sets; any change of a
// set rebuilds the tree, keeping which nodes are expanded.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Utilities;

namespace WinForms.Nodes
{
    /// <summary>What a node shows and offers: its text, image, the item it stands for, its child nodes and its menu.</summary>
    public interface INodeInfo
    {
        string Text { get; }
        /// <summary>The name of the item or category the node stands for.</summary>
        string Name { get; }
        int ImageIndex { get; }
        object DataSource { get; }
        /// <summary>Null for a node that has no children.</summary>
        ISourceSet<INodeInfo> Children { get; }
        IEnumerable<INodeButton> GetButtons();
    }

    /// <summary>An item of a node's menu; a separator when it has no text.</summary>
    public interface INodeButton
    {
        string Text { get; }
        int ImageIndex { get; }
        bool CanBeUsed(bool readOnly);
        Task Click(INodeInfo node);
    }

    public class EditableNode
    {
        public INodeInfo NodeInfo { get; }
        public readonly TreeNode TreeNode;
        internal EditableNode(INodeInfo nodeInfo, TreeNode treeNode) { NodeInfo = nodeInfo; TreeNode = treeNode; }
    }

    public class NodeEventArgs : EventArgs
    {
        public EditableNode Node { get; }
        public NodeEventArgs(EditableNode node) { Node = node; }
    }

    public delegate void NodeEventHandler(object sender, NodeEventArgs e);

    /// <summary>The tree of the nodes; its menu is the one of the node last right-clicked.</summary>
    public class EditableNodeView : TreeView
    {
        /// <summary>Shown by the editor for a node (WinForms does not show it on a right-click anywhere in the tree).</summary>
        public new ContextMenuStrip ContextMenuStrip { get; } = new ContextMenuStrip();
    }

    public class EditableNodeEditor : UserControl
    {
        private readonly EditableNodeView Tree = new EditableNodeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly List<IDisposable> Subscriptions = new List<IDisposable>();
        private ISourceSet<INodeInfo> _NodeSource;

        public ICountable<Bitmap> MenuImageList { get; set; }
        public ImageList TreeViewImageList { get => Tree.ImageList; set => Tree.ImageList = value; }
        public bool ReadOnly { get; set; }

        public event NodeEventHandler NodeMouseDoubleClick;
        public event NodeEventHandler NodeLeftClick;
        public event KeyEventHandler TreeKeyDown;

        public EditableNodeEditor()
        {
            Controls.Add(Tree);
            Tree.KeyDown += (s, e) => TreeKeyDown?.Invoke(this, e);
            Tree.NodeMouseDoubleClick += (s, e) => NodeMouseDoubleClick?.Invoke(this, new NodeEventArgs((EditableNode)e.Node.Tag));
            Tree.NodeMouseClick += Tree_NodeMouseClick;
        }

        public ISourceSet<INodeInfo> NodeSource
        {
            get => _NodeSource;
            set
            {
                _NodeSource = value;
                Rebuild();
            }
        }

        public EditableNode SelectedNode
        {
            get => (EditableNode)Tree.SelectedNode?.Tag;
            set => Tree.SelectedNode = value?.TreeNode;
        }

        public void CollapseAll() => Tree.CollapseAll();
        public void ExpandAll() => Tree.ExpandAll();

        /// <summary>Selects the node of the given item, if there is one.</summary>
        public void SelectItem(object dataSource)
        {
            var node = AllNodes(Tree.Nodes).FirstOrDefault(n => Equals(((EditableNode)n.Tag).NodeInfo.DataSource, dataSource));
            if (node != null)
            {
                node.EnsureVisible();
                Tree.SelectedNode = node;
            }
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(AllNodes(n.Nodes)));

        private void Rebuild()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Rebuild));
                return;
            }

            Subscriptions.ForEach(s => s.Dispose());
            Subscriptions.Clear();
            var expanded = new HashSet<string>(AllNodes(Tree.Nodes).Where(n => n.IsExpanded).Select(n => n.FullPath));
            Tree.BeginUpdate();
            Tree.Nodes.Clear();
            if (_NodeSource != null) AddNodes(Tree.Nodes, _NodeSource);
            foreach (var node in AllNodes(Tree.Nodes).Where(n => expanded.Contains(n.FullPath))) node.Expand();
            Tree.EndUpdate();
        }

        private void AddNodes(TreeNodeCollection nodes, ISourceSet<INodeInfo> source)
        {
            SetChangedEventHandler handler = (s, e) => Rebuild();
            source.SetChanged += handler;
            Subscriptions.Add(new ActionDisposable(() => source.SetChanged -= handler));

            foreach (var info in source)
            {
                var treeNode = new TreeNode(info.Text, info.ImageIndex, info.ImageIndex);
                treeNode.Tag = new EditableNode(info, treeNode);
                nodes.Add(treeNode);
                if (info.Children != null) AddNodes(treeNode.Nodes, info.Children);
            }
        }

        private void Tree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            Tree.SelectedNode = e.Node;
            var node = (EditableNode)e.Node.Tag;
            if (e.Button == MouseButtons.Left) NodeLeftClick?.Invoke(this, new NodeEventArgs(node));
            else if (e.Button == MouseButtons.Right) ShowMenu(node.NodeInfo, e.Location);
        }

        private void ShowMenu(INodeInfo info, Point location)
        {
            var menu = Tree.ContextMenuStrip;
            menu.Items.Clear();
            foreach (var button in info.GetButtons())
            {
                if (string.IsNullOrEmpty(button.Text))
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                var image = MenuImageList != null && button.ImageIndex > 0 && button.ImageIndex < MenuImageList.Count ? MenuImageList[button.ImageIndex] : null;
                var item = new ToolStripMenuItem(button.Text, image) { Enabled = button.CanBeUsed(ReadOnly) };
                item.Click += async (s, e) =>
                {
                    try
                    {
                        await button.Click(info);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                };
                menu.Items.Add(item);
            }
            if (menu.Items.Count > 0) menu.Show(Tree, location);
        }
    }
}
