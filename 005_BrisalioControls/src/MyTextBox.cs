/*
 * Extends a text box with a painted border, a placeholder shown while it is empty, and an optional
 * numeric mode in which typed keys, pastes and Text assignments all pass through checkInput before
 * they reach the box. In numeric mode the hiding Text property reformats accepted numbers for
 * display, using FormatForValue or Format for doubles and N0 for integers. Its getter returns
 * Hodnota, which re-formats the displayed text the same way. Keys from the number row of Czech and
 * Slovak keyboards are mapped to digits, and a dot becomes the culture's comma. The placeholder
 * follows TextChanged and LostFocus, turning user painting on while the text is empty and
 * restoring the saved font once text appears.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BrisalioControls
{
    public class MyTextBox : TextBox
    {
        /// <summary>
        /// Window message number for a paint, compared in WndProc.
        /// </summary>
        private static int WM_PAINT = 0xF;
        private Color _borderColor = Color.Black;
        private ButtonBorderStyle _borderStyle = ButtonBorderStyle.Solid;
        /// <summary>
        /// Copy of the font taken when the placeholder turns on; it is handed back to Font when
        /// text appears.
        /// </summary>
        private Font oldFont = null;
        /// <summary>
        /// True while the text is empty and the placeholder is being painted.
        /// </summary>
        private bool waterMarkTextEnabled = false;
        private Color _waterMarkColor = Color.Gray;
        private string _waterMarkText = "";

        /// <summary>
        /// FixedSingle gives the one-pixel frame that WndProc paints over in BorderColor; the
        /// placeholder handlers are attached once here.
        /// </summary>
        public MyTextBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            JoinEvents(true);
        }

        [Category("OwnAttr")]
        public Color BorderColor
        {
            get => _borderColor;
            set
            {
                _borderColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Off by default, so checkInput accepts any text until numeric mode is switched on.
        /// </summary>
        bool _useAsNumericTextBox = false;
        [Category("OwnAttr"), Description("Nastavení jen na číselný vstup")]
        public bool UseAsNumericTextBox
        {
            get { return _useAsNumericTextBox; }
            set { _useAsNumericTextBox = value; }
        }

        /// <summary>
        /// When false, a lone minus is not accepted and any parsed value below zero is rejected.
        /// </summary>
        bool _enableNegativeNumber = false;
        [Category("OwnAttr"), Description("Omezení jen na kladná čísla")]
        public bool EnableNegativeNumber
        {
            get { return _enableNegativeNumber; }
            set { _enableNegativeNumber = value; }
        }

        /// <summary>
        /// Selects the parse used by checkInput and the formatting in Text and Hodnota; SimpleText
        /// accepts anything, even in numeric mode.
        /// </summary>
        public enum InputTypeEnum : int
        {
            Double = 0,
            Integer = 1,
            SimpleText = 2
        }

        /// <summary>
        /// Double by default, so numeric mode parses with double.TryParse unless this is changed.
        /// </summary>
        private InputTypeEnum inputType = InputTypeEnum.Double;

        [Category("OwnAttr"), Description("Udává, jaký vstup komponenta připouští")]
        public InputTypeEnum InputType
        {
            get { return inputType; }
            set { inputType = value; }
        }

        [Category("OwnAttr")]
        public Color WaterMarkColor
        {
            get => _waterMarkColor;
            set
            {
                _waterMarkColor = value;
                Invalidate();
            }
        }

        [Category("OwnAttr")]
        public string WaterMarkText
        {
            get => _waterMarkText;
            set
            {
                _waterMarkText = value;
                Invalidate();
            }
        }

        long _maxValue = int.MaxValue;
        [Category("OwnAttr")]
        public long MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        double _maxDblValue = double.MaxValue;
        [Category("OwnAtrr")]
        public double MaxDblValue
        {
            get { return _maxDblValue; }
            set { _maxDblValue = value; }
        }

        /// <summary>
        /// When non-empty, the Text setter formats doubles with it instead of FormatForValue;
        /// Hodnota still uses FormatForValue.
        /// </summary>
        string _format = "";
        [Category("OwnAtrr")]
        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }

        /// <summary>
        /// Shows group separators and at most five decimals: the value 1234.567891 shows as 1
        /// 234,56789 under comma decimals and space grouping, and 0.5 shows as 0,5.
        /// </summary>
        string _formatForValue = "#,##0.#####";
        [Category("OwnAtrr")]
        public string FormatForValue
        {
            get { return _formatForValue; }
            set { _formatForValue = value; }
        }


        [System.Diagnostics.DebuggerHidden]
        protected override void WndProc(ref Message m)
        {
            // The base paints first, so the border and placeholder are drawn over its output.
            if (m.Msg == WM_PAINT)
            {
                base.WndProc(ref m);

                // A Graphics for the whole window handle, used for both the border and the
                // placeholder before it is disposed.
                Graphics g = Graphics.FromHwnd(Handle);
                ControlPaint.DrawBorder(g, ClientRectangle, _borderColor, _borderStyle);
                // Mono paints text boxes itself and never calls OnPaint, so the placeholder is drawn here.
                if (waterMarkTextEnabled) OnPaint(new PaintEventArgs(g, ClientRectangle));
                g.Dispose();

            }
            //WM_PASTE
            else if (m.Msg == 0x0302)
            {
                // Paste: the text the box would hold afterwards is built from the clipboard text
                // and the current selection, and it is inserted only if checkInput accepts it.
                IDataObject iData = Clipboard.GetDataObject();
                if (iData.GetDataPresent(DataFormats.Text))
                {
                    var PastedText = (string)iData.GetData(DataFormats.Text);
                    string NewTextBoxString = base.Text;
                    if (SelectionLength > 0)
                    {
                        if (SelectionStart == 0)
                        {
                            // Selection at the start: the pasted text replaces the first
                            // SelectionLength characters.
                            NewTextBoxString = PastedText + NewTextBoxString.Substring(SelectionLength, NewTextBoxString.Length - SelectionLength);
                        }
                        else
                        {
                            // Selection inside the text: keep what comes before it, insert, then
                            // keep what follows; for 12345 with 23 selected, pasting 9 gives 1945.
                            NewTextBoxString = NewTextBoxString.Substring(0, SelectionStart) + PastedText + NewTextBoxString.Substring(SelectionStart + SelectionLength, NewTextBoxString.Length - SelectionStart - SelectionLength);
                        }
                    }
                    else
                    {
                        // No selection: insert at the caret position.
                        NewTextBoxString = NewTextBoxString.Substring(0, SelectionStart) + PastedText + NewTextBoxString.Substring(SelectionStart, NewTextBoxString.Length - SelectionStart);
                    }

                    // A rejected paste is dropped with no change, and the message is not passed on
                    // to the base.
                    if (checkInput(NewTextBoxString))
                    {
                        // Mono's text box has no WM_PASTE handling, so the text is put in here.
                        SelectedText = PastedText;
                    }
                    else
                    {
                        //nothing
                    }
                }
                else
                {
                    // Clipboard content that is not text falls to the default handling.
                    base.WndProc(ref m);
                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Mono pastes Ctrl+V and Shift+Insert without sending WM_PASTE, so they are sent through it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // && binds tighter than ||, so the base handles the key when the box is read-only or
            // when the key is neither of the two paste chords.
            if (ReadOnly || keyData != (Keys.Control | Keys.V) && keyData != (Keys.Shift | Keys.Insert))
                return base.ProcessCmdKey(ref msg, keyData);
            // Sending the paste through WndProc applies the same checkInput test as any other
            // paste; returning true stops the key from going further.
            Message paste = Message.Create(Handle, 0x0302, IntPtr.Zero, IntPtr.Zero);
            WndProc(ref paste);
            return true;
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            Select(0, this.ToString().Length);
        }

        /// <summary>
        /// Raised by checkInput with the rejected string, and also for a lone decimal separator
        /// that is let through.
        /// </summary>
        public delegate void InvalidInputHandler(string input);
        public event InvalidInputHandler InvalidInput;

        protected virtual void OnInvalidInput(string input)
        {
            if (InvalidInput != null)
            {
                InvalidInput(input);
            }
        }

        /// <summary>
        /// Decides whether a whole candidate text may stand; callers pass the text as it would be
        /// after the edit. The checks run in order: lone minus, space count, empty text, then a
        /// parse chosen by InputType.
        /// </summary>
        protected virtual bool checkInput(string input)
        {
            if (!_useAsNumericTextBox)
            {
                return true;
            }
            else
            {
                // A lone minus does not parse as a number, so it is let through here when
                // negatives are allowed, letting the user start a negative value.
                if (_enableNegativeNumber && input.Length == 1 && input == "-")
                {
                    return true;
                }
                else if (input.Split(' ').Length - 1 > 1)
                {
                    // Pieces minus one is the number of spaces: 1 2 has one space and goes on to
                    // the parse, while 1 2 3 has two and is refused.
                    return false;
                }
                else if (string.IsNullOrEmpty(input))
                {
                    // An empty text is always allowed, so the box can be cleared.
                    return true;
                }
                else
                {
                    switch (inputType)
                    {
                        case InputTypeEnum.Double:
                            double number;
                            // double.TryParse uses the current culture, so that culture's decimal
                            // and group separators apply.
                            if (double.TryParse(input, out number))
                            {
                                if (!_enableNegativeNumber && number < 0d)
                                {
                                    OnInvalidInput(input);
                                    return false;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                // A lone decimal separator does not parse but is let through so a
                                // value can start with it; the event is still raised.
                                if (input.Length == 1 && input == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                                {
                                    OnInvalidInput(input);
                                    return true;
                                }
                                else
                                {
                                    OnInvalidInput(input);
                                    return false;
                                }
                            }

                        case InputTypeEnum.Integer:
                            long intValue;
                            // Integer mode checks against the long range, which is wider than the
                            // int parse the Text setter formats with.
                            if (long.TryParse(input, out intValue))
                            {
                                if (!_enableNegativeNumber && intValue < 0)
                                {
                                    OnInvalidInput(input);
                                    return false;
                                }
                                else
                                return true;
                            }
                            else
                            {
                                OnInvalidInput(input);
                                return false;
                            }

                        case InputTypeEnum.SimpleText:
                            return true;
                    }
                }
            }
            // Reached only when InputType holds a value outside the three enum members.
            return false;
        }

        /// <summary>
        /// Both separators are read from the thread culture when the control is built; char.Parse
        /// throws if either one is not exactly one character.
        /// </summary>
        char decimalSeparator = char.Parse(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        char thousandSeparator = char.Parse(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator);
        /// <summary>
        /// Obsah zobrazený v textbox. Funguje jako base.Text, ale formátuje vstup dle kulutry, ve které se aplikace nachází. Pokud je komponenta nastavena na čísla, 
        /// pošle jako čislo převedné ze zobrazovaného textu dle nastavené kultury...
        /// </summary>
        public new string Text
        {
            // Returns Hodnota, so in numeric mode a read gives the re-formatted display text
            // rather than the raw box contents.
            get
            {
                return Hodnota;
            }
            set
            {
                // A value that checkInput rejects is ignored: the box keeps its old text and no
                // exception is raised.
                if (checkInput(value))
                {
                    if (value == "")
                    {
                        base.Text = value;
                    }
                    else
                    {
                        if (!_useAsNumericTextBox)
                        {
                            base.Text = value;
                        }
                        else
                        {
                            string SciString = "";
                            if (inputType == InputTypeEnum.Double)
                            {
                                double number;
                                //Zkontroluju jesli ten string není ve sciových notaci, pokud ano, text ponechám beze změny
                                if (value.ToUpper().Contains("E"))
                                {
                                    // A scientific value is split into its leading digits and
                                    // separators, the non-digit marker after them, and the
                                    // exponent. Under comma decimals, 1,5E3 gives 1,5, e and 3 and
                                    // is kept as typed. 1,5E-3 gives the marker e-, which is not
                                    // E, so it falls through to the parse below and shows as
                                    // 0,0015.
                                    string Cislo = ExtractDigits(value);
                                    string zbytek = value.Substring(Cislo.Length);
                                    string ZnakExpo = ExtractString(zbytek).ToLower();
                                    string CisloExpo = zbytek.Substring(ZnakExpo.Length);

                                    if (IsDouble(Cislo) && ZnakExpo.ToUpper() == "E" && IsInteger(CisloExpo))
                                    {
                                        int _indexOfSub = value.IndexOf("E", StringComparison.OrdinalIgnoreCase);
                                        string _Cislo = value.Substring(0, _indexOfSub - 1);
                                        SciString = value.Substring(_indexOfSub) ?? "";
                                        base.Text = value;
                                        return;
                                    }
                                }

                                // A parsable value is re-printed with Format when it is set,
                                // otherwise with FormatForValue; with the default, 1234,5 shows as
                                // 1 234,5.
                                if (double.TryParse(value, out number))
                                {
                                    if (String.IsNullOrEmpty(_format))
                                    {
                                        base.Text = double.Parse(value).ToString(_formatForValue) + SciString;
                                        System.Diagnostics.Debug.WriteLine("TEXT; Base.Text:=" + base.Text);

                                    }
                                    else
                                    {
                                        base.Text = double.Parse(value).ToString(_format) + SciString;
                                    }
                                }
                                else
                                {
                                    base.Text = value;
                                }
                            }
                            else if (inputType == InputTypeEnum.Integer)
                            {
                                int number;
                                // This uses int, so a value inside the long range but outside int
                                // passes checkInput and is stored unformatted; 1234567 shows as 1
                                // 234 567.
                                if (int.TryParse(value, out number))
                                {
                                    base.Text = int.Parse(value).ToString("N0");
                                }
                                else
                                {
                                    base.Text = value;
                                }
                            }
                            else
                            {
                                base.Text = value;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Vrací hodnotu podle kultury aplikace.
        /// </summary>
        public string Hodnota
        {
            // Re-derives the value from the displayed text on each read. Unlike the setter, it
            // formats doubles only with FormatForValue, and a text with a valid exponent is
            // returned unchanged.
            get
            {
                if (!_useAsNumericTextBox)
                {
                    return base.Text;
                }
                else
                {
                    if (inputType == InputTypeEnum.Double)
                    {
                        double number;
                        //Zkontroluju jesli ten string není ve sciových notaci, pokud ano, text vrátím beze změny
                        if (base.Text.ToUpper().Contains("E"))
                        {
                            string Cislo = ExtractDigits(base.Text);
                            string zbytek = base.Text.Substring(Cislo.Length);
                            string ZnakExpo = ExtractString(zbytek).ToLower();
                            string CisloExpo = zbytek.Substring(ZnakExpo.Length);

                            if (IsDouble(Cislo) && ZnakExpo.ToUpper() == "E" && IsInteger(CisloExpo))
                            {
                                return base.Text;
                            }
                        }

                        if (double.TryParse(base.Text, out number))
                        {
                            return double.Parse(base.Text).ToString(_formatForValue);
                        }
                        else
                        {
                            return base.Text;
                        }
                    }
                    else if (inputType == InputTypeEnum.Integer)
                    {
                        int number;
                        if (int.TryParse(base.Text, out number))
                        {
                            return int.Parse(base.Text).ToString("N0");
                        }
                        else
                        {
                            return base.Text;
                        }
                    }
                    else
                    {
                        return base.Text;
                    }
                }
            }
        }

        /// <summary>
        /// Control characters such as Backspace skip all checks. A printable key may first be
        /// remapped; the resulting text is then tested, and the key is swallowed if checkInput
        /// refuses it.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar))
            {
                string newKeyChar = e.KeyChar.ToString();
                if (_useAsNumericTextBox)
                {
                    // The culture of the active keyboard layout, not the UI culture, decides
                    // whether the number-row mapping applies.
                    string keyboardCulture = System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture.Name;
                    // Mono gives the input language no culture; the keyboard then follows the UI culture.
                    if (keyboardCulture == "") keyboardCulture = CultureInfo.CurrentCulture.Name;
                    // On this layout the unshifted number row produces these characters; in
                    // numeric mode each becomes the digit on its key, so ě becomes 2. Typing ě
                    // after 12 checks and inserts 122.
                    if (keyboardCulture == "cs-CZ")
                    {
                        switch (newKeyChar.ToLower())
                        {
                            case "+":
                                newKeyChar = "1";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ě":
                                newKeyChar = "2";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "š":
                                newKeyChar = "3";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "č":
                                newKeyChar = "4";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ř":
                                newKeyChar = "5";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ž":
                                newKeyChar = "6";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ý":
                                newKeyChar = "7";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "á":
                                newKeyChar = "8";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "í":
                                newKeyChar = "9";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "é":
                                newKeyChar = "0";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            default:
                                break;
                        }
                    }
                    else if (keyboardCulture == "sk-SK")
                    {
                        // The same mapping for the Slovak layout, where the second key produces ľ.
                        switch (newKeyChar.ToLower())
                        {
                            case "+":
                                newKeyChar = "1";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ľ":
                                newKeyChar = "2";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "š":
                                newKeyChar = "3";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "č":
                                newKeyChar = "4";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ř":
                                newKeyChar = "5";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ž":
                                newKeyChar = "6";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "ý":
                                newKeyChar = "7";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "á":
                                newKeyChar = "8";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "í":
                                newKeyChar = "9";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            case "é":
                                newKeyChar = "0";
                                e.KeyChar = Convert.ToChar(newKeyChar);
                                break;

                            default:
                                break;
                        }
                    }
                }

                // Builds the text as it would be after this key, replacing any selection (its text's
                // length: Mono counts more than that for a multi-line selection).
                string strCheckIn = base.Text.Substring(0, SelectionStart) + e.KeyChar.ToString() + base.Text.Substring(SelectionStart + base.SelectedText.Length);
                // Where the decimal separator is a comma and the group separator is not a dot, a
                // typed dot is checked as a comma; in numeric mode a comma is inserted in its place.
                if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ","
                    && CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator != ".")
                {
                    // The candidate always gets commas, so a dot is parsed as the decimal
                    // separator; the key itself is changed only in numeric mode.
                    if (strCheckIn.Contains('.'))
                    {
                        strCheckIn = strCheckIn.Replace('.', ',');
                    }
                    if (_useAsNumericTextBox && e.KeyChar == '.')
                    {
                        e.KeyChar = ',';
                    }
                }

                // Setting Handled stops the base text box from inserting the character.
                if (!(checkInput(strCheckIn)))
                {
                    e.Handled = true;
                }
            }

            // The base is called for every key, including swallowed ones, so KeyPress handlers
            // still run.
            base.OnKeyPress(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {

            base.OnKeyDown(e);
        }


        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            // Sets the placeholder state once the control exists, covering a box that starts empty
            // before any TextChanged.
            WaterMark_Toggel(null, null);
        }

        /// <summary>
        /// Draws either the placeholder or the current Text, read through Hodnota, at (0, 3) in
        /// WaterMarkColor with a fresh copy of the font, then lets the base paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs args)
        {
            Font font = new Font(Font.FontFamily, Font.Size, Font.Style, Font.Unit);
            SolidBrush brush = new SolidBrush(WaterMarkColor);
            args.Graphics.DrawString(waterMarkTextEnabled ? WaterMarkText : Text, font, brush, new PointF(0, 3));
            brush.Dispose();
            font.Dispose();
            base.OnPaint(args);
        }

        private void JoinEvents(bool join)
        {
            if (join)
            {
                // TextChanged and LostFocus both re-test emptiness; with join false nothing is
                // attached or removed.
                TextChanged += new EventHandler(WaterMark_Toggel);
                LostFocus += new EventHandler(WaterMark_Toggel);
                FontChanged += new EventHandler(WaterMark_FontChanged);
            }
        }

        private void WaterMark_Toggel(object sender, EventArgs args)
        {
            // Text here is the hiding property, so emptiness is judged from Hodnota.
            if (!(Text.Length > 0))
                EnableWaterMark();
            else
                DisbaleWaterMark();
        }

        /// <summary>
        /// Keeps a fresh copy of the font, disposing any earlier copy, turns on user painting and
        /// repaints at once so the placeholder appears.
        /// </summary>
        private void EnableWaterMark()
        {
            oldFont?.Dispose();
            oldFont = new Font(Font.FontFamily, Font.Size, Font.Style, Font.Unit);
            SetStyle(ControlStyles.UserPaint, true);
            waterMarkTextEnabled = true;

            Refresh();
        }

        private void DisbaleWaterMark()
        {
            // The flag is cleared before Font is reassigned, so a FontChanged raised by that
            // assignment does not take another copy. The saved font then belongs to the control,
            // and the field is cleared.
            waterMarkTextEnabled = false;
            SetStyle(ControlStyles.UserPaint, false);
            if (oldFont != null)
            {
                Font = oldFont;
                oldFont = null;
            }
        }

        private void WaterMark_FontChanged(object sender, EventArgs args)
        {
            // A font change refreshes the saved copy and repaints only while the placeholder is
            // showing.
            if (waterMarkTextEnabled)
            {
                oldFont?.Dispose();
                oldFont = new Font(Font.FontFamily, Font.Size, Font.Style, Font.Unit);
                Refresh();
            }
        }


        /// <summary>
        /// Vrací nečíselné znaky ze začátku textu
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private string ExtractString(string a)
        {
            // Collects characters up to the first digit: e-3 gives e-, e3 gives e, and a text with
            // no digit is returned whole.
            string k = string.Empty;
            for (int i = 0; i < a.Length; i++)
            {
                if (Char.IsDigit(a[i]))
                {
                    return k;
                }
                k += a[i].ToString();
            }
            return k;
        }

        private string ExtractDigits(string a)
        {
            string k = string.Empty;
            for (int i = 0; i < a.Length; i++)
            {
                // Accepts digits, spaces, character 160 and the culture's decimal and group
                // separators, and stops at the first other character: under comma decimals, 1
                // 234,5E3 gives 1 234,5.
                if (Char.IsDigit(a[i]) || a[i] == ' ' || a[i] == 160 || a[i] == decimalSeparator)
                {
                    k += a[i].ToString();
                }
                else if (a[i] == thousandSeparator)
                {
                    k += a[i].ToString();
                }
                else
                {
                    return k;
                }
            }
            return k;
        }

        /// <summary>
        /// True when the text parses as a double under the current culture; the parsed value is
        /// discarded.
        /// </summary>
        public static bool IsDouble(string hodnota)
        {
            double i;
            if (double.TryParse(hodnota, out i))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Ověřuje zda se jedná o integer
        /// </summary>
        /// <param name="sValue"></param>
        /// <returns></returns>
        public static bool IsInteger(string sValue)
        {
            // A null text gives false; otherwise the result is true only within the int range, so
            // an exponent of 99999999999 fails.
            if (sValue == null) return false;
            int j;
            if (int.TryParse(sValue, out j))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
