/*
 * Adds a numeric box that rewrites non-digit keys, draws a border and selects its text on entry
 * and click. OnKeyPress replaces specific letters and "+" with digits before base handling, so the
 * base control only ever sees the replacement digit.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace BrisalioControls
{
    /// <summary>
    /// Numeric box with a black border and a minimum of 1. Selecting its text on
    /// entry and on click lets the next typed digits replace the value.
    /// </summary>
    public class MyNumericUpDown : NumericUpDown
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn after base painting, always black and solid.
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.Black, ButtonBorderStyle.Solid);
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // Selection starts at position 0, so the next typed digits replace the text from its
            // start.
            Select(0, ToString().Length);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Select(0, ToString().Length);
        }
        public MyNumericUpDown():base()
        {
            // Mono leaves a right-aligned up-down box blank, so the value stays left-aligned.
            // Values typed below Minimum are raised to 1 when the control validates its text.
            Minimum = 1;
            Value = 1;
        }

        /// <summary>
        /// Maps "+" and the letters ě, š, č, ř, ž, ý, á, í, é to 1 to 9 and then 0. Comparison is
        /// on the lowercased character, so typing Š also gives 3.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e) // přepisuje diakritiku na 0-9
        {
            
            // Control characters such as Backspace pass through unchanged.
            if (!char.IsControl(e.KeyChar))
            {
                string keyChar = e.KeyChar.ToString();
                string lowerCase = keyChar.ToLower();
                

                if (lowerCase == "+")
                {
                    keyChar = "1";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "ě")
                {
                    keyChar = "2";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "š")
                {
                    keyChar = "3";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "č")
                {
                    keyChar = "4";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "ř")
                {
                    keyChar = "5";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "ž")
                {
                    keyChar = "6";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "ý")
                {
                    keyChar = "7";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "á")
                {
                    keyChar = "8";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "í")
                {
                    keyChar = "9";
                    e.KeyChar = Convert.ToChar(keyChar);
                }
                else if (lowerCase == "é")
                {
                    keyChar = "0";
                    e.KeyChar = Convert.ToChar(keyChar);
                }


            }
            // Runs after any replacement, so the numeric box receives the digit and not the
            // original letter.
            base.OnKeyPress(e);
        }
    }
}
