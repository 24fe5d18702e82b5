/*
 * Surface that shows browser bitmaps, with zoom, highlight and update flags.
 */
using System.Drawing;
namespace CefSharpScraper.Forms
{
    public interface IBrowserDisplay
    {
        bool NeedsUpdate { get; set; }
        float ZoomFactor { get; }
        bool Highlighted { get; }
        void SetImage(Bitmap bitmap);
    }
}
