/*
 * Small modal dialogs and the startup window. TipForm shows a message with a "don't show again"
 * box, and its static Show reads and writes a boolean setting given as a lambda expression.
 * EnterNameForm stays open until a caller-given check accepts the typed name or the user cancels.
 * NewProjectDialog checks a name and a target folder before closing. SplashScreen keeps one
 * borderless window in a static field between its show and close calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;
using Utilities;

namespace CefSharpScraper.Forms
{
    /// <summary>A message with buttons and a "don't show again" box.</summary>
    public class TipForm : Form
    {
        public enum TipFormButtons { OK, YesNo }

        private readonly CheckBox DontShowBox;

        /// <summary>False once the user has asked not to see the message again.</summary>
        public bool ShowAgain => !DontShowBox.Checked;

        public TipForm(string message, TipFormButtons buttons, string dontShowText = "Don't show again")
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            // A MaximumSize with zero height caps only the width at 600, so a long message wraps
            // onto more lines instead of widening the window.
            layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(600, 0) });
            DontShowBox = new CheckBox { Text = dontShowText, AutoSize = true };
            layout.Controls.Add(DontShowBox);
            var buttonRow = new FlowLayoutPanel { AutoSize = true };
            // Only the OK layout gets an AcceptButton, and neither layout sets a CancelButton.
            if (buttons == TipFormButtons.YesNo)
            {
                buttonRow.Controls.Add(new Button { Text = "Yes", DialogResult = DialogResult.Yes });
                buttonRow.Controls.Add(new Button { Text = "No", DialogResult = DialogResult.No });
            }
            else
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttonRow.Controls.Add(ok);
                AcceptButton = ok;
            }
            layout.Controls.Add(buttonRow);
            Controls.Add(layout);
        }

        /// <summary>
        /// Shows the message unless the setting says not to; ticking "don't show again" sets the
        /// setting and saves it.
        /// </summary>
        public static void Show(string title, string message, IWin32Window parent, Expression<Func<bool>> askDontShow)
        {
            // The expression is compiled and run to read the setting; true means the user has
            // already declined the message, so nothing is shown.
            if (askDontShow.Compile()()) return;

            using (var form = new TipForm(message, TipFormButtons.OK) { Text = title })
            {
                form.ShowDialog(parent);
                if (!form.ShowAgain)
                {
                    // The body is taken as a property access such as () => s.P. The object s is
                    // found by compiling and running the part before the dot, and P is then set to
                    // true on that object.
                    var member = (MemberExpression)askDontShow.Body;
                    // A settings object derived from ApplicationSettingsBase is saved at once; any
                    // other object only has its property set.
                    var settings = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
                    ((PropertyInfo)member.Member).SetValue(settings, true);
                    (settings as System.Configuration.ApplicationSettingsBase)?.Save();
                }
            }
        }
    }

    /// <summary>Asks for a name; the check turns it into a valid name or throws to say why it is not one.</summary>
    public class EnterNameForm : Form
    {
        private readonly TextBox NameBox;
        private readonly Func<string, string> Check;
        public string EnteredName { get; private set; }

        /// <summary>
        /// The OK button has no DialogResult, so the form closes only when Ok_Click accepts the
        /// name.
        /// </summary>
        private EnterNameForm(string name, Func<string, string> check)
        {
            Check = check;
            Text = "Enter Name";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(300, 70);
            NameBox = new TextBox { Text = name, Location = new Point(10, 10), Width = 280 };
            var ok = new Button { Text = "OK", Location = new Point(134, 40) };
            var cancel = new Button { Text = "Cancel", Location = new Point(215, 40), DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.AddRange(new Control[] { NameBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            try
            {
                // The check's return value, not the typed text, becomes EnteredName, so a check
                // can also normalize the name; an exception keeps the form open and shows its
                // message.
                EnteredName = Check(NameBox.Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public static IMaybe<string> Prompt(string name, IWin32Window parent, Func<string, string> check)
        {
            using (var form = new EnterNameForm(name, check))
                return form.ShowDialog(parent) == DialogResult.OK ? Maybe.Just(form.EnteredName) : Maybe.Nothing<string>();
        }

        public static IMaybe<string> PromptMonad(string name, IWin32Window parent, Func<string, IMaybe<string>> check) =>
            Prompt(name, parent, text => check(text).ElseThrow(() => new Exception("Invalid name.")));

        public static IMaybe<string> PromptMonad(string name, IWin32Window parent, Func<string, IErrorMonad<string>> check) =>
            Prompt(name, parent, text =>
            {
                var result = check(text);
                // The error's own exception is thrown, so its message is what the user sees.
                return result.HasValue ? result.Value : throw result.Error;
            });
    }

    /// <summary>Asks where a project goes and what it is called; the project gets a folder of its name.</summary>
    public class NewProjectDialog : Form
    {
        /// <summary>
        /// Globals.ProjectsFolder is the starting location, and the user may change it by typing or
        /// browsing.
        /// </summary>
        private readonly TextBox LocationBox = new TextBox { Text = Globals.ProjectsFolder, Location = new Point(80, 10), Width = 250 };
        private readonly TextBox NameBox = new TextBox { Text = "Project", Location = new Point(80, 40), Width = 250 };

        public string ProjectName => NameBox.Text.Trim();
        /// <summary>
        /// The project's folder is the name appended to the trimmed location, one level below it.
        /// </summary>
        public string ProjectFolder => Path.Combine(LocationBox.Text.Trim(), ProjectName);

        public NewProjectDialog()
        {
            Text = "New Project";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 105);
            var browse = new Button { Text = "...", Location = new Point(335, 9), Width = 30 };
            browse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = LocationBox.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) LocationBox.Text = dialog.SelectedPath;
            };
            var ok = new Button { Text = "OK", Location = new Point(250, 72) };
            var cancel = new Button { Text = "Cancel", Location = new Point(335, 72), DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.AddRange(new Control[] { new Label { Text = "Location", Location = new Point(10, 13), AutoSize = true }, LocationBox, browse,
                new Label { Text = "Name", Location = new Point(10, 43), AutoSize = true }, NameBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// A folder that does not exist yet, or an empty one, is accepted. MoveNext stops at the
        /// first entry found, so a large folder is never listed in full.
        /// </summary>
        private void Ok_Click(object sender, EventArgs e)
        {
            // A name that is empty after trimming, or that holds a character not allowed in file
            // names, is refused.
            if (ProjectName.Length == 0 || ProjectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                MessageBox.Show("Invalid name.");
            else if (Directory.Exists(ProjectFolder) && Directory.EnumerateFileSystemEntries(ProjectFolder).GetEnumerator().MoveNext())
                MessageBox.Show("The folder " + ProjectFolder + " is not empty.");
            else
                DialogResult = DialogResult.OK;
        }
    }
}

namespace CefSharpScraper
{
    /// <summary>
    /// The window shown while the program starts; it closes when the main window is shown. It is
    /// made on the program's thread: under Mono, windows drawn from two threads at once corrupt the
    /// drawing library's memory.
    /// </summary>
    public static class SplashScreen
    {
        /// <summary>
        /// The one window shown; it is null before ShowSplash and after CloseSplash.
        /// </summary>
        private static Form Splash;

        public static void ShowSplash()
        {
            Splash = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(320, 120),
                ShowInTaskbar = false
            };
            Splash.Controls.Add(new Label { Text = "Helium Scraper", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 16) });
            Splash.Show();
            // Refresh paints the window at once rather than waiting for a paint message.
            Splash.Refresh();
        }

        public static void CloseSplash()
        {
            // When no splash is shown, this call does nothing.
            Splash?.Close();
            Splash = null;
        }
    }
}
