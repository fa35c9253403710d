/*
 * Paints the label's background as a linear gradient between two colours in a chosen direction and
 * outlines it in a pen colour; each setter calls Invalidate so that a change is repainted.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrisalioControls
{
    /// <summary>
    /// A title bar: a label painted with a linear gradient from Barva1 to Barva2 and a border in BarvaPera.
    /// </summary>
    public class lblGradient : Label
    {
        protected Color barva1 = Color.LightGray;
        protected Color barva2 = Color.Black;
        protected Color barvaPera = Color.Black;
        protected LinearGradientMode linGradMode = LinearGradientMode.Vertical;

        [Category("OwnAttr")]
        public Color Barva1 { get { return barva1; } set { barva1 = value; Invalidate(); } }

        [Category("OwnAttr")]
        public Color Barva2 { get { return barva2; } set { barva2 = value; Invalidate(); } }

        [Category("OwnAttr")]
        public Color BarvaPera { get { return barvaPera; } set { barvaPera = value; Invalidate(); } }

        [Category("OwnAttr")]
        public LinearGradientMode LinGradMode { get { return linGradMode; } set { linGradMode = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // A zero-sized client area is skipped because LinearGradientBrush throws when its
            // rectangle has no width or height.
            if (Width <= 0 || Height <= 0) return;
            Rectangle r = ClientRectangle;
            using (LinearGradientBrush brush = new LinearGradientBrush(r, barva1, barva2, linGradMode))
                pevent.Graphics.FillRectangle(brush, r);
            // The border spans Width - 1 by Height - 1 because DrawRectangle covers one pixel more
            // than the given size, so this keeps the right and bottom edges visible.
            using (Pen pen = new Pen(barvaPera))
                pevent.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
