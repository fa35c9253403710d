/*
 * Adds an owner-drawn item list, a custom border and a disabled look to a standard combo box. The
 * constructor switches to fixed owner drawing, so OnDrawItem renders every item with the chosen
 * TextAlign. WndProc lets the native control paint first and then draws the border over the client
 * area after each paint message. The BorderColor, BorderStyle and CrossDisabled setters only store
 * a value and invalidate. OnEnabledChanged reads CrossDisabled and swaps colors and font through
 * SetOwnFont, so a strikeout font set there is later drawn by OnDrawItem.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BrisalioControls
{
    public class MyComboBox : ComboBox
    {
        /// <summary>
        /// Paint message id; WndProc acts only on this message.
        /// </summary>
        static int WM_PAINT = 0x0F;

        Color _borderColor = Color.Black;
        ButtonBorderStyle _borderStyle = ButtonBorderStyle.Solid;
        public MyComboBox() : base()
        {
            // OnDrawItem runs only in an owner-draw mode; Fixed gives every item the same height.
            DrawMode = DrawMode.OwnerDrawFixed;
        }


        /// <summary>
        /// Read only in OnEnabledChanged, so a new value changes the font at the next Enabled
        /// change, not at once.
        /// </summary>
        bool _crossDisabled = false;
        /// <summary>
        /// Font created by this control. It is kept so it can be disposed when replaced; the
        /// inherited initial font is never disposed here.
        /// </summary>
        Font _ownFont;

        /// <summary>
        /// Builds a copy of the current Font with only the given style, so Bold plus Strikeout
        /// becomes just Regular. The old own font is disposed only after Font refers to the new
        /// one, so the control never holds a disposed font. On the first call old is null and
        /// nothing is disposed.
        /// </summary>
        private void SetOwnFont(FontStyle style)
        {
            Font old = _ownFont;
            _ownFont = new Font(Font, style);
            Font = _ownFont;
            if (old != null) old.Dispose();
        }

        [DebuggerHidden]
        protected override void WndProc(ref Message m)
        {
            // Base painting runs first so the border lands on top of the finished native drawing.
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

        [DebuggerHidden]
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Paints the highlight for a selected item or BackColor otherwise.
            e.DrawBackground();
            string text = string.Empty;
            // Index is -1 when no item is selected, so the text stays empty and only the
            // background and focus are drawn.
            if (e.Index >= 0)
            {
                // with a display member the items are expected to be DataRowView rows
                string displayMember = DisplayMember.ToString();
                if (!string.IsNullOrEmpty(displayMember))
                {
                    text = ((System.Data.DataRowView)Items[e.Index])[displayMember].ToString();
                }
                else
                {
                    text = Items[e.Index].ToString();
                }
            }

            TextFormatFlags textAlign;
            // The default branch is reached only by a value cast outside the enum.
            switch (TextAlign)
            {
                case HorizontalAlignment.Center:
                    textAlign = TextFormatFlags.HorizontalCenter;
                    break;
                case HorizontalAlignment.Left:
                    textAlign = TextFormatFlags.Default;
                    break;
                case HorizontalAlignment.Right:
                    textAlign = TextFormatFlags.Right;
                    break;
                default:
                    throw new System.Exception("Bad TextAlign value.");
            }

            // draw the text
            TextRenderer.DrawText(e.Graphics,
                                  text,
                                  e.Font,
                                  e.Bounds,
                                  e.ForeColor,
                                  textAlign);
            // libgdiplus draws no strikeout on a window, so the line is drawn here.
            if (e.Font.Strikeout)
            {
                // The strike line runs through the vertical middle of the item; for bounds Top 20
                // and Height 17, y is 20 + 8 = 28.
                int w = TextRenderer.MeasureText(text, e.Font).Width, y = e.Bounds.Top + e.Bounds.Height / 2;
                // Places the line under the drawn text. For bounds Left 0 and Width 100 with text
                // width 40, centered gives x = 30 and a line from 30 to 70, while Right gives 60
                // to 100.
                int x = textAlign == TextFormatFlags.Right ? e.Bounds.Right - w : textAlign == TextFormatFlags.HorizontalCenter ? e.Bounds.Left + (e.Bounds.Width - w) / 2 : e.Bounds.Left;
                using (Pen pen = new Pen(e.ForeColor)) e.Graphics.DrawLine(pen, x, y, x + w, y);
            }
            e.DrawFocusRectangle();   // if focused, draw the rectangle
        }

        // redefine the Text in order to alter its alignment
        [Category("Appearance")]
        [DefaultValue(HorizontalAlignment.Left)]
        public HorizontalAlignment TextAlign { get; set; }

        // redefine DrawMode property (owner draw => drawmode fixed)
        [Category("Behaviour")]
        [DefaultValue(DrawMode.OwnerDrawFixed)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new DrawMode DrawMode
        {
            // Hidden from the designer and from serialization so designer code never overwrites
            // the OwnerDrawFixed mode set in the constructor.
            get { return base.DrawMode; }
            set { base.DrawMode = value; }
        }

        /// <summary>
        /// The new color shows at the next paint message, which Invalidate causes.
        /// </summary>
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

        [Category("Appearance")]
        public bool CrossDisabled
        {
            get { return _crossDisabled; }
            set
            {
                _crossDisabled = value;
                Invalidate();
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Enabled always returns to window colors and a regular font, whatever CrossDisabled
            // is.
            if (Enabled)
            {
                BackColor = Color.FromKnownColor(KnownColor.Window);
                ForeColor = SystemColors.WindowText;
                SetOwnFont(FontStyle.Regular);
            }
            else
            {
                BackColor = SystemColors.Control;
                // Only with CrossDisabled does a disabled box get the dimmed color and the
                // strikeout font.
                if (_crossDisabled == true)
                {
                    ForeColor = SystemColors.ControlDark;
                    SetOwnFont(FontStyle.Strikeout);
                }
                else
                {
                    ForeColor = SystemColors.WindowText;
                    SetOwnFont(FontStyle.Regular);
                }
            }
        }
    }
 }
