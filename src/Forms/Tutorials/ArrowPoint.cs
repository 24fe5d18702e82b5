using System;
using System.Drawing;
using System.Windows.Forms;

namespace CefSharpScraper.Forms.Tutorials
{
    /// <summary>
    /// Top left: 2328
    /// Top right: 786
    /// Right top: 801
    /// Right bottom: 1572
    /// Bottom right: 1602
    /// Bottom left: 3144
    /// Left bottom: 3204
    /// Left top: 2433
    /// </summary>
    public enum ArrowLocation
    {
        /// <summary>
        /// Each location is a sum of one value from ArrowPosition, ArrowSide, VSide and HSide. For
        /// example, TopLeft is 2048 + 256 + 16 + 8.
        /// </summary>
        None = 0,
        TopLeft = 2328,
        TopRight = 786,
        RightTop = 801,
        RightBottom = 1572,
        BottomRight = 1602,
        BottomLeft = 3144,
        LeftBottom = 3204,
        LeftTop = 2433
    }
    /// <summary>
    /// Positions use bits 1 to 8. Sides use bits 16 to 128, and VSide and HSide use bits 256 to
    /// 2048, so the ranges never overlap.
    /// </summary>
    public enum ArrowPosition
    {
        None = 0,
        Top = 1,
        Right = 2,
        Bottom = 4,
        Left = 8,
        /// <summary>
        /// Mask selects all four position bits, 15.
        /// </summary>
        Mask = Left | Bottom | Right | Top
    }
    public enum ArrowSide
    {
        None = 0,
        Top = 16,
        Right = 32,
        Bottom = 64,
        Left = 128,
        /// <summary>
        /// Mask selects all four side bits, 240.
        /// </summary>
        Mask = Left | Bottom | Right | Top
    }
    public enum HSide
    {
        Right = 512,
        Left = 2048,
        Mask = Left | Right
    }
    public enum VSide
    {
        Top = 256,
        Bottom = 1024,
        Mask = Bottom | Top
    }
    public enum ArrowMode
    {
        InRectangle = 0,
        AtRectangle = 1
    }
    public enum PointType
    {
        Corner = 0,
        ArrowTip = 1,
        Middle = 2
    }
    /// <summary>Where the arrow that points at a rectangle of the screen goes.</summary>
    public static class ArrowPoint
    {
        /// <summary>
        /// On the side of the rectangle that faces the middle of the screen, near its top in the upper
        /// half and its bottom in the lower half (so an item of a menu is pointed at from beside the menu).
        /// </summary>
        public static ArrowLocation For(Rectangle target, Rectangle screen)
        {
            var upper = target.Top + target.Height / 2 < screen.Top + screen.Height / 2;
            var left = target.Left + target.Width / 2 < screen.Left + screen.Width / 2;
            return left ? (upper ? ArrowLocation.RightTop : ArrowLocation.RightBottom) : (upper ? ArrowLocation.LeftTop : ArrowLocation.LeftBottom);
        }

        /// <summary>The arrow's tip, on the side of the rectangle the location names and near the end its position names, and the way it points.</summary>
        public static (Point Tip, ArrowDirection Direction) Tip(Rectangle target, ArrowLocation location)
        {
            var side = (ArrowSide)((int)location & (int)ArrowSide.Mask);
            var position = (ArrowPosition)((int)location & (int)ArrowPosition.Mask);
            int Inset(int length) => Math.Min(length / 2, 16);
            var x = position == ArrowPosition.Left ? target.Left + Inset(target.Width) : position == ArrowPosition.Right ? target.Right - Inset(target.Width)
                : side == ArrowSide.Left ? target.Left : target.Right;
            var y = position == ArrowPosition.Top ? target.Top + Inset(target.Height) : position == ArrowPosition.Bottom ? target.Bottom - Inset(target.Height)
                : side == ArrowSide.Top ? target.Top : target.Bottom;
            var direction = side == ArrowSide.Top ? ArrowDirection.Down : side == ArrowSide.Bottom ? ArrowDirection.Up
                : side == ArrowSide.Left ? ArrowDirection.Right : ArrowDirection.Left;
            return (new Point(x, y), direction);
        }
    }
}
