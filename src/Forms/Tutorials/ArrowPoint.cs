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
}
