/*
 * Paints a teal glyph on a 256-unit grid, stretched along each axis to the control's size, with a
 * slanted notch cut out of the filled outline.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Seltaro
{
    /// <summary>
    /// Draws the SELTARO mark scaled to the control's size.
    /// </summary>
    internal class BrandMark : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Each axis scales on its own, so the mark distorts on non-square controls; e.g. a
            // 128×64 control halves x and quarters y.
            graphics.ScaleTransform(Width / 256f, Height / 256f);

            using (var frame = new System.Drawing.Drawing2D.GraphicsPath())
            using (var notch = new System.Drawing.Drawing2D.GraphicsPath())
            using (var brush = new SolidBrush(Color.FromArgb(8, 127, 117)))
            {
                frame.AddPolygon(new[] {
                    new Point(40, 216), new Point(40, 56), new Point(56, 40), new Point(86, 40),
                    new Point(168, 148), new Point(168, 40), new Point(216, 40), new Point(216, 200),
                    new Point(200, 216), new Point(170, 216), new Point(88, 108), new Point(88, 216)
                });
                notch.AddPolygon(new[] {
                    new Point(102, 142), new Point(151, 103), new Point(158, 112), new Point(109, 151)
                });
                // Excluding the notch from the clip before FillPath leaves a slanted gap through
                // the frame instead of painting over it.
                graphics.SetClip(notch, System.Drawing.Drawing2D.CombineMode.Exclude);
                graphics.FillPath(brush, frame);
            }
        }
    }
}
