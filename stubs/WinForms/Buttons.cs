// Stand-in for the maker's WinForms control library (not available): the wizards' buttons, a plain
// one, a big button for a page's main task and a flat task button for one of a page's choices.
using System.Drawing;
using System.Windows.Forms;

namespace WinForms
{
    /// <summary>The wizards' button: a plain Button.</summary>
    public class ButtonEx : Button
    {
    }

    /// <summary>A large button for the main task of a wizard page.</summary>
    public class BigButton : Button
    {
        public BigButton()
        {
            Font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold);
            Height = 64;
        }
    }

    /// <summary>A flat button with its text on the left, for one of the choices of a wizard page.</summary>
    public class TaskButton : Button
    {
        public TaskButton()
        {
            FlatStyle = FlatStyle.Flat;
            TextAlign = ContentAlignment.MiddleLeft;
            Height = 40;
        }
    }
}
