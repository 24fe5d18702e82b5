// Stand-in for Ookii.Dialogs.WinForms (not served): the input dialog, a small form with an
// instruction, a text and a text box.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public class OkButtonClickedEventArgs : CancelEventArgs
    {
        public string Input { get; }
        public OkButtonClickedEventArgs(string input) { Input = input; }
    }

    /// <summary>
    /// Unlike Ookii.Dialogs, this stub has no Multiline or UsePasswordMasking option: its text box
    /// is always a single line and shows what is typed.
    /// </summary>
    public class InputDialog : Component
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string Input { get; set; }
        public int MaxLength { get; set; } = 32767;

        /// <summary>Raised when OK is clicked; setting Cancel keeps the dialog open.</summary>
        public event EventHandler<OkButtonClickedEventArgs> OkButtonClicked;

        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            using (var form = new Form { Text = WindowTitle, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, Width = 420, Height = 190 })
            {
                var instruction = new Label { Text = MainInstruction, Left = 12, Top = 12, Width = 380, Font = new System.Drawing.Font(form.Font, System.Drawing.FontStyle.Bold) };
                var content = new Label { Text = Content, Left = 12, Top = 38, Width = 380, Height = 32 };
                var box = new TextBox { Text = Input, Left = 12, Top = 74, Width = 380, MaxLength = MaxLength };
                var ok = new Button { Text = "OK", Left = 236, Top = 110, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 318, Top = 110, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { instruction, content, box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.FormClosing += (s, e) =>
                {
                    if (form.DialogResult != DialogResult.OK) return;
                    Input = box.Text;
                    var args = new OkButtonClickedEventArgs(Input);
                    OkButtonClicked?.Invoke(this, args);
                    e.Cancel = args.Cancel;
                };
                return form.ShowDialog(owner);
            }
        }
    }
}
