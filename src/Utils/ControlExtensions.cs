/*
 * WinForms helpers that select a combo box item by predicate or by text, and run an action on a
 * control's UI thread.
 */
using System;
using System.Windows.Forms;

namespace CefSharpScraper.Utils
{
    static class ControlExtensions
    {
        public static void SelectWhere(this ComboBox combo, Func<object, bool> condition)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (condition(combo.Items[i]))
                {
                    // Only the first match is selected; if nothing matches, the current selection
                    // is left unchanged.
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        public static void SelectText(this ComboBox combo, string text, StringComparison stringComparison = StringComparison.CurrentCulture)
        {
            combo.SelectWhere(item => item != null && string.Equals(item.ToString(), text, stringComparison));
        }

        public static void InvokeIfRequired(this Control control, Action action)
        {
            // Invoke blocks until the UI thread has run the action.
            if (control.InvokeRequired) control.Invoke(action);
            else action();
        }
    }
}
