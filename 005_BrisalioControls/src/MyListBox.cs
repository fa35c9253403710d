/*
 * Adds a list box that draws a configurable border after each paint message, once the native
 * painting is finished. The BorderColor and BorderStyle setters store the value and invalidate, so
 * the border is redrawn with it at the next paint.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrisalioControls
{
    public class MyListBox : ListBox
    {
        /// <summary>
        /// Paint message id checked in WndProc.
        /// </summary>
        static int WM_PAINT = 0x0F;

        Color _borderColor = Color.Black;
        ButtonBorderStyle _borderStyle = ButtonBorderStyle.Solid;

        public MyListBox() : base()
        {
        }

        protected override void WndProc(ref Message m)
        {
            // Base runs first so the border is drawn over the list contents.
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using (var g = Graphics.FromHwnd(Handle))
                {
                    Rectangle rc = new Rectangle(0, 0, Width, Height);
                    ControlPaint.DrawBorder(g, ClientRectangle, _borderColor, _borderStyle);
                }
            }
        }

        [Category("Appearance")]
        public Color BorderColor
        {
            get { return _borderColor; }
            set
            {
                _borderColor = value;
                Invalidate();
            }
        }

        [Category("Appearance")]
        public ButtonBorderStyle BorderStyle
        {
            get { return _borderStyle; }
            set
            {
                _borderStyle = value;
                Invalidate();
            }
        }
    }
}
