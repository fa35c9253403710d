/*
 * Shows a double value as right-aligned text with a format string and an optional unit. Text,
 * DblValue and SetValue all feed the same stored double. Text parses its input, and each of these
 * keeps base.Text in plain, unformatted form. OnPaint and DisplayValue build the same shown string
 * from the value, Format and Jednotka.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrisalioControls
{
   public class MyLabel : Label
    {
        private string _jednotka="";
   
        private string _format = "N2";

        private double _dblValue = 0.0;

        public MyLabel()
        {
            BorderStyle = BorderStyle.FixedSingle;
            
            TextAlign = ContentAlignment.MiddleRight;
           
        }

        /// <summary>
        /// The getter always reports false, while the setter still forwards to the base label.
        /// </summary>
        public override bool AutoSize
        {
            get
            {
                return false;
            }
            set
            {
                base.AutoSize = value;
            }
        }

        /// <summary>
        /// Stored without a repaint; the unit appears at the next paint.
        /// </summary>
        public string Jednotka
        {
            get
            {
                return _jednotka;
            }
            set
            {
                _jednotka = value;
            }
        }

        public double DblValue
        {
            get
            {
                return _dblValue;
            }
            set
            {
                _dblValue = value;
                // base.Text gets the plain ToString form, not the formatted one, so it matches the
                // Text getter.
                base.Text = value.ToString();
                Invalidate();
            }
        }

        /// <summary>
        /// Stored without a repaint, like Jednotka.
        /// </summary>
        public string Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            SizeF textSize;
            string text = _dblValue.ToString(_format);
            // Without a unit the formatted value alone is painted. For example, 1234.5 with "N2"
            // shows "1,234.50", and with unit "kg" "1,234.50 kg" (separators depend on culture).
            if (_jednotka != "")
            {
                text += " " + _jednotka;
            }

            textSize = e.Graphics.MeasureString(text, Font);
            // Right-aligns the text. A width of 100 and a text width of 57.3 give 100 - 58 = 42,
            // then 38 when bold or 41 when regular.
            int x = Width - (int)Math.Ceiling(textSize.Width);
            // Centers vertically, and the draw call below lifts the text by one more pixel.
            int y = (Height / 2) - ((int)textSize.Height / 2);

            if (Font.Bold == true)
            {
                x = x - 4;
            }
            else
            {
                x--;
            }
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                e.Graphics.DrawString(text, Font, brush, x, y-1);
            }
        }

        public override string Text
        {
            get
            {
                 // Returns the unformatted value, not the displayed string.
                 return _dblValue.ToString();
            }
            set
            {
                
                double dblVal;
                // Parsing uses the current culture. Text that does not parse leaves the value
                // unchanged and raises no event.
                if(double.TryParse(value,out dblVal) == true)
                {
                    _dblValue = dblVal;
                    base.Text = dblVal.ToString();
                    // TextChanged is raised with null EventArgs, so handlers must not use e.
                    OnTextChanged(null);
                    Invalidate();
                }
              
                
            }
        }

        /// <summary>
        /// Sets value and format together, raising one explicit TextChanged and one repaint.
        /// </summary>
        public void SetValue(double value,string format)
        {
            _dblValue = value;
            _format = format;
            base.Text = value.ToString();
            OnTextChanged(null);
            Invalidate();
        }


        public string DisplayValue
        {
            get
            {
                // Builds the same string that OnPaint draws.
                if (_jednotka == "") return _dblValue.ToString(_format);
                return _dblValue.ToString(_format) + " " + _jednotka;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
        }

    }
}
