/*
 * Drives the program's WinForms dialogs end to end: it clicks their buttons and reads their
 * private controls by reflection, against example data that ExampleData sets up in a temporary
 * folder. Run starts a WinForms timer that answers each modal window a click opens, whether a
 * message box, a file dialog or another form, so the tests run without a user. It also records the
 * message texts in the shared messages list, which the assertions compare afterwards. Results are
 * checked by querying the database through the program's own SQLite wrapper, or by opening the
 * Excel and XML files the dialogs wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BrisalioControls;
using Ev;
using Evidence2;
using OfficeOpenXml;
using OwnForm;
using OwnFormExample;
using Xunit;

namespace Parts.Tests.OwnForm
{
    /// <summary>Each dialog of 004_OwnForm on the example's data, its buttons pressed as a user would.</summary>
    [Collection("Ev")]
    public class OwnFormTests : IDisposable
    {
        /// <summary>
        /// Static, so every test of the class in one process shares this folder; the GUID keeps it
        /// apart from the folders of other runs.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "ownform-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Texts of the message boxes Run answered, in the order they appeared; tests clear it or
        /// skip earlier entries before comparing.
        /// </summary>
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the culture from
        /// before ExampleData.Culture() changes it, for Dispose to restore.
        /// </summary>
        readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public OwnFormTests()
        {
            // Must exist before ExampleData.Db writes into it; CreateDirectory does nothing if an
            // earlier test already made it.
            Directory.CreateDirectory(Dir);
            ExampleData.Culture();
            AppSettings.SQL_PWD = string.Empty;
            ExampleData.Db(Dir);
        }

        /// <summary>The other parts' tests keep the machine's culture.</summary>
        public void Dispose()
        {
            // Clearing the default lets new threads take the system culture again; the current
            // thread gets back the culture saved at construction.
            CultureInfo.DefaultThreadCurrentCulture = null;
            Thread.CurrentThread.CurrentCulture = culture;
        }

        /// <summary>
        /// Looks up a private instance field by name on the form's runtime type, which is how the
        /// tests reach the dialogs' controls; a misspelt name makes GetField return null and the
        /// call throw NullReferenceException.
        /// </summary>
        static T Get<T>(Form f, string name) => (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        static DataTable Query(string sql) => new AdoSQLite { SetQuery = sql }.ReturnDataTable();

        /// <summary>
        /// Runs a job while answering the modal windows it opens: a message is noted and answered Yes to "Opravdu…",
        /// No to any other question, else OK; a file dialog gets the path `file` and its Save/Open button; any other
        /// modal window goes to `other` and is closed. The job may wait on `until` (messages pumped, 60 s at most).
        /// </summary>
        void Run(Action job, string file = null, Action<Form> other = null, Func<bool> until = null)
        {
            // As on the program's UI thread, background work reports back here (BackgroundWorker's completion).
            SynchronizationContext.SetSynchronizationContext(new ThreadContext());
            // A WinForms timer ticks on this thread only while messages are pumped, that is inside
            // the job's modal loops or the DoEvents loop below; 100 ms is how soon a dialog gets
            // answered.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // ToList takes a copy first, because answering or closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // A form with a private string field msgbox_text counts as the program's
                    // message box; for any other form the ?. yields null and the check falls
                    // through.
                    if (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is string text)
                    {
                        messages.Add(text);
                        // A text starting with "Opravdu" gets Yes even if it ends in "?", any
                        // other question gets No, and everything else gets OK; setting
                        // DialogResult ends the modal loop.
                        f.DialogResult = text.StartsWith("Opravdu") ? DialogResult.Yes : text.EndsWith("?") ? DialogResult.No : DialogResult.OK;
                    }
                    else if (f.AcceptButton != null)
                    {
                        // A modal form with an AcceptButton is treated as a file dialog: its first
                        // editable (DropDown) combo box takes the path, and First throws if there
                        // is none.
                        Descendants(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                        f.AcceptButton.PerformClick();
                    }
                    else
                    {
                        // The callback sees the form while it is still open, so it can read its
                        // controls before Close.
                        other?.Invoke(f);
                        f.Close();
                    }
                }
            };
            // Started before the job, because the click may block in a modal loop that only the
            // timer can end.
            t.Start();
            try
            {
                job();
                // With no until the loop ends at once; otherwise DoEvents keeps the timer and
                // posted completions running until until holds or 60 seconds pass, and the
                // assertions that follow catch a timeout.
                for (DateTime end = DateTime.Now.AddSeconds(60); until != null && !until() && DateTime.Now < end;)
                    Application.DoEvents();
            }
            finally { t.Dispose(); }
        }

        /// <summary>
        /// Posts to a control of the test's thread, which Run pumps. Mono's WindowsFormsSynchronizationContext posts
        /// to a control of the first thread that made one, which another test's thread may have been.
        /// </summary>
        sealed class ThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Created on the constructing thread, so BeginInvoke and Invoke run callbacks on that
            /// thread.
            /// </summary>
            readonly Control target = new Control();
            /// <summary>
            /// Reading Handle creates the window now; BeginInvoke needs a handle before it can
            /// post.
            /// </summary>
            public ThreadContext() => _ = target.Handle;
            /// <summary>
            /// Queued without waiting; it runs only when this thread pumps messages, as Run does.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => target.BeginInvoke(d, state);
            /// <summary>
            /// Blocks the caller until the target thread has run the callback.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => target.Invoke(d, state);
        }

        /// <summary>
        /// Depth-first and parent before children, recursing through nested containers so the combo
        /// box inside a file dialog is found.
        /// </summary>
        static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

        /// <summary>
        /// The same dialog processes the example catalogue twice, and both runs must leave the same
        /// single item and parts, so the second run updates rather than inserts; a price list with
        /// one column cleared must still finish.
        /// </summary>
        [Fact]
        public void BrisalioProcessingFillsTheCatalogueAndRunsAgainAsAnUpdate()
        {
            string folder = Path.Combine(Dir, "brisalio");
            // Writes the example files under folder and returns the price list's path, which is
            // later opened again as an Excel package.
            string cenik = ExampleData.Brisalio(folder);
            using frmPropojeniBRISALIO f = new frmPropojeniBRISALIO();
            f.Show();
            Get<TextBox>(f, "txtCestaBRISALIO").Text = folder;
            Get<TextBox>(f, "txtCenik").Text = cenik;
            // The product list is read from the clipboard by btnNacistZeSchranky into the grid.
            Clipboard.SetText(ExampleData.Vyrobky);
            Get<Button>(f, "btnNacistZeSchranky").PerformClick();
            DataGridView dgv = Get<DataGridView>(f, "dgv");
            for (int run = 1; run <= 2; run++)
            {
                messages.Clear();
                // Processing ends in background work, so the test waits until a message box has
                // been answered.
                Run(() => Get<Button>(f, "btnZpracovat").PerformClick(), until: () => messages.Count > 0);
                Assert.Equal(new[] { "Hotovo" }, messages);
                Assert.Equal(("OK", "OK", "N/A"), (dgv[1, 0].Value, dgv[2, 0].Value, dgv[1, 1].Value));

                // Single() fails if the second run inserted a second item row.
                DataRow item = Query("SELECT * FROM tb_b_DbPolozek").Rows.Cast<DataRow>().Single();
                Assert.Equal(("V-100", "Skříň", "EUR", "12,5", 120.5, 70.0, new DateTime(DateTime.Today.Year, 3, 1)),
                    (item["col_Vyrobek"], item["col_Nazev"], item["col_Mena"], item["col_Hm"], item["col_C1"], item["col_CSpec"], item["col_DatumCeny"]));
                // The stored drawing is a thumbnail whose longer side is 32 pixels.
                using (var thumb = System.Drawing.Image.FromStream(new MemoryStream((byte[])item["col_VykresPol"])))
                    Assert.Equal(32, Math.Max(thumb.Width, thumb.Height));
                Assert.Single(Query("SELECT Id FROM tb_a_Obrazky WHERE Id_Tabulky = 57 AND Storno = 0").Rows);
                var parts = Query(@"SELECT D.col_Material, D.col_Typ, D.col_Delka, S.col_Pozice, S.col_Pocet FROM tb_a_SpojTab L
                    JOIN tb_b_DilySestavy S ON S.Id = L.Id_ZaznamuP JOIN tb_b_Dily D ON D.Id = S.col_Material
                    WHERE L.Id_Tabulky = 57 AND L.Id_Typ = 75 AND L.Id_ZaznamuT = 1 ORDER BY D.col_Material").Rows.Cast<DataRow>()
                    .Select(r => string.Join("|", r.ItemArray)).ToArray();
                // Each string joins material, type, length, position and count; the empty length
                // of P-200 and P-210 is a database null joined as empty text.
                Assert.Equal(new[] { "D-110|plech|0,5|1|2", "P-200|podsestava||2|1", "P-210|plech||5|3" }, parts);
            }
            // Three parts in total after two runs, so the second run added none.
            Assert.Equal(3, Query("SELECT Id FROM tb_b_Dily WHERE col_Material IS NOT NULL").Rows.Count);
            // A price list without one tier's column still goes through.
            using (ExcelPackage p = new ExcelPackage(new FileInfo(cenik))) { p.Workbook.Worksheets[1].Cells[1, 10].Value = null; p.Save(); }
            messages.Clear();
            Run(() => Get<Button>(f, "btnZpracovat").PerformClick(), until: () => messages.Count > 0);
            Assert.Equal(new[] { "Hotovo" }, messages);
        }

        /// <summary>
        /// Exports a one-row grid to Excel, clears the grid, and checks that a second dialog opens
        /// with the two paths typed into the first.
        /// </summary>
        [Fact]
        public void BrisalioGridIsExportedAndClearedAndThePathsAreRemembered()
        {
            using (frmPropojeniBRISALIO f = new frmPropojeniBRISALIO())
            {
                f.Show();
                Get<TextBox>(f, "txtCestaBRISALIO").Text = Dir;
                Get<TextBox>(f, "txtCenik").Text = "cenik.xlsx";
                Get<DataGridView>(f, "dgv").Rows.Add("V-100", "OK", "N/A");
                string xlsx = Path.Combine(Dir, "grid.xlsx");
                Run(() => Get<Button>(f, "btnExportExcel").PerformClick(), xlsx);
                // The pattern matches grid.xlsx and any name that continues it, and Single demands
                // exactly one such file.
                using (ExcelPackage p = new ExcelPackage(new FileInfo(Directory.GetFiles(Dir, "grid.xlsx*").Single())))
                    Assert.Contains(p.Workbook.Worksheets[1].Cells.Select(c => c.Text), t => t == "V-100");
                Get<Button>(f, "btnVycistit").PerformClick();
                // Rows.Count also counts the grid's new-row line when adding rows is allowed, so
                // one row remains after clearing.
                Assert.Equal(1, Get<DataGridView>(f, "dgv").Rows.Count);
                // Closed before the second dialog is built, so whatever the first one stores on
                // closing is in place when the second is shown.
                f.Close();
            }
            using (frmPropojeniBRISALIO f = new frmPropojeniBRISALIO())
            {
                f.Show();
                Assert.Equal((Dir, "cenik.xlsx"), (Get<TextBox>(f, "txtCestaBRISALIO").Text, Get<TextBox>(f, "txtCenik").Text));
            }
        }

        /// <summary>
        /// Exports scrap rates for one group and checks the sheet layout and values computed from
        /// the example records.
        /// </summary>
        [Fact]
        public void ScrapRateWorkbookHasASheetPerWeekAndABlockPerMachine()
        {
            using frmZensaren_ExportZmetkovitost f = new frmZensaren_ExportZmetkovitost();
            f.Show();
            MyComboBox skupina = Get<MyComboBox>(f, "cbo_CisSkupiny");
            // Column 1 of the combo's data holds the group names, with an empty first row.
            Assert.Equal(new[] { "", "Skupina 9", "Skupina 10" }, ((DataTable)skupina.DataSource).Rows.Cast<DataRow>().Select(r => r[1]));
            // A long value picks the group that B1 later shows as "Skupina 9".
            skupina.SelectedValue = 2L;
            string xlsx = Path.Combine(Dir, "tydny.xlsx");
            Run(() => Get<MyButton>(f, "btnExportExcel").PerformClick(), xlsx);
            // The single message contains the saved file's path.
            Assert.Contains(xlsx, messages.Single());

            using ExcelPackage p = new ExcelPackage(new FileInfo(xlsx));
            var ws = p.Workbook.Worksheets;
            // Three sheets with VZOR hidden, which leaves the weeks as sheets 2 and 3.
            Assert.Equal((3, eWorkSheetHidden.Hidden), (ws.Count, ws["VZOR"].Hidden));
            ExcelWorksheet w = ws[2];
            // Wednesday's row of Lis 1: N, R and O stages, each R/O starting from the stage before; scrap time of three norms.
            Assert.Equal(new object[] { "Skupina Skupina 9", "Lis 1", "D-1", 180.0, 180.0, 300.0, "D-1", 300.0, 420.0, 1.5 },
                new[] { "B1", "B3", "C8", "D8", "K8", "J8", "O8", "Q8", "P8", "V8" }.Select(a => w.Cells[a].Value));
            Assert.Equal(("Lis 2", "D-2", 40.0), (w.Cells["B13"].Value, w.Cells["O18"].Value, w.Cells["P18"].Value));
            // A formula is checked rather than a value, because EPPlus writes formulas without
            // calculating them.
            Assert.Equal("IF(D18>0,D18-E18,0)", w.Cells["G18"].Formula);
            // The next Wednesday's Lis 1: R starts from N's count on the same part, O on another part from 0.
            Assert.Equal((160.0, 120.0, 160.0, 0.0), (ws[3].Cells["D8"].Value, ws[3].Cells["E8"].Value, ws[3].Cells["K8"].Value, ws[3].Cells["Q8"].Value));
            // Each block's header has its own names; Lis 1 and Lis 3 carry December's count, Lis 4 (none before the year) starts at 0.
            Assert.Equal(new object[] { "Novák", "Dvořák", "Černý", "Černý", "Dvořák", "Dvořák", 100.0, 50.0, 0.0 },
                new[] { "D3", "J3", "P3", "D13", "P13", "D33", "E8", "E29", "E39" }.Select(a => w.Cells[a].Value));
        }

        /// <summary>
        /// Exports one operator's shifts in one group and checks one row per shift, starting at row
        /// 2.
        /// </summary>
        [Fact]
        public void OperatorWorkbookHasARowForEachShiftOfTheOperator()
        {
            using frmZensaren_ExportZmetkovitostNaOperatora f = new frmZensaren_ExportZmetkovitostNaOperatora();
            f.Show();
            Get<MyComboBox>(f, "cbo_CisSkupiny").SelectedValue = 2L;
            Get<MyComboBox>(f, "cbo_Operator").SelectedValue = 2L;
            string xlsx = Path.Combine(Dir, "operator.xlsx");
            Run(() => Get<MyButton>(f, "btnExportExcel").PerformClick(), xlsx);

            using ExcelPackage p = new ExcelPackage(new FileInfo(xlsx));
            ExcelWorksheet w = p.Workbook.Worksheets[1];
            // The used range ends at row 6: a header plus five shift rows.
            Assert.Equal(6, w.Dimension.End.Row);
            Assert.Equal(ExampleData.Streda, w.Cells[2, 2].GetValue<DateTime>());
            Assert.Equal(new object[] { "Skupina 9", "Lis 1", 300.0, 118.0, 0.5, "D-1", "Dvořák", 180.0 },
                new[] { 1, 3, 4, 5, 6, 7, 8, 9 }.Select(c => w.Cells[2, c].Value));
            // Lis 2: the O shift starts from N's counter; Thursday's N shift on another part starts from 0.
            Assert.Equal((10.0, 0.0, "D4-I4"), (w.Cells[3, 9].Value, w.Cells[4, 9].Value, w.Cells[4, 10].Formula));
            // Lis 3 starts from its December counter, Lis 4 (no records before the year) from 0.
            Assert.Equal((50.0, 0.0), (w.Cells[5, 9].Value, w.Cells[6, 9].Value));
        }

        /// <summary>
        /// The header is either kept or renamed, so the second imported row gets department and
        /// part 1 and 2, or -1 and -1.
        /// </summary>
        [Theory]
        [InlineData("Oddělení", 1, 2)]
        [InlineData("Bez oddělení", -1, -1)]
        public void WorkReportIsPreviewedAndImportedFromTheDate(string hlavicka, int oddeleniEvy, int castEvy)
        {
            // Replace renames only the header text "Oddělení"; in the first case it replaces it
            // with itself.
            Clipboard.SetText(ExampleData.Vykaz().Replace("Oddělení", hlavicka));
            using frm_Mirelia_VykazPrace f = new frm_Mirelia_VykazPrace();
            f.Show();
            Assert.Equal(new DateTime(DateTime.Today.Year, 1, 5), Get<MyDateTimePicker>(f, "dtpDatum").Value.Date);
            int nahled = 0;
            // The preview opens as a modal form without an AcceptButton, so Run hands it to other,
            // which reads its grid's row count before it is closed.
            Run(() => Get<MyButton>(f, "btnNahled").PerformClick(), other: n => nahled = ((DataTable)Get<DataGridView>(n, "dgv").DataSource).Rows.Count);
            Assert.Equal(6, nahled);

            Run(() => Get<MyButton>(f, "btnOK").PerformClick());
            Assert.Equal(new[] { "Opravdu chcete načíst data?", "Počet vložených zázanmů 2" }, messages);
            var rows = Query(@"SELECT P.col_Jmeno, V.col_CisloZak, V.col_DelkaPrace, V.col_Oddeleni, V.col_Pol, V.col_PodE, V.col_Sazba
                FROM tb_b_VykazPrace V JOIN tb_b_Pracovnici P ON P.Id = V.col_Prijmeni WHERE V.Id > 1 ORDER BY V.Id").Rows;
            // The report's "jan novák" is the existing Jan Novák, with his rate.
            Assert.Equal(new[] { "Jan Novák|1|7,5|1|1|1|350", $"Eva Malá|-1|4,5|{oddeleniEvy}|{castEvy}|-1|" },
                rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));

            // The same days again add nothing, and the database stays open for writing.
            using frm_Mirelia_VykazPrace znovu = new frm_Mirelia_VykazPrace();
            znovu.Show();
            // Set explicitly to the same date the first import started from.
            Get<MyDateTimePicker>(znovu, "dtpDatum").Value = new DateTime(DateTime.Today.Year, 1, 5);
            Run(() => Get<MyButton>(znovu, "btnOK").PerformClick());
            // Skip(2) drops the two messages from the first import.
            Assert.Equal(new[] { "Opravdu chcete načíst data?", "Žádné záznamy pro přidání" }, messages.Skip(2));
            Assert.Equal(2L, Query("SELECT COUNT(*) FROM tb_b_VykazPrace WHERE Id > 1").Rows[0][0]);
            new AdoSQLite { SetQuery = "UPDATE tb_b_Pracovnici SET col_Sazba = 360" }.ExecuteCommand();
        }

        /// <summary>
        /// Runs the repair twice: the first adds one missing record and the second adds none; then
        /// a source table lacking col_StavZak ends in a message.
        /// </summary>
        [Fact]
        public void MirilixRepairCopiesTheMissingItemOnce()
        {
            using frmOpravaDB_MIRILIX f = new frmOpravaDB_MIRILIX();
            f.Show();
            Button opravit = Get<Button>(f, "btnOpravit");
            // Each run shows a confirmation answered Yes and then a result answered OK.
            Run(opravit.PerformClick);
            Run(opravit.PerformClick);
            // Carriage returns are stripped so the expected texts can use \n alone.
            Assert.Equal(new[] { "Opravdu chcete spustit opravu?", "Hotovo\nPočet přidaných záznamů: 1", "Opravdu chcete spustit opravu?", "Hotovo\nPočet přidaných záznamů: 0" },
                messages.Select(m => m.Replace("\r", "")));
            DataRow r = Query(@"SELECT P.col_VykresN, P.col_PorCisN, L.Id_Typ FROM tb_a_SpojTab L JOIN tb_b_Polozky P ON P.Id = L.Id_ZaznamuP
                WHERE L.Id_Tabulky = 59 AND L.Id_ZaznamuT = 1 ORDER BY P.Id DESC").Rows[0];
            Assert.Equal($"VY-2|2|{(int)IdTypSpoj.polOvj}", string.Join("|", r.ItemArray));

            // A source table without the order status column ends in its message, not in a crash.
            Get<MyComboBox>(f, "cboT1").SelectedValue = "74;tb_b_Dily";
            Run(opravit.PerformClick);
            Assert.Contains("col_StavZak", messages.Last());
        }

        [Fact]
        public void CommentAcceptsWeekdaysOnlyAndTellsWhatChanged()
        {
            // Picks the first of today and the next two days that is not a weekend day; any three
            // consecutive days contain at least one.
            DateTime den = Enumerable.Range(0, 3).Select(i => DateTime.Today.AddDays(i)).First(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);
            using frmComment f = new frmComment("Zavolat", den.AddDays(30), den, den.AddDays(-30));
            f.Show();
            MonthCalendar kalendar = Get<MonthCalendar>(f, "monthCalendar1");
            void Ok(DateTime d, DialogResult expected)
            {
                kalendar.SetDate(d);
                Get<MyButton>(f, "btnOK").PerformClick();
                Assert.Equal(expected, f.DialogResult);
            }
            // Saturday (6) minus the weekday, e.g. Monday (1), gives 5 days ahead, that week's
            // Saturday; OK leaves DialogResult None.
            Ok(den.AddDays(DayOfWeek.Saturday - den.DayOfWeek), DialogResult.None);
            // With the comment text unchanged, the weekday gives No.
            Ok(den, DialogResult.No);
            Get<MyTextBox>(f, "txtComment").Text = "Zavolat zítra";
            Ok(den, DialogResult.OK);
            Get<MyButton>(f, "btnRemove").PerformClick();
            Assert.Equal(DialogResult.Abort, f.DialogResult);
        }

        /// <summary>
        /// Builds the invoicing XML from a grid and checks one delivery note per company and the
        /// item values.
        /// </summary>
        [Fact]
        public void InvoicingXmlHasADeliveryNotePerCompany()
        {
            using Form f = new Form();
            // With AllowUserToAddRows false, the grid has no empty new row for the export to read.
            MyDataGridView g = new MyDataGridView { DataSource = ExampleData.Fakturace(), AllowUserToAddRows = false };
            f.Controls.Add(g);
            f.Show();
            string file = Path.Combine(Dir, "fakturace.xml");
            // The export opens a save dialog, which Run answers with file.
            Run(() => new clsNorvovik().VygenerujXml(g), file);
            Assert.Equal(new[] { "Uloženo" }, messages);

            XmlDocument x = new XmlDocument();
            x.Load(file);
            Assert.Equal("windows-1250", ((XmlDeclaration)x.FirstChild).Encoding);
            Assert.Equal(new[] { "Beta a.s.:1", "Pobočka Brno:2" },
                x.SelectNodes("/SWSFakturace/DL").Cast<XmlNode>().Select(d => d["Hlavicka"]["OdbMistoDodani"].InnerText + ":" + d["Polozky"].ChildNodes.Count));
            XmlNode skrin = x.SelectSingleNode("//Polozka[Vyrobek='V-100']");
            Assert.Equal(("1250.5", "21", "ST", "2"), (skrin["CenaMJ"].InnerText, skrin["SazbaDPH"].InnerText, skrin["MJ"].InnerText, skrin["Mnozstvi"].InnerText));
            // P-200 gets a VAT rate of 0, unlike V-100's 21.
            Assert.Equal("0", x.SelectSingleNode("//Polozka[Vyrobek='P-200']/SazbaDPH").InnerText);
        }
    }
}
