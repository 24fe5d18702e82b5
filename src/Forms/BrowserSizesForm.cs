/*
 * Edits a browser size in a small fixed dialog. The mode list decides whether the width and height
 * boxes can be used, and the BrowserSize property either builds a value from the controls or loads
 * one into them.
 */
using System;
using System.Windows.Forms;
using CefSharpScraper.Project;

namespace CefSharpScraper.Forms
{
    /// <summary>
    /// Edits a browser size: a mode, and for a custom size its width and height.
    /// </summary>
    public class BrowserSizesForm : Form
    {
        private readonly ComboBox ModeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 12, Width = 200 };
        private readonly NumericUpDown WidthBox = new NumericUpDown { Left = 12, Top = 44, Width = 95, Maximum = 10000 };
        private readonly NumericUpDown HeightBox = new NumericUpDown { Left = 117, Top = 44, Width = 95, Maximum = 10000 };

        public BrowserSizesForm()
        {
            Text = "Browser Size";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(224, 110);
            ModeBox.Items.AddRange(new object[] { BrowserSizeMode.Default, BrowserSizeMode.Synchronize, BrowserSizeMode.Custom });
            // Width and height can be changed only in Custom mode.
            ModeBox.SelectedIndexChanged += (s, e) => WidthBox.Enabled = HeightBox.Enabled = (BrowserSizeMode)ModeBox.SelectedItem == BrowserSizeMode.Custom;
            var ok = new Button { Text = "OK", Left = 56, Top = 76, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 137, Top = 76, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ModeBox, WidthBox, HeightBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // This is set after the handler is attached, so the handler runs and the boxes start
            // disabled for Default.
            ModeBox.SelectedIndex = 0;
        }

        public BrowserSize BrowserSize
        {
            // Width and height are returned whatever the mode, even while their boxes are
            // disabled.
            get => new BrowserSize { Mode = (BrowserSizeMode)ModeBox.SelectedItem, Width = (int)WidthBox.Value, Height = (int)HeightBox.Value };
            set
            {
                ModeBox.SelectedItem = value.Mode;
                // Values above 10000 are clamped, while NumericUpDown throws on a value below its
                // Minimum of 0.
                WidthBox.Value = Math.Min(WidthBox.Maximum, value.Width);
                HeightBox.Value = Math.Min(HeightBox.Maximum, value.Height);
            }
        }
    }
}
