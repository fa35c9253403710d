/*
 * Drives custom WinForms controls through the entry points the windowing layer uses: WndProc with
 * WM_CHAR, ProcessCmdKey, and protected handlers such as OnKeyPress, OnMouseDown and
 * OnCellContentClick, called through reflection. It then checks text, parsed values, fonts and
 * pixels. The constructor sets en-US on the thread so formatted numbers are predictable; a test
 * may switch to cs-CZ itself, and Dispose restores the saved culture. Tests that show forms and
 * read back the screen need a live display.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrisalioControls;
using Xunit;

namespace Parts.Tests.Controls
{
    /// <summary>The controls' jobs, driven the way Mono drives them (WM_CHAR, ProcessCmdKey, mouse and cell events).</summary>
    public class ControlsTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the culture before
        /// the constructor overwrites it.
        /// </summary>
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public ControlsTests() { Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US"); }

        public void Dispose() { Thread.CurrentThread.CurrentCulture = culture; }

        /// <summary>
        /// Picks the first instance method, public or not, with the given name and parameter count.
        /// Parameter types are not compared, so the arguments must suit whichever overload comes
        /// first.
        /// </summary>
        static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(o, args);
        }

        /// <summary>Types each character as the X11 driver does: a WM_CHAR to the control's window.</summary>
        static void Type(Control c, string keys)
        {
            // Reading Handle creates the window if it doesn't exist yet; the character code
            // travels in wParam.
            foreach (char k in keys)
                Call(c, "WndProc", Message.Create(c.Handle, 0x0102, (IntPtr)k, IntPtr.Zero));
        }

        static bool CtrlV(Control c)
        {
            var m = new Message();
            return (bool)Call(c, "ProcessCmdKey", m, Keys.Control | Keys.V);
        }

        /// <summary>
        /// Every rejected key fires InvalidInput. "-1a.5." without negatives drops the minus, the
        /// letter and the second point, leaving "1.5"; an Integer box drops the point, so "-12.3"
        /// becomes "-123".
        /// </summary>
        [Theory]
        [InlineData(MyTextBox.InputTypeEnum.Double, false, "-1a.5.", "1.5")]
        [InlineData(MyTextBox.InputTypeEnum.Double, true, "-1a.5", "-1.5")]
        [InlineData(MyTextBox.InputTypeEnum.Integer, true, "-12.3", "-123")]
        public void MyTextBoxTypingKeepsOnlyNumbers(MyTextBox.InputTypeEnum type, bool negative, string keys, string shown)
        {
            var t = new MyTextBox { UseAsNumericTextBox = true, InputType = type, EnableNegativeNumber = negative };
            int invalid = 0;
            t.InvalidInput += s => invalid++;
            Type(t, keys);
            Assert.Equal(shown, t.Hodnota);
            Assert.True(invalid > 0);
        }

        [Fact]
        public void MyTextBoxTypingReplacesAMultiLineSelection()
        {
            // The selection spans a CRLF line break, and all of it, break included, must give way
            // to the typed character.
            var t = new MyTextBox { Multiline = true, Text = "první\r\ndruhá" };
            t.CreateControl();
            t.SelectAll();
            Type(t, "x");
            Assert.Equal("x", t.Text);
        }

        [Fact]
        public void MyTextBoxMapsCzechNumberRowOnMono()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("cs-CZ");
            var t = new MyTextBox { UseAsNumericTextBox = true, InputType = MyTextBox.InputTypeEnum.Integer };
            // On a Czech keyboard the unshifted number row gives + ě š č ř ž ý á í é for 1 to 0,
            // so "+ěšé" is read as 1230.
            Type(t, "+ěšé");
            // The cs-CZ group separator is a space character; both sides are normalised to U+00A0
            // so either a plain or a no-break space passes.
            Assert.Equal("1 230".Replace(' ', '\u00a0'), t.Hodnota.Replace(' ', '\u00a0'));
        }

        [Fact]
        public void MyTextBoxPasteIsCheckedLikeTyping()
        {
            var t = new MyTextBox { UseAsNumericTextBox = true };
            Type(t, "19");
            t.Select(1, 0);
            Clipboard.SetText("2a");
            // A paste containing a letter is refused as a whole, yet Ctrl+V still counts as
            // handled.
            Assert.True(CtrlV(t));
            Assert.Equal("19", t.Hodnota);
            Clipboard.SetText("2.5");
            CtrlV(t);
            // "2.5" goes in at the caret between "1" and "9", giving "12.59".
            Assert.Equal("12.59", t.Hodnota);
        }

        [Fact]
        public void MyTextBoxFormatsByCulture()
        {
            var t = new MyTextBox { UseAsNumericTextBox = true };
            // Under en-US, 1234.567891 is shown grouped and rounded as 1,234.56789.
            t.Text = "1234.567891";
            Assert.Equal("1,234.56789", t.Text);
            t.Text = "1.5E3";
            Assert.Equal("1.5E3", t.Hodnota);
            t.Text = "abc";
            Assert.Equal("1.5E3", t.Hodnota);
            t.InputType = MyTextBox.InputTypeEnum.Integer;
            t.Text = "1234567";
            Assert.Equal("1,234,567", t.Hodnota);
            t.Text = "";
            Assert.Equal("", t.Hodnota);
        }

        [Fact]
        public void MyTextBoxShowsPlaceholderOnlyWhenEmpty()
        {
            using (var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(700, 500) })
            {
                var t = new MyTextBox { WaterMarkText = "Hledat", Width = 150 };
                f.Controls.Add(t);
                f.Show();
                Assert.True(DarkPixels(t) > 20);
                // Even a single space counts as content, so the placeholder must disappear.
                t.Text = " ";
                Assert.Equal(0, DarkPixels(t));
            }
        }

        /// <summary>Dark pixels inside the box's border, right of the caret, as the screen shows them.</summary>
        static int DarkPixels(Control c)
        {
            // Pumps messages for about 200 ms so the form is painted before the screen is
            // captured.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
            Rectangle r = c.RectangleToScreen(c.ClientRectangle);
            using (var b = new Bitmap(r.Width, r.Height))
            {
                using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                // Skips the four leftmost columns, the last two columns, and the top two and
                // bottom two rows. A pixel counts as dark when its red channel is below 200.
                return Enumerable.Range(0, b.Width * b.Height).Count(i => i % b.Width > 3 && i % b.Width < b.Width - 2
                    && i / b.Width > 1 && i / b.Width < b.Height - 2 && b.GetPixel(i % b.Width, i / b.Width).R < 200);
            }
        }

        /// <summary>
        /// A refused entry gives Cislo -1 and an empty field; that happens for a letter the type
        /// doesn't accept, or for a negative number unless the type is None. Accepted fields are
        /// stored lower-case for Delkova and Dira and upper-case for Svar.
        /// </summary>
        [Theory]
        [InlineData(MyTextBoxTol.TypTolerance.Delkova, "80 F", 80, "f")]
        [InlineData(MyTextBoxTol.TypTolerance.Delkova, "80 x", -1, "")]
        [InlineData(MyTextBoxTol.TypTolerance.Dira, "100 H8", 100, "h8")]
        [InlineData(MyTextBoxTol.TypTolerance.Hridel, "50 js6", 50, "js6")]
        [InlineData(MyTextBoxTol.TypTolerance.Hridel, "50 ab6", -1, "")]
        [InlineData(MyTextBoxTol.TypTolerance.Svar, "100 c", 100, "C")]
        [InlineData(MyTextBoxTol.TypTolerance.Svar, "100 E", -1, "")]
        [InlineData(MyTextBoxTol.TypTolerance.Dira, "120", 120, "")]
        [InlineData(MyTextBoxTol.TypTolerance.Dira, "-5", -1, "")]
        [InlineData(MyTextBoxTol.TypTolerance.None, "-5", -5, "")]
        public void MyTextBoxTolReadsTolerance(MyTextBoxTol.TypTolerance type, string text, double cislo, string pole)
        {
            var t = new MyTextBoxTol { InputTypeTolerance = type };
            t.Text = text;
            Assert.Equal(cislo, t.Cislo);
            Assert.Equal(pole, t.TolerancniPole);
        }

        [Fact]
        public void MyTextBoxTolTypedFit()
        {
            var t = new MyTextBoxTol { InputTypeTolerance = MyTextBoxTol.TypTolerance.Dira };
            // Spaces typed inside the field are dropped. Text shows the hole field in capitals,
            // while TolerancniPole keeps it lower-case.
            Type(t, "100 h 8");
            Assert.Equal("100 H8", t.Text);
            Assert.Equal(100, t.Cislo);
            Assert.Equal("h8", t.TolerancniPole);
        }

        [Fact]
        public void MyLabelShowsValueWithUnit()
        {
            var l = new MyLabel { Jednotka = "kg" };
            l.SetValue(1234.5, "N2");
            Assert.Equal("1,234.50 kg", l.DisplayValue);
            // Setting Text doesn't replace the value; Text reads back the stored number
            // unformatted.
            l.Text = "x";
            Assert.Equal("1234.5", l.Text);
            // Without a unit the value is still painted in its format.
            Assert.NotEqual(Pixels(new MyLabel { Size = new Size(100, 20), DblValue = 1234.5, Format = "N1" }),
                Pixels(new MyLabel { Size = new Size(100, 20), DblValue = 1234.5, Format = "N2" }));
        }

        static string Pixels(Control c)
        {
            using (var b = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
                return string.Join(",", Enumerable.Range(0, b.Width * b.Height).Select(i => b.GetPixel(i % b.Width, i / b.Width).ToArgb()));
            }
        }

        [Fact]
        public void MyNumericUpDownMapsCzechNumberRow()
        {
            var n = new MyNumericUpDown();
            // 'ř' is the unshifted 5 key on a Czech keyboard, so OnKeyPress rewrites KeyChar in
            // place.
            var e = new KeyPressEventArgs('ř');
            Call(n, "OnKeyPress", e);
            Assert.Equal('5', e.KeyChar);
        }

        [Fact]
        public void MyComboBoxStrikesThroughWhenDisabled()
        {
            var c = new MyComboBox { CrossDisabled = true, Enabled = false };
            Assert.True(c.Font.Strikeout);
            c.Enabled = true;
            Assert.False(c.Font.Strikeout);
        }

        [Fact]
        public void MySplitButtonOpensMenuFromRightStrip()
        {
            using (var f = new Form())
            {
                var b = new MySplitButton { Size = new Size(100, 24), Menu = new ContextMenuStrip() };
                b.Menu.Items.Add("Export");
                f.Controls.Add(b);
                f.Show();
                // On the 100 px button, a click at x = 10 leaves the menu shut, while a click at x
                // = 90, on the right-hand strip, opens it.
                Call(b, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 5, 0));
                Assert.False(b.Menu.Visible);
                Call(b, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 90, 5, 0));
                Assert.True(b.Menu.Visible);
                b.Menu.Close();
            }
        }

        [Fact]
        public void MyRtbSubSrciptKeepsItsIndexFont()
        {
            using (var f = new Form())
            {
                var r = new MyRtbSubSrcipt { Text = "H2O m2", SubScriptText = "2" };
                f.Controls.Add(r);
                f.Show();
                // After SetSubscript, the selection is 2 points smaller than the base font.
                // Selecting index 1, the "2" of "H2O", after the superscript pass and a refresh
                // shows it is still that size.
                r.SetSubscript();
                Assert.Equal(r.Font.Size - 2, r.SelectionFont.Size, 1);
                r.SubScriptText = "m2";
                r.SetSuperScript();
                r.Refresh();
                r.Select(1, 1);
                Assert.Equal(r.Font.Size - 2, r.SelectionFont.Size, 1);
            }
        }

        [Fact]
        public void MylblSubscriptIndexFollowsFont()
        {
            var l = new MylblSubscript();
            l.Font = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold);
            Assert.Equal(14f, l.SubScriptFont.Size);
            Assert.True(l.SubScriptFont.Bold);
        }

        [Fact]
        public void CalculatorShowsResultAndOkPutsItIntoHostTag()
        {
            var host = new Form();
            var panel = new Panel();
            var c = new uc_Calculator();
            panel.Controls.Add(c);
            host.Controls.Add(panel);
            host.Show();
            // Under en-US, "4,5" yields no result. 2*(3+4.25) is 2*7.25, which gives 14.5.
            c.txtVzorec.Text = "2*(3+4,5)";
            Assert.Equal("", c.Controls["lblVysledek"].Text);
            c.txtVzorec.Text = "2*(3+4.25)";
            Assert.Equal("14.5", c.Controls["lblVysledek"].Text);
            // Enter in the formula box puts "14.5" into the Tag of the form that holds the panel,
            // then disposes that form.
            Type(c.txtVzorec, "\r");
            Assert.Equal("14.5", host.Tag);
            Assert.True(host.IsDisposed);
        }

        [Fact]
        public void SouboryDeletesRowFromLastColumn()
        {
            using (var f = new Form { Width = 900 })
            {
                var s = new uc_Soubory();
                f.Controls.Add(s);
                f.Show();
                MyDataGridView g = s.myDataGridView1;
                g.Rows.Add(null, "/tmp/", "a.pdf");
                g.Rows.Add(null, "/tmp/", "b.pdf");
                g.Refresh();
                // Clicking the content of the last column in row 0 removes that row, leaving
                // "b.pdf" as row 0.
                Call(g, "OnCellContentClick", new DataGridViewCellEventArgs(g.Columns.Count - 1, 0));
                Assert.Equal(1, g.Rows.Count);
                Assert.Equal("b.pdf", g[2, 0].Value);
            }
        }
    }
}
