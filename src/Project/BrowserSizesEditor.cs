/*
 * Lets a property grid edit a browser size that is stored as a string, using a modal
 * BrowserSizesForm. EditValue parses the current string into a BrowserSize and shows the form. On
 * OK it writes the form's size back through ToString; otherwise the old value stays. BrowserSize
 * converts between two text forms: a mode name, or a width and height joined by 'x' for Custom.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using CefSharpScraper.Forms;

namespace CefSharpScraper.Project
{
    public class BrowserSizesEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // A null or non-string value parses to a default BrowserSize.
            using (var form = new BrowserSizesForm {BrowserSize = BrowserSize.Parse(value as string)})
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var newSize = form.BrowserSize;
                    return newSize.ToString();
                }
            }
            // Cancelling or closing the dialog returns the original value unchanged.
            return value;
        }
    }

    public struct BrowserSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public BrowserSizeMode Mode { get; set; }
        /// <summary>The size of each browser tab; it counts only when the tabs do not size themselves.</summary>
        public System.Drawing.Size TabSize => new System.Drawing.Size(Width, Height);
        public bool AutoSizeTab => Mode != BrowserSizeMode.Custom;

        public static BrowserSize Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new BrowserSize();

            // A mode name is tried first, so the text "Custom" gives Custom with a width and
            // height of 0.
            if (Enum.TryParse(text, out BrowserSizeMode mode))
                return new BrowserSize { Mode = mode };

            // Otherwise the text must look like "1024x768", which gives Width 1024 and Height 768.
            // int.Parse throws on non-numeric parts, and text with no 'x' has no parts[1].
            var parts = text.Split('x');
            return new BrowserSize { Mode = BrowserSizeMode.Custom, Width = int.Parse(parts[0]), Height = int.Parse(parts[1])};
        }

        public override string ToString()
        {
            return Mode == BrowserSizeMode.Custom ? $"{Width}x{Height}" : Mode.ToString();
        }
    }
}
