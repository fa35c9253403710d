using System;
using System.Drawing;
using System.Windows.Forms;
using BrisalioControls;

namespace ControlsExample
{
    /// <summary>Puts the controls of BrisalioControls on one form.</summary>
    static class Program
    {
        static Form form = new Form { Text = "BrisalioControls", Size = new Size(1040, 720) };

        static T Add<T>(T c, int x, int y, int w = 150, Control parent = null) where T : Control
        {
            c.Location = new Point(x, y);
            c.Width = w;
            (parent ?? form).Controls.Add(c);
            return c;
        }

        [STAThread]
        static void Main()
        {
            Add(new MylblGradient { Text = "BrisalioControls", Dock = DockStyle.Top, Barva2 = Color.DimGray }, 0, 0);
            var status = Add(new Label { Text = "InvalidInput: " }, 10, 55, 470);

            var text = Add(new MyTextBox { WaterMarkText = "Text (placeholder)" }, 10, 80);
            var dbl = Add(new MyTextBox { UseAsNumericTextBox = true, WaterMarkText = "Double, bez záporných" }, 170, 80);
            var integer = Add(new MyTextBox { UseAsNumericTextBox = true, InputType = MyTextBox.InputTypeEnum.Integer, EnableNegativeNumber = true, WaterMarkText = "Integer, se zápornými" }, 330, 80);
            dbl.InvalidInput += s => status.Text = "InvalidInput: " + s;
            integer.InvalidInput += s => status.Text = "InvalidInput: " + s;
            dbl.Text = "1234.5";

            var tol = new MyTextBoxTol[4];
            var types = new[] { MyTextBoxTol.TypTolerance.Delkova, MyTextBoxTol.TypTolerance.Dira, MyTextBoxTol.TypTolerance.Hridel, MyTextBoxTol.TypTolerance.Svar };
            string[] samples = { "80 m", "100 H8", "50 k6", "120 B" };
            for (int i = 0; i < 4; i++)
            {
                tol[i] = Add(new MyTextBoxTol { InputTypeTolerance = types[i] }, 10 + 120 * i, 115, 110);
                var result = Add(new MyLabel { Jednotka = "mm", Height = 20 }, 10 + 120 * i, 140, 110);
                MyTextBoxTol t = tol[i];
                t.TextChanged += (s, e) => { result.SetValue(t.Cislo, "0.#"); result.Jednotka = t.TolerancniPole; };
                t.Text = samples[i];
            }

            Add(new MyNumericUpDown(), 10, 175, 80);
            var combo = Add(new MyComboBox { TextAlign = HorizontalAlignment.Center, DropDownStyle = ComboBoxStyle.DropDownList }, 100, 175, 120);
            combo.Items.AddRange(new object[] { "Ocel", "Hliník", "Měď" });
            combo.SelectedIndex = 0;
            var crossed = Add(new MyComboBox { CrossDisabled = true, DropDownStyle = ComboBoxStyle.DropDownList }, 230, 175, 120);
            crossed.Items.Add("Zakázáno");
            crossed.SelectedIndex = 0;
            crossed.Enabled = false;
            Add(new MyDateTimePicker(), 360, 175, 120);

            var list = Add(new MyListBox { Height = 60, BorderColor = Color.Blue }, 10, 210, 120);
            list.Items.AddRange(new object[] { "První", "Druhý", "Třetí" });

            var split = Add(new MySplitButton { Text = "Export", Height = 26, RoundCorners = Corners.All, BackColor = Color.Gainsboro }, 140, 210, 110);
            split.Menu = new ContextMenuStrip { Renderer = new MyToolStripRenderer() };
            split.Menu.Items.Add(new ToolStripMenuItem("Formát") { Tag = "T" });
            split.Menu.Items.Add("PDF");
            split.Menu.Items.Add("Excel");
            var calc = Add(new MyButton { Text = "Kalkulačka", Height = 26, RoundCorners = Corners.TopLeft | Corners.BottomRight }, 260, 210, 110);
            calc.Click += (s, e) => Calculate(dbl);

            var sub = Add(new MylblSubscript { Text = "H", SubScriptText = "2", EndText = "O", Height = 24, Font = new Font(FontFamily.GenericSansSerif, 12f) }, 380, 210, 100);
            var rtb = Add(new MyRtbSubSrcipt { Text = "m2 = 12 m2", SubScriptText = "2", Height = 24 }, 380, 240, 100);
            form.Shown += (s, e) => rtb.SetSubscript();

            var grid = Add(new MyDataGridView { Height = 120 }, 10, 285, 470);
            grid.Columns.Add("nazev", "Název");
            grid.Columns.Add("pocet", "Počet");
            grid.Rows.Add("Šroub M8", 12);
            grid.Rows.Add("Matice M8", 12);
            grid.Rows.Add("Podložka 8", 24);
            var empty = Add(new MyDataGridView { Height = 120, UsePaintBackground = true }, 10, 415, 470);
            empty.Columns.Add("ukon", "Úkon");

            var group = Add(new MyGroupBoxMOD { Text = "Záložky", Height = 330, BorderColor = Color.SteelBlue, BorderRadius = 6 }, 500, 55, 520);
            var tabs = Add(new MyTabControl { Height = 150 }, 10, 20, 500, group);
            var tabs2 = Add(new MyTabControl2 { Height = 140, Podbarveni = ColorTemplate.Grey }, 10, 180, 500, group);
            var icon = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(icon)) g.Clear(Color.SteelBlue);
            tabs2.ImageList = new ImageList();
            tabs2.ImageList.Images.Add(icon);
            foreach (string name in new[] { "Přehled", "Položky", "Poznámky" })
            {
                tabs.TabPages.Add(name);
                tabs2.TabPages.Add(new TabPage(name) { ImageIndex = 0 });
            }
            Add(new lblGradient { Text = "lblGradient", Height = 30, Barva1 = Color.White, Barva2 = Color.SteelBlue }, 500, 395, 520);
            Add(new uc_Soubory(), 10, 560, 1010);
            Application.Run(form);
        }

        /// <summary>Shows uc_Calculator in a small window; its OK puts the result into the window's Tag.</summary>
        static void Calculate(MyTextBox target)
        {
            var host = new Form { Text = "Kalkulačka", ClientSize = new Size(270, 40), StartPosition = FormStartPosition.CenterParent };
            var panel = new Panel { Dock = DockStyle.Fill };
            panel.Controls.Add(new uc_Calculator { Location = new Point(8, 10) });
            host.Controls.Add(panel);
            host.Disposed += (s, e) => { if (host.Tag is string result && result != "") target.Text = result; };
            host.Show(form);
        }
    }
}
