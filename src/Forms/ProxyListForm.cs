/*
 * Lets the user edit the proxy list as plain text and, on OK, parses it, saves it to the settings
 * and gives the proxy manager an immutable copy. The constructor writes each saved proxy as a
 * line, and Ok_Click reads the lines back through Program.ParseProxy. A line that fails to parse
 * shows its error and leaves the dialog open.
 */
using System;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CefSharpShared;

namespace CefSharpScraper.Forms
{
    /// <summary>
    /// The user's proxy list, one proxy a line as address:port or address:port:user:password. OK
    /// keeps the list and hands it to the proxy manager; the projects that enable proxies use it.
    /// </summary>
    public class ProxyListForm : Form
    {
        private readonly TextBox ProxiesBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(10, 30), Size = new Size(400, 200) };

        public ProxyListForm()
        {
            Text = "Proxies";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 270);
            // A proxy whose User is null is written as address:port. Any other is written with its
            // credentials, for example a proxy on port 8080 with user "u" and password "p" becomes
            // address:8080:u:p.
            ProxiesBox.Text = string.Join(Environment.NewLine, ProxySettings.Current.Proxies.Select(p => p.User == null ? $"{p.Address}:{p.Port}" : $"{p.Address}:{p.Port}:{p.User}:{p.Password}"));
            // OK has no DialogResult of its own, so the dialog closes only after Ok_Click sets
            // one.
            var ok = new Button { Text = "OK", Location = new Point(250, 237) };
            var cancel = new Button { Text = "Cancel", Location = new Point(335, 237), DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.AddRange(new Control[] { new Label { Text = "One proxy a line: address:port or address:port:user:password", Location = new Point(10, 8), AutoSize = true },
                ProxiesBox, ok, cancel });
            // Pressing Escape clicks Cancel, and Cancel's DialogResult closes the dialog without
            // saving.
            CancelButton = cancel;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            try
            {
                // Blank and whitespace-only lines are skipped. ToList runs every parse before the
                // assignment, so a bad line throws before the saved list is replaced.
                ProxySettings.Current.Proxies = ProxiesBox.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Select(Program.ParseProxy).ToList();
                ProxySettings.Current.Save();
                ProxyManager.Instance.Proxies = ProxySettings.Current.Proxies.ToImmutableList();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // DialogResult stays unset, so the user can correct the line and press OK again.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
