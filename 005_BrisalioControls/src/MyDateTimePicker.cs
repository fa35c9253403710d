/*
 * Adds a short-format date picker that draws a border over the native control after every paint
 * message. BorderColor invalidates, so the new color appears at the next paint.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BrisalioControls
{
    public class MyDateTimePicker : DateTimePicker
    {
        static int WM_PAINT = 0x0F;
        Color _borderColor = Color.Black;
        /// <summary>
        /// Has no public setter, so it stays Solid.
        /// </summary>
        ButtonBorderStyle _borderStyle = ButtonBorderStyle.Solid;

        public MyDateTimePicker() : base()
        {
            Format = DateTimePickerFormat.Short;
        }

        [DebuggerHidden]
        protected override void WndProc(ref Message m)
        {
            // Base painting comes first so the border is drawn on top.
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using (var g = Graphics.FromHwnd(Handle))
                {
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
    }
}
