using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrisalioControls
{
    /// <summary>
    /// A button with rounded corners (the Corners flags) that paints its own face for each CustomButtonState.
    /// </summary>
    public class MyButton : Button
    {
        private Corners _roundCorners = Corners.None;
        private CustomButtonState _state = CustomButtonState.Normal;

        [DefaultValue(Corners.None)]
        [Category("OwnAttr")]
        public Corners RoundCorners
        {
            get { return _roundCorners; }
            set { _roundCorners = value; Invalidate(); }
        }

        [Browsable(false)]
        public CustomButtonState ButtonState
        {
            get { return !Enabled ? CustomButtonState.Disabled : _state; }
        }

        private void SetState(CustomButtonState state)
        {
            _state = state;
            Invalidate();
        }

        protected override void OnMouseEnter(System.EventArgs e) { SetState(CustomButtonState.Hot); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { SetState(Focused ? CustomButtonState.Focused : CustomButtonState.Normal); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs mevent) { if (mevent.Button == MouseButtons.Left) SetState(CustomButtonState.Pressed); base.OnMouseDown(mevent); }
        protected override void OnMouseUp(MouseEventArgs mevent) { SetState(ClientRectangle.Contains(mevent.Location) ? CustomButtonState.Hot : CustomButtonState.Normal); base.OnMouseUp(mevent); }
        protected override void OnGotFocus(System.EventArgs e) { if (_state == CustomButtonState.Normal) SetState(CustomButtonState.Focused); base.OnGotFocus(e); }
        protected override void OnLostFocus(System.EventArgs e) { if (_state == CustomButtonState.Focused) SetState(CustomButtonState.Normal); base.OnLostFocus(e); }

        /// <summary>The outline of the button with the chosen corners rounded.</summary>
        public GraphicsPath Outline(Rectangle r, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = radius * 2;
            if ((_roundCorners & Corners.TopLeft) != 0) path.AddArc(r.Left, r.Top, d, d, 180, 90); else path.AddLine(r.Left, r.Top, r.Left, r.Top);
            if ((_roundCorners & Corners.TopRight) != 0) path.AddArc(r.Right - d, r.Top, d, d, 270, 90); else path.AddLine(r.Right, r.Top, r.Right, r.Top);
            if ((_roundCorners & Corners.BottomRight) != 0) path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); else path.AddLine(r.Right, r.Bottom, r.Right, r.Bottom);
            if ((_roundCorners & Corners.BottomLeft) != 0) path.AddArc(r.Left, r.Bottom - d, d, d, 90, 90); else path.AddLine(r.Left, r.Bottom, r.Left, r.Bottom);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color parentBack = Parent != null ? Parent.BackColor : SystemColors.Control;
            using (SolidBrush clear = new SolidBrush(parentBack)) g.FillRectangle(clear, ClientRectangle);

            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color face = BackColor;
            switch (ButtonState)
            {
                case CustomButtonState.Hot: face = ControlPaint.Light(BackColor); break;
                case CustomButtonState.Pressed: face = ControlPaint.Dark(BackColor, 0.05f); break;
                case CustomButtonState.Disabled: face = SystemColors.Control; break;
            }
            using (GraphicsPath path = Outline(r, System.Math.Max(2, System.Math.Min(Height, Width) / 5)))
            {
                using (LinearGradientBrush brush = new LinearGradientBrush(r, ControlPaint.LightLight(face), face, LinearGradientMode.Vertical))
                    g.FillPath(brush, path);
                Color border = ButtonState == CustomButtonState.Focused || ButtonState == CustomButtonState.Pressed ? SystemColors.Highlight : SystemColors.ControlDark;
                using (Pen pen = new Pen(FlatStyle == FlatStyle.Flat ? FlatAppearance.BorderColor.IsEmpty ? border : FlatAppearance.BorderColor : border))
                    g.DrawPath(pen, path);
            }

            Rectangle content = Rectangle.Inflate(ClientRectangle, -3, -3);
            // Mono's Image throws for an index past the ImageList; as in .NET, its last image is drawn, or none.
            int last = ImageList == null ? -1 : ImageList.Images.Count - 1;
            Image image = ImageList != null && ImageIndex > last ? (last >= 0 ? ImageList.Images[last] : null) : Image;
            if (image != null)
            {
                Rectangle img = new Rectangle(content.Location, image.Size);
                if (TextImageRelation == TextImageRelation.Overlay || string.IsNullOrEmpty(Text))
                    img.Location = new Point(content.Left + (content.Width - image.Width) / 2, content.Top + (content.Height - image.Height) / 2);
                else
                {
                    img.Y = content.Top + (content.Height - image.Height) / 2;
                    content = new Rectangle(img.Right + 2, content.Top, content.Right - img.Right - 2, content.Height);
                }
                if (Enabled) g.DrawImage(image, img); else ControlPaint.DrawImageDisabled(g, image, img.X, img.Y, BackColor);
            }
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;
            TextRenderer.DrawText(g, Text, Font, content, Enabled ? ForeColor : SystemColors.GrayText, flags);
        }
    }
}
