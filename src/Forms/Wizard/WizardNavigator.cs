using System;
using System.Windows.Forms;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// The buttons under a wizard: Skip and Next shown and Done enabled as Buttons says, Cancel always.
    /// </summary>
    public class WizardNavigator : UserControl
    {
        private readonly ToolStrip toolStrip1 = new ToolStrip { Name = "toolStrip1", Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStripButton skipButton = new ToolStripButton("Skip") { Name = "skipButton", Alignment = ToolStripItemAlignment.Right };
        private readonly ToolStripButton nextButton = new ToolStripButton("Next") { Name = "nextButton", Alignment = ToolStripItemAlignment.Right };
        private readonly ToolStripButton doneButton = new ToolStripButton("Done") { Name = "doneButton", Alignment = ToolStripItemAlignment.Right };
        private readonly ToolStripButton cancelButton = new ToolStripButton("Cancel") { Name = "cancelButton", Alignment = ToolStripItemAlignment.Right };
        private WizardNavigatorButton _Buttons;

        public event EventHandler SkipClicked;
        public event EventHandler NextClicked;
        public event EventHandler DoneClicked;
        public event EventHandler CancelClicked;

        public WizardNavigator()
        {
            Height = toolStrip1.Height;
            Controls.Add(toolStrip1);
            // Right-aligned items are laid out from the right edge, so Cancel ends up last.
            toolStrip1.Items.AddRange(new ToolStripItem[] { cancelButton, doneButton, nextButton, skipButton });
            skipButton.Click += (s, e) => SkipClicked?.Invoke(this, e);
            nextButton.Click += (s, e) => NextClicked?.Invoke(this, e);
            doneButton.Click += (s, e) => DoneClicked?.Invoke(this, e);
            cancelButton.Click += (s, e) => CancelClicked?.Invoke(this, e);
            Buttons = WizardNavigatorButton.None;
        }

        public WizardNavigatorButton Buttons
        {
            get => _Buttons;
            set
            {
                _Buttons = value;
                skipButton.Available = value.HasFlag(WizardNavigatorButton.Skip);
                nextButton.Available = value.HasFlag(WizardNavigatorButton.Next);
                doneButton.Enabled = value.HasFlag(WizardNavigatorButton.Finish);
                // Under Mono an item made available again on a shown strip stays hidden until the strip lays out.
                toolStrip1.PerformLayout();
            }
        }
    }
}
