/*
 * Exercises the small helpers of the Ev library, each test starting from a fresh SQLite file. Most
 * tests call a helper once and compare the result with a value worked out by hand. Tests that
 * change AppSettings or App statics set them back at the end. The input box test runs on its own
 * STA thread and answers the dialog with a timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrisalioControls;
using Ev;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class UtilityTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh database.
        /// </summary>
        public UtilityTests() => EvEnv.FreshDb();

        [Fact]
        public void ErrorIsLoggedToBackErrorLog()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackError.log");
            string mark = "chyba " + Guid.NewGuid();
            new ErrToLog(new InvalidOperationException(mark));
            // The loop waits up to 50 × 100 ms, five seconds, for the mark, so a log write that
            // finishes after the constructor returns is still seen.
            for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains(mark)); i++)
                Thread.Sleep(100);
            Assert.Contains("*** Exception: " + mark, File.ReadAllText(log));
        }

        [Fact]
        public void Code128AddsStartChecksumAndStop()
        {
            // Start B, then the checksum (104 + 1*33 + 2*34 + 3*35) mod 103 = 1 as '!', then stop.
            Assert.Equal("ÑABC!Ó", new Code128().Encode("ABC"));
        }

        [Fact]
        public void CzechCalendarAndTextRules()
        {
            Assert.True(fce.IsHoliday(new DateTime(2024, 4, 1)));   // Easter Monday
            Assert.True(fce.IsHoliday(new DateTime(2024, 3, 29)));  // Good Friday
            Assert.False(fce.IsHoliday(new DateTime(2024, 4, 2)));
            Assert.Equal(3, fce.BusinessDaysUntil(new DateTime(2024, 12, 20), new DateTime(2024, 12, 30)));
            // With the dates swapped the same span counts as -3, so the sign shows the direction.
            Assert.Equal(-3, fce.BusinessDaysUntil(new DateTime(2024, 12, 30), new DateTime(2024, 12, 20)));
            // "auto" and "auta" differ in one of their four letters: 3/4 = 0.75.
            Assert.Equal(0.75, fce.CalculateSimilarity("auto", "auta"));
            Assert.Equal("tajné", fce.Decrypt(fce.Encrypt("tajné", "klíč", true), "klíč", true));
            // Extra spaces and letter case do not change the hash, so both calls give the same
            // value.
            Assert.Equal(fce.GeneratePasswordHash2("Moje  heslo"), fce.GeneratePasswordHash2("mOJE HESLO"));
            Assert.False(fce.VerifyHashPassword("Moje heslo2", fce.GeneratePasswordHash2("Moje heslo")));
        }

        [Fact]
        public void FilterBecomesSqlWithParameters()
        {
            EvEnv.Exec("CREATE TABLE UKOL (ID INTEGER PRIMARY KEY, TERMIN DATETIME, HOTOVO INT)");
            AdoSQLite a = new AdoSQLite { SetQuery = "INSERT INTO UKOL VALUES (1, @Pred40, 1), (2, @Pred5, 1), (3, @Pred5, 0)" };
            a.AddParameter("Pred40", DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"));
            a.AddParameter("Pred5", DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"));
            a.ExecuteCommand();
            a = new AdoSQLite();
            // Only row 2 meets both criteria. It is 5 days old and done, while row 1 is 40 days
            // old and row 3 is not done. So idxCriteria 21 with "dnes-30 | dnes" filters on the
            // last 30 days, and idxCriteria 1 filters on HOTOVO = 1.
            var filter = new List<ColumnsDescription>
            {
                new ColumnsDescription { colName = "TERMIN", ColType = "DateTime", Criterium = "dnes-30 | dnes", idxCriteria = 21 },
                new ColumnsDescription { colName = "HOTOVO", ColType = "Bit", Criterium = "1", idxCriteria = 1 },
            };
            // The returned fragment is appended after WHERE 1 = 1. Its parameters are bound on a,
            // the adapter that then runs the query.
            string where = fce.PridejFiltr(a, filter, "UKOL", string.Empty, new Dictionary<string, string>());
            a.SetQuery = "SELECT ID FROM UKOL WHERE 1 = 1" + where;
            Assert.Equal("2", a.ReturnOneValue());
            // A text filter ("contains") on SQLite.
            EvEnv.Exec("CREATE TABLE ZBOZI (ID INTEGER PRIMARY KEY, NAZEV TEXT);\nINSERT INTO ZBOZI VALUES (1, 'Matice'), (2, 'Šroub')");
            // "rou" is found inside "Šroub", so idxCriteria 0 on a text column matches a
            // substring.
            a = new AdoSQLite();
            where = fce.PridejFiltr(a, new List<ColumnsDescription> { new ColumnsDescription { colName = "NAZEV", ColType = "Nvarchar", Criterium = "rou", idxCriteria = 0 } }, "ZBOZI", string.Empty, new Dictionary<string, string>());
            a.SetQuery = "SELECT ID FROM ZBOZI WHERE 1 = 1" + where;
            Assert.Equal("2", a.ReturnOneValue());
        }

        [Fact]
        public void StornoKeepsTheHistoryCopy()
        {
            App.LogonName = "novak";
            EvEnv.Exec("CREATE TABLE ZBOZI (Id INTEGER PRIMARY KEY, Nazev TEXT, Storno INT, DatumUpravy DATETIME, PcUpravil TEXT, UserUpravil TEXT, LogonUpravil TEXT);\n" +
                "CREATE TABLE ZBOZI_H (HId INTEGER PRIMARY KEY, Id INT, Nazev TEXT, Storno INT, DatumUpravy DATETIME, PcUpravil TEXT, UserUpravil TEXT, LogonUpravil TEXT);\n" +
                "INSERT INTO ZBOZI (Id, Nazev, Storno) VALUES (5, 'Šroub', 0)");
            // StornoDbItem returns an empty string here. The history table gets the row as it was
            // before cancelling, and the live row gets Storno 1 and the logon name.
            Assert.Equal(string.Empty, fce.StornoDbItem("ZBOZI", 5));
            Assert.Equal("5 Šroub 0", string.Join(" ", new AdoSQLite { SetQuery = "SELECT Id, Nazev, Storno FROM ZBOZI_H" }.GetRow()));
            Assert.Equal("1 novak", string.Join(" ", new AdoSQLite { SetQuery = "SELECT Storno, LogonUpravil FROM ZBOZI" }.GetRow()));
        }

        [Fact]
        public void NextDocumentNumberSkipsTakenOnes()
        {
            EvEnv.Exec("CREATE TABLE [1FAKTURY] ([0ID] INTEGER PRIMARY KEY, [1CISLO] TEXT);\n" +
                "INSERT INTO [1FAKTURY] VALUES (1, 'FA0042');\n" +
                "INSERT INTO [1FAKTURY] VALUES (2, 'FA0041')");
            // The call uses plain FAKTURY and CISLO, while the table is created as [1FAKTURY] with
            // [1CISLO]. The highest stored number is 42, so the next one is FA0043, padded to the
            // four digits of [0000].
            Assert.Equal("FA0043", fceForSaveEv.VratHotnoduAuto("CISLO%%FA[0000]", null, "CISLO", "FAKTURY"));
            // A stored number shorter than the pattern still counts on.
            EvEnv.Exec("CREATE TABLE [1DOKLADY] ([0ID] INTEGER PRIMARY KEY, [1CISLO] TEXT);\nINSERT INTO [1DOKLADY] VALUES (1, 'FA7')");
            // FA7 counts as 7, so the next number is 8, padded to FA0008.
            Assert.Equal("FA0008", fceForSaveEv.VratHotnoduAuto("CISLO%%FA[0000]", null, "CISLO", "DOKLADY"));
        }

        [Fact]
        public void DbVersionCheckRunsUpToItsHiddenSql()
        {
            // The version query is one of the hidden strings; its token is no SQL.
            Assert.ThrowsAny<Exception>(() => objDb.GetDbVerFromDb());
        }

        [Fact]
        public void ImageIsStoredAndLoadedBack()
        {
            EvEnv.Exec("CREATE TABLE FOTO (ID INTEGER PRIMARY KEY, OBR BLOB);\nINSERT INTO FOTO (ID) VALUES (3)");
            ImageHelper h = new ImageHelper();
            using Bitmap bmp = new Bitmap(4, 3);
            // ImageToByte gives the bytes stored in FOTO.OBR for row 3, and LoadImage reads them
            // back into the picture box.
            h.SaveImage(h.ImageToByte(bmp), "FOTO", "OBR", 3);
            using PictureBox pb = new PictureBox();
            h.LoadImage(pb, "FOTO", "OBR", 3);
            Assert.Equal(new Size(4, 3), pb.Image.Size);
            // ScaleImage keeps the aspect ratio. For 400×300 into 40×50, the factor is min(40/400,
            // 50/300) = 0.1, which gives 40×30.
            Assert.Equal(new Size(40, 30), ((Image)new Bitmap(400, 300)).ScaleImage(40, 50).Size);
        }

        [Fact]
        public void ComboSuggestsTheTableValues()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("NAZEV");
            dt.Rows.Add("1", "Šroub");
            dt.Rows.Add("2", "");
            dt.Rows.Add("3", "Matice");
            MyComboBox cbo = new MyComboBox();
            Naseptavac.VlozNaseptavac(cbo, dt);
            // The empty NAZEV of row 2 is left out of the suggestions.
            Assert.Equal(new[] { "Šroub", "Matice" }, cbo.AutoCompleteCustomSource.Cast<string>());
            Assert.Equal(AutoCompleteMode.SuggestAppend, cbo.AutoCompleteMode);
        }

        [Fact]
        public void FontSizeFollowsTheSetting()
        {
            // With setting 3, the 8-point label becomes 12 and the 16-point label stays 16;
            // V2(true) also gives 12. The setting is put back to 0 at the end.
            AppSettings.App_VelPisma = 3;
            using Form f = new Form();
            Label small = new Label { Font = new Font(FontFamily.GenericSansSerif, 8f) };
            Label big = new Label { Font = new Font(FontFamily.GenericSansSerif, 16f) };
            f.Controls.AddRange(new Control[] { small, big });
            Pismo.ZmenaPisma(f);
            Assert.Equal((12f, 16f, 12f), (small.Font.Size, big.Font.Size, Pismo.V2(true).Size));
            AppSettings.App_VelPisma = 0;
        }

        [Fact]
        public void InputBoxReturnsTheTypedText()
        {
            InputBoxResult r = null;
            Exception paint = null;
            // Its own UI thread, so no message loop state of other tests reaches the dialog.
            Thread ui = new Thread(() =>
            {
                // The timer polls every 200 ms on this thread's message loop until the dialog
                // shows its OK button, then stops so it acts only once.
                var t = new System.Windows.Forms.Timer { Interval = 200 };
                t.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Name == "frmInputBox");
                    if (box == null || !box.Visible || box.Controls.Find("btnOK", true).Length == 0) return;
                    t.Stop();
                    // Drawn here: Mono leaves the painting of a dialog off its first UI thread to that thread.
                    Button ok = (Button)box.Controls.Find("btnOK", true)[0];
                    paint = Record.Exception(() => ok.DrawToBitmap(new Bitmap(ok.Width, ok.Height), ok.ClientRectangle));
                    // Appending " 7" to the prefilled "Kusů:" gives "Kusů: 7", so the third Show
                    // argument is the starting text.
                    box.Controls.Find("txtInput", true)[0].Text += " 7";
                    ok.PerformClick();
                };
                t.Start();
                // Messages left by other tests' controls would end the first modal loop at once.
                for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
                r = InputBox.Show("Počet kusů", "Sklad", "Kusů:");
            });
            // Windows Forms dialogs need a single-threaded apartment thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Join waits at most 20 seconds, so a dialog that never closes fails the test instead
            // of hanging it.
            Assert.True(ui.Join(20000));
            Assert.Null(paint);
            Assert.Equal((DialogResult.OK, "Kusů: 7"), (r.ReturnCode, r.Text));
        }

        [Fact]
        public void NotificationTimerStartsAndStops()
        {
            // Setting 2 gives Cas 120000 ms, so the setting counts minutes. With 0, Cas stays 0.
            AppSettings.App_CheckAlerts = 2;
            Notification n = new Notification();
            n.SpusteniNotifikaci();
            Assert.Equal(120000, n.Cas);
            n.UkonceniNotifikaci();
            AppSettings.App_CheckAlerts = 0;
            Notification off = new Notification();
            off.SpusteniNotifikaci();
            Assert.Equal(0, off.Cas);
        }
    }
}
