using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CefSharpScraper.UnitTests
{
    /// <summary>
    /// Drives the program's windows as a user does: each step waits until what it needs is on screen,
    /// then acts, in turn; a step that opens a dialog lets the next steps act inside it.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Runs the window until every step has acted, then closes it. Steps act from the window's
        /// message queue, so a step may open a dialog and the next steps act inside it.
        /// </summary>
        public static void Drive(Form window, params Func<Action>[] steps)
        {
            var pending = new Queue<Func<Action>>(steps);
            var deadline = DateTime.Now.AddSeconds(30);
            var queue = System.Threading.SynchronizationContext.Current;
            Exception failure = null;
            var timer = new Timer { Interval = 50 };
            void Fail(Exception ex) => failure = failure ?? ex;
            timer.Tick += (s, e) =>
            {
                try
                {
                    // A dialog's loop ends when the dialog closes (under Mono ExitThread would leave it running), the window's
                    // when the thread exits: each tick ends the innermost.
                    if (failure != null)
                    {
                        if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is Form dialog) dialog.Close();
                        else Application.ExitThread();
                        return;
                    }
                    if (DateTime.Now > deadline) throw new TimeoutException("The window did not get to step " + (steps.Length - pending.Count + 1) + " (open: "
                        + string.Join(", ", Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => f.GetType().Name + " '" + f.Text + "'")) + ").");
                    var act = pending.Count > 0 ? pending.Peek()() : null;
                    if (act != null)
                    {
                        pending.Dequeue();
                        queue.Post(_ =>
                        {
                            try { act(); }
                            catch (Exception ex) { Fail(ex); }
                        }, null);
                    }
                    else if (pending.Count == 0)
                    {
                        timer.Stop();
                        if (!window.IsDisposed) window.Close();
                    }
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            };
            timer.Start();
            Application.Run(window);
            timer.Dispose();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>Acts once the condition holds.</summary>
        public static Func<Action> When(Func<bool> ready, Action act) => () => ready() ? act : null;

        public static Func<Action> Then(Action act) => () => act;

        /// <summary>Acts on the open window of this type once it is shown.</summary>
        public static Func<Action> On<T>(Action<T> act) where T : Form =>
            () => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is T form ? () => act(form) : (Action)null;

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

        public static void Click(Control root, string text) => All<Button>(root).First(b => b.Text == text).PerformClick();

        /// <summary>Clicks the menu item at the end of the path of item texts (without their access keys).</summary>
        public static void Menu(Form form, params string[] path)
        {
            ToolStripItemCollection items = form.MainMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == text);
                items = item.DropDownItems;
            }
            item.PerformClick();
        }

        public static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        public static void DoubleClick(TreeNode node) =>
            typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(node.TreeView, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0) });
    }
}
