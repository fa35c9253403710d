/*
 * A button that, when Menu is set, reserves the rightmost SplitWidth pixels as a drop-down zone: a
 * left click there opens the menu under the button instead of running the normal mouse-down
 * handling. Painting draws the base button first, then adds either a small down arrow with a
 * dotted separator or, when ShowThreeLines is on, three horizontal lines.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
namespace BrisalioControls
{
public class MySplitButton :MyButton
    {
        [DefaultValue(null)]
        [Browsable(true)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public ContextMenuStrip Menu { get; set; }

        [DefaultValue(20)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int SplitWidth
        { get; set; }

        private bool _showTreeLines = false;

        public MySplitButton() {

            SplitWidth = 20;
        }

        [Category("OwnAttr")]
        public bool ShowThreeLines
        {
            get { return _showTreeLines; }
            // Invalidate forces a repaint so switching between arrow and lines shows at once.
            set { _showTreeLines = value; Invalidate(); }
        }



        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // The zone spans the full height; with Width 100 and SplitWidth 20 it covers x from 80
            // to 99.
            Rectangle Split = new Rectangle(Width - SplitWidth, 0, SplitWidth, Height);
            if ((Menu != null) && mevent.Button == MouseButtons.Left &&
                Split.Contains(mevent.Location))
            {
                // The menu opens at the button's bottom-left corner, and base handling is skipped
                // for this click.
                Menu.Show(this, 0, Height);
            }
            else base.OnMouseDown(mevent);

        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);


      if (Menu != null && SplitWidth > 0) {
        if (!_showTreeLines) {
          // Arrow.

          int left = ClientRectangle.Width - 14, top = ClientRectangle.Height / 2 - 1;
          Brush brush = (Enabled) ? SystemBrushes.ControlText : SystemBrushes.ButtonShadow;

          // A 7-pixel-wide, 4-pixel-tall triangle whose left edge sits 14 pixels from the right
          // border.
          Point[] arrows = new Point[] { new Point(left, top), new Point(left + 7, top), new Point(left + 3, top + 4) };
          pevent.Graphics.FillPolygon(brush, arrows);

          // Separator.

          left = ClientRectangle.Width - SplitWidth; top = top - 4;
          // With Height 46 the dotted line runs from y 18 to 30, at x = Width - SplitWidth.
          int bottom = top + 12;
          using (Pen pen = new Pen(Brushes.DarkGray)) {
            pen.DashStyle = DashStyle.Dot;
            pevent.Graphics.DrawLine(pen, left, top, left, bottom);
          }
        } else {
          Pen pen = new Pen(Color.DimGray, 2); ;



          // These lines use fixed coordinates near the left edge, independent of size or
          // SplitWidth.
          pevent.Graphics.DrawLine(pen, 3, 7, 20, 7);
          pevent.Graphics.DrawLine(pen, 3, 11, 20, 11);
          pevent.Graphics.DrawLine(pen, 3, 15, 20, 15);



          pen.Dispose();

        }
      }
    }
    }
}
