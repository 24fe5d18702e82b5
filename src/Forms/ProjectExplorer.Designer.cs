namespace CefSharpScraper.Forms
{
    partial class ProjectExplorer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DoDispose();
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProjectExplorer));
            this.editableNodeEditor = new WinForms.Nodes.EditableNodeEditor();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.openProjectFolderButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.collapseAllButton = new System.Windows.Forms.ToolStripButton();
            this.expandAllButton = new System.Windows.Forms.ToolStripButton();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // editableNodeEditor
            // 
            this.editableNodeEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editableNodeEditor.Location = new System.Drawing.Point(0, 25);
            this.editableNodeEditor.MenuImageList = null;
            this.editableNodeEditor.Name = "editableNodeEditor";
            this.editableNodeEditor.NodeSource = null;
            this.editableNodeEditor.ReadOnly = false;
            this.editableNodeEditor.SelectedNode = null;
            this.editableNodeEditor.Size = new System.Drawing.Size(279, 369);
            this.editableNodeEditor.TabIndex = 0;
            this.editableNodeEditor.TreeViewImageList = null;
            this.editableNodeEditor.NodeMouseDoubleClick += new WinForms.Nodes.NodeEventHandler(this.editableNodeEditor_NodeMouseDoubleClick);
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openProjectFolderButton,
            this.toolStripSeparator1,
            this.collapseAllButton,
            this.expandAllButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.toolStrip1.Size = new System.Drawing.Size(279, 25);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // openProjectFolderButton
            // 
            this.openProjectFolderButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.openProjectFolderButton.Image = ((System.Drawing.Image)(resources.GetObject("openProjectFolderButton.Image")));
            this.openProjectFolderButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.openProjectFolderButton.Name = "openProjectFolderButton";
            this.openProjectFolderButton.Size = new System.Drawing.Size(23, 22);
            this.openProjectFolderButton.Text = "Open Project Folder";
            this.openProjectFolderButton.Click += new System.EventHandler(this.openProjectFolderButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // collapseAllButton
            // 
            this.collapseAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.collapseAllButton.Image = ((System.Drawing.Image)(resources.GetObject("collapseAllButton.Image")));
            this.collapseAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.collapseAllButton.Name = "collapseAllButton";
            this.collapseAllButton.Size = new System.Drawing.Size(23, 22);
            this.collapseAllButton.Text = "Collapse All";
            this.collapseAllButton.Click += new System.EventHandler(this.collapseAllButton_Click);
            // 
            // expandAllButton
            // 
            this.expandAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.expandAllButton.Image = ((System.Drawing.Image)(resources.GetObject("expandAllButton.Image")));
            this.expandAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.expandAllButton.Name = "expandAllButton";
            this.expandAllButton.Size = new System.Drawing.Size(23, 22);
            this.expandAllButton.Text = "Expand All";
            this.expandAllButton.Click += new System.EventHandler(this.expandAllButton_Click);
            // 
            // ProjectExplorer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.editableNodeEditor);
            this.Controls.Add(this.toolStrip1);
            this.Name = "ProjectExplorer";
            this.Size = new System.Drawing.Size(279, 394);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private WinForms.Nodes.EditableNodeEditor editableNodeEditor;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton openProjectFolderButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton collapseAllButton;
        private System.Windows.Forms.ToolStripButton expandAllButton;
    }
}
