using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrisalioControls;
using Evidence2;
using OwnForm;

namespace OwnFormExample
{
    /// <summary>
    /// Prepares evidence.db, a BRISALIO folder and a price list beside the program, then opens each dialog of
    /// 004_OwnForm from one window. The buttons that paste put their text on the clipboard first.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ExampleData.Culture();
            ExampleData.Db(AppDomain.CurrentDomain.BaseDirectory);
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brisalio");
            string cenik = ExampleData.Brisalio(dir);

            Form main = new Form { Text = "004_OwnForm", Size = new Size(300, 330), StartPosition = FormStartPosition.CenterScreen };
            int y = 10;
            void Add(string text, Func<Form> open)
            {
                Button b = new Button { Text = text, Location = new Point(10, y), Size = new Size(260, 28) };
                b.Click += (s, e) => { using (Form f = open()) f.ShowDialog(main); };
                main.Controls.Add(b);
                y += 34;
            }
            Add("Propojení BRISALIO", () =>
            {
                Clipboard.SetText(ExampleData.Vyrobky);
                Form f = new frmPropojeniBRISALIO();
                f.Shown += (s, e) => { f.Controls["txtCestaBRISALIO"].Text = dir; f.Controls["txtCenik"].Text = cenik; };
                return f;
            });
            Add("Zmetkovitost", () => new frmZensaren_ExportZmetkovitost());
            Add("Zmetkovitost dle operátora", () => new frmZensaren_ExportZmetkovitostNaOperatora());
            Add("Výkaz práce", () => { Clipboard.SetText(ExampleData.Vykaz()); return new frm_Mirelia_VykazPrace(); });
            Add("Oprava DB MIRILIX", () => new frmOpravaDB_MIRILIX());
            Add("Komentář", () =>
            {
                Form f = new frmComment("Zavolat dodavateli", DateTime.Today.AddDays(30), DateTime.Today, DateTime.Today.AddDays(-30));
                f.FormClosed += (s, e) => MessageBox.Show("Výsledek: " + f.DialogResult, "Komentář");
                return f;
            });
            Add("Fakturace XML", () =>
            {
                Form f = new Form { Text = "Fakturace", Size = new Size(900, 250) };
                MyDataGridView g = new MyDataGridView { Dock = DockStyle.Fill, DataSource = ExampleData.Fakturace(), AllowUserToAddRows = false };
                Button b = new Button { Text = "Vygenerovat XML", Dock = DockStyle.Bottom };
                b.Click += (s, e) => new clsNorvovik().VygenerujXml(g);
                f.Controls.Add(g);
                f.Controls.Add(b);
                return f;
            });
            Application.Run(main);
        }
    }
}
