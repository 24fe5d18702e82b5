// Stand-in for the maker's WinForms arrow control (not available): a small window shaped as an
// arrow, shown above the other windows, that points at a spot of the screen.
using System.Drawing;
using System.Windows.Forms;

namespace WinForms.Arrows
{
    public class Arrow : Form
    {
        private const int Length = 36, Breadth = 28;

        public Arrow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.OrangeRed;
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Shows the arrow with its tip at the point of the screen, pointing in the direction.</summary>
        public void PointAt(Point tip, ArrowDirection direction)
        {
            var across = direction == ArrowDirection.Up || direction == ArrowDirection.Down;
            var size = across ? new Size(Breadth, Length) : new Size(Length, Breadth);
            // The arrow drawn pointing right, then turned: the tip is the middle of the far side.
            Point[] shape = { new Point(0, Breadth / 3), new Point(Length / 2, Breadth / 3), new Point(Length / 2, 0), new Point(Length, Breadth / 2),
                new Point(Length / 2, Breadth), new Point(Length / 2, Breadth * 2 / 3), new Point(0, Breadth * 2 / 3) };
            for (int i = 0; i < shape.Length; i++)
            {
                var p = shape[i];
                shape[i] = direction == ArrowDirection.Left ? new Point(Length - p.X, p.Y)
                    : direction == ArrowDirection.Down ? new Point(p.Y, p.X)
                    : direction == ArrowDirection.Up ? new Point(p.Y, Length - p.X) : p;
            }
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddPolygon(shape);
            Size = size;
            Region = new Region(path);
            Location = direction == ArrowDirection.Right ? new Point(tip.X - Length, tip.Y - Breadth / 2)
                : direction == ArrowDirection.Left ? new Point(tip.X, tip.Y - Breadth / 2)
                : direction == ArrowDirection.Down ? new Point(tip.X - Breadth / 2, tip.Y - Length)
                : new Point(tip.X - Breadth / 2, tip.Y);
            if (!Visible) Show();
        }
    }
}
