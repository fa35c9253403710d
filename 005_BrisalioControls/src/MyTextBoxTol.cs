/*
 * Extends MyTextBox into a field for a non-negative size, optionally followed by a tolerance code
 * whose kind is chosen by InputTypeTolerance: a general-tolerance class letter, a weld class
 * letter, or a hole or shaft tolerance field with its grade. Every text change runs checkInput,
 * which stores the parsed size in Cislo and the code in TolerancniPole. Key presses are
 * case-folded for the selected kind before the base class handles them. The InputTypeTolerance
 * setter refreshes the tooltip, and each WM_PAINT draws a coloured corner mark for the kind.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Design;
namespace BrisalioControls
{
    /// <summary>
    /// Cusom Industry standard tolerance fields.
    /// </summary>
    public class MyTextBoxTol : MyTextBox
    {
        /// <summary>
        /// Only the IsValueWithTol property reads or writes this; checkInput leaves it untouched.
        /// </summary>
        bool _isValueWithTol = false;   // Kontrola, zda hodnota obsahuje toleranci
        /// <summary>
        /// -1 means there is no accepted value; checkInput stores it on empty text and on most
        /// rejections, but the separator-count checks and the failed parse in None mode leave the
        /// previous value in place.
        /// </summary>
        double _cislo = -1;     // vypočtano hodnota
        /// <summary>
        /// Holds the code part only, for example "f", "B" or "h8", or an empty string when the
        /// input is a plain number or was rejected.
        /// </summary>
        string _tolerance = ""; // aktuální tolerance
        /// <summary>
        /// Obecné tolerance:
        /// Rozměr bez uvedení tolerančního pole, pro který se předpokládají obecné tolerance dle EN ISO 2768. Druhy přesnosti těchto tolerancí jsou f, m, c, v, které jsou specifikovány v rozšířeném symbolu ISO obecných tolerancí.
        /// Tolerance díry:
        ///  Rozměr s tolerančním polem stanoveným pro díru (vnitřní prvky)
        /// Tolerance hřídele(vnější prvky)
        /// Rozměr s tolerančním polem stanoveným pro hřídel (vnější prvky)
        /// Tolerance svaru
        /// Rozměr s tolerancí povolených nespojitostí dle EN 5817 (A,B,C,D).
        /// </summary>
        public enum TypTolerance
        {
            /// <summary>
            /// Obecné tolerance
            /// </summary>
            Delkova,
            /// <summary>
            /// Tolerance díry vč. tol. pole
            /// </summary>
            Dira,
            /// <summary>
            /// Tolerance hřídele vč. tol. pole
            /// </summary>
            Hridel,
            /// <summary>
            /// Bez tolerancí
            /// </summary>
            None,
            /// <summary>
            /// Tolerance svaru A, B, C, D
            /// </summary>
            Svar,
        }
        /// <summary>
        /// Defaults to general tolerance, but NastavToolTip runs only from the InputTypeTolerance
        /// setter, so no tooltip text is set until that property is assigned.
        /// </summary>
        private TypTolerance inputType = TypTolerance.Delkova;
        /// <summary>
        /// Read once per instance from the creating thread's culture; char.Parse throws if the
        /// culture separator is not exactly one character.
        /// </summary>
        char decimalSeparator = char.Parse(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        char thousandSeparator = char.Parse(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator);
        /// <summary>
        /// Constructor.
        /// </summary>
        public MyTextBoxTol()
        {
            // These base settings apply to every tolerance kind; the letter suffixes are handled
            // by checkInput, not by the numeric mode.
            UseAsNumericTextBox = true;
            EnableNegativeNumber = false;
            InputType = InputTypeEnum.Double;
            TextAlign = HorizontalAlignment.Right;
            

        }
        ToolTip tt;
        /// <summary>
        /// Creates the ToolTip on the first call and reuses it afterwards, replacing its text with
        /// an example of the input format for the current kind; None leaves the text empty.
        /// </summary>
        void NastavToolTip()
        {
            if (tt == null)
                tt = new ToolTip();
            tt.ToolTipIcon = ToolTipIcon.Info;
            tt.SetToolTip(this, string.Empty);
            if (inputType == TypTolerance.Delkova)
            {
                tt.SetToolTip(this, string.Empty);
                tt.SetToolTip(this, "Toto pole umožnuje zadat netolerovaný rozměr dle EN ISO 2768 f, m, c, v (např. 80 f, 100 m)");
            }
            else if (inputType == TypTolerance.Dira)
            {
                tt.SetToolTip(this, string.Empty);
                tt.SetToolTip(this, "Toto pole umožňuje zadat rozměr vč. tolerančního pole díry (např. 100 H8, 120 K9)");
            }
            else if (inputType == TypTolerance.Hridel)
            {
                tt.SetToolTip(this, string.Empty);
                tt.SetToolTip(this, "Toto pole umožňuje zadat rozměr vč. tolerančního pole hřídele (např. 100 h8, 120 k9)");
            }
            else if (inputType == TypTolerance.Svar)
            {
                tt.SetToolTip(this, string.Empty);
                tt.SetToolTip(this, "Toto pole umožnuje zadat netolerovaný rozměr dle EN ISO 13920  A, B, C, D (např. 80 B, 100 C)");
            }
            else
            {
                tt.SetToolTip(this, string.Empty);
            }
        }
        [Description("Kontrola, zda hodnota obsahuje toleranci")]
        [Category("OwnAttr")]
        public bool IsValueWithTol
        {
            get
            { return _isValueWithTol; }
            set
            { _isValueWithTol = value; }
        }

        /// <summary>
        /// Get or Set Type of input.
        /// </summary>
        [Description("Udává, jaký vstup komponenta připouští")]
        [Category("OwnAttr")]
        public TypTolerance InputTypeTolerance
        {
            get
            {
                return inputType;
            }
            set
            {
                inputType = value;
                NastavToolTip();
            }
        }

        public double Cislo
        {
            get { return _cislo; }
        }
        public string TolerancniPole
        {
            get { return _tolerance; }
        }

        /// <summary>
        /// Has the same value as the literal case label in WndProc.
        /// </summary>
        private static int WM_PAINT = 0x000F;
        /// <summary>
        /// WndProc
        /// </summary>
        /// <param name="m">Windows message</param>
        protected override void WndProc(ref Message m)
        {
            // Base painting runs first, so the marker is drawn over the finished control instead
            // of being painted over by it.
            base.WndProc(ref m);
            switch (m.Msg)
            {
                case 0x000F:
                    if (InputTypeTolerance == TypTolerance.None) return;
                    // The triangle spans (1,1), (8,1) and (1,6), a small wedge in the top-left
                    // corner.
                    int left = 1;
                    int top = 1;
                    Point[] triangle = new Point[3];
                    triangle[0] = new Point(left, top);
                    triangle[1] = new Point(left + 7, top);
                    triangle[2] = new Point(left, top + 5);
                    Graphics g = Graphics.FromHwnd(m.HWnd);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Color clr = Color.White;
                    if (InputTypeTolerance == TypTolerance.Dira || InputTypeTolerance == TypTolerance.Hridel)
                    {
                        clr = Color.Blue;
                    }
                    else if (InputTypeTolerance == TypTolerance.Svar)
                    {
                        clr = Color.Red;
                    }
                    else if (InputTypeTolerance == TypTolerance.Delkova)
                    {
                        clr = Color.Green;
                    }
                    // The gradient runs from the kind colour at (1,1) to gray at (4,3), so most of
                    // the wedge is tinted toward gray; the Graphics object is disposed right after
                    // filling.
                    using (LinearGradientBrush customBrush = new LinearGradientBrush(new Point(left, top), new Point(left + 3, top + 2), clr, Color.Gray))
                    {
                        g.FillPolygon(customBrush, triangle);
                    }
                    g.Dispose();
                    return;
            }
        }

        /// <summary>
        /// Overrides TextChanged method
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The boolean result is discarded, so callers see the outcome only through Cislo and
            // TolerancniPole.
            checkInput(Text);
        }

        /// <summary>
        /// Workhorse of our control. Performs input checking.
        /// </summary>
        /// <param name="input">Input string</param>
        protected override bool checkInput(string input)
        {
            // Empty, do not bother
            if (input.Length == 0)
            {
                _cislo = -1;
                _tolerance = "";
                return false;
            }
            // Check if only one space
            if (input.Split(new char[] { ' ' }).Length - 1 > 1)
            {
                return false;
            }
            // Check thousand separator and decimal separator
            if (input.Split(new char[] { thousandSeparator }).Length - 1 > 1)
            {
                return false;
            }
            if (input.Split(new char[] { decimalSeparator }).Length - 1 > 1)
            {
                return false;
            }
            double d;
            // In None mode any text double.TryParse accepts is stored, including negative and
            // exponent forms.
            if (inputType == TypTolerance.None)
            {
                if (double.TryParse(input, out d))
                {
                    _cislo = d;
                    _tolerance = "";
                    OnInvalidInput(input);
                    return true;
                }
                else
                {
                    OnInvalidInput(input);
                    return false;
                }
            }
            // Rejecting any 'e' keeps exponent forms such as "1e3" out of this branch; a plain
            // non-negative number is accepted in every tolerance mode with an empty tolerance.
            if (double.TryParse(input, out d) && input.IndexOf("e", StringComparison.OrdinalIgnoreCase) == -1)
            {
                if (d < 0)
                {
                    _cislo = -1;
                    _tolerance = "";
                    OnInvalidInput(input);
                    return false;
                }
                _cislo = d;
                _tolerance = "";
                OnInvalidInput(input);
                return true;
            }
            if (inputType == TypTolerance.Delkova)
            {
                // Splits off the last character; for "80 f" the number part "80 " still parses
                // because trailing white space is allowed by the default number style.
                string broken_string = input.Substring(0, input.Length - 1);
                string soubor_ext = input.Substring(input.Length - 1, 1).ToLower();
                if ((soubor_ext == "f" || soubor_ext == "m" || soubor_ext == "c" || soubor_ext == "v") && double.TryParse(broken_string, out d))
                {
                    _cislo = d;
                    _tolerance = soubor_ext;
                    OnInvalidInput(input);
                    return true;
                }
                else
                {
                    _cislo = -1;
                    _tolerance = "";
                    OnInvalidInput(input);
                    return false;
                }
            }
            if (inputType == TypTolerance.Svar)
            {
                // Same scheme as general tolerance but with the class letter upper-cased, so "100
                // c" is stored as 100 and "C".
                string broken_string = input.Substring(0, input.Length - 1);
                string soubor_ext = input.Substring(input.Length - 1, 1).ToUpper();
                if ((soubor_ext == "A" || soubor_ext == "B" || soubor_ext == "C" || soubor_ext == "D") && double.TryParse(broken_string, out d))
                {
                    _cislo = d;
                    _tolerance = soubor_ext;
                    OnInvalidInput(input);
                    return true;
                }
                else
                {
                    _cislo = -1;
                    _tolerance = "";
                    OnInvalidInput(input);
                    return false;
                }
            }
            // For "100 H8", ExtractDigits returns "100 ", temp is "H8", tolerancePole becomes "h"
            // and jakost "8", giving 100 and "h8".
            string cislo = ExtractDigits(input);
            string temp = input.Substring(cislo.Length);
            string tolerancePole = ExtractString(temp).ToLower();
            string jakost = temp.Substring(tolerancePole.Length);
            if (double.TryParse(cislo, out d))
            {
                // A single letter is accepted as any fundamental deviation; the grade after it is
                // appended unchecked.
                if (tolerancePole.Length == 1)
                {
                    _cislo = double.Parse(cislo);
                    _tolerance = tolerancePole + jakost;
                    OnInvalidInput(input);
                    return true;
                }
                else if (tolerancePole.Length == 2)
                {
                    // nastavení kombinací písmen
                    if (tolerancePole == "cd" || tolerancePole == "ef" || tolerancePole == "fg" || tolerancePole == "js" || tolerancePole == "za" || tolerancePole == "zb" || tolerancePole == "zc")
                    {
                        _cislo = double.Parse(cislo);
                        _tolerance = tolerancePole + jakost;
                        OnInvalidInput(input);
                        return true;
                    }
                    else
                    {
                        _cislo = -1;
                        _tolerance = "";
                        OnInvalidInput(input);
                        return false;
                    }
                }
                else
                {
                    _cislo = -1;
                    _tolerance = "";
                    OnInvalidInput(input);
                    return false;
                }
            }
            else
            {
                _cislo = -1;
                _tolerance = "";
                OnInvalidInput(input);
                return false;
            }
        }
        /// <summary>
        /// Collects characters up to the first digit, so for "js7" it returns "js" and the caller
        /// takes "7" as the grade.
        /// </summary>
        private string ExtractString(string s)
        {
            string letters = string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                if (Char.IsDigit(s[i]))
                    return letters;
                letters += s[i];
            }
            return letters;
        }
        /// <summary>
        /// Takes the leading run of digits, spaces, non-breaking spaces (code 160) and the culture
        /// separators, stopping at the first other character such as a tolerance letter.
        /// </summary>
        private string ExtractDigits(string s)
        {
            string digits = string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                if (Char.IsDigit(s[i]) || s[i] == ' ' || s[i] == 160 || s[i] == decimalSeparator || s[i] == thousandSeparator)
                {
                    digits += s[i].ToString();
                }
                else
                    return digits;
            }
            return digits;
        }
        /// <summary>
        /// Overrides OnKeyPress method of Control
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Check if char we got is printable char (decimal digits, punctuation, letters)
            // we don't ignore '\b' (8)
            if (!Char.IsControl(e.KeyChar) || e.KeyChar == 8)
            {
                string znak = e.KeyChar.ToString();
                // Shaft fields and general classes use lower case, hole fields and weld classes
                // upper case, so typing follows that convention.
                if (inputType == TypTolerance.Delkova || inputType == TypTolerance.Hridel)
                {
                    znak = znak.ToLower();
                    e.KeyChar = Convert.ToChar(znak);
                }
                else if (inputType == TypTolerance.Dira || inputType == TypTolerance.Svar)
                {
                    znak = znak.ToUpper();
                    e.KeyChar = Convert.ToChar(znak);
                }
            }
            // Call base event handler
            base.OnKeyPress(e);
        }

        /// <summary>
        ///  Overrides OnKeyDown method
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {

            // Call base event handler
            base.OnKeyDown(e);
        }
    }
}
