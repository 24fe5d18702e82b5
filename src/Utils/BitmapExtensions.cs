/*
 * Resizes a bitmap to the largest size that fits a bounding box while keeping its aspect ratio.
 */
using System;
using System.Drawing;
using System.Linq;

namespace CefSharpScraper.Utils
{
    public static class BitmapExtensions
    {
        private static Size ExpandToBound(Size imageSize, Size boundingBox)
        {
            var widthRatio = (double)boundingBox.Width / imageSize.Width;
            var heightRatio = (double)boundingBox.Height / imageSize.Height;
            // The smaller ratio keeps both sides inside the box: 400x200 into 100x100 gives
            // min(0.25, 0.5) = 0.25, so 100x50. Sizes are truncated, and a ratio above 1 enlarges
            // the image.
            var ratio = Math.Min(widthRatio, heightRatio);
            return new Size((int)(imageSize.Width * ratio), (int)(imageSize.Height * ratio));
        }

        public static Bitmap FitInside(this Bitmap bitmap, Size size)
        {
            return new Bitmap(bitmap, ExpandToBound(bitmap.Size, size));
        }
    }
}
