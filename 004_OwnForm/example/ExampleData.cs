/*
 * Builds the sample data for the example dialogs. Db recreates evidence.db in a folder and fills
 * it through Exec. Exec swaps year and date placeholders in the SQL for real dates built from
 * today's year. Brisalio writes a separate db3 file with a PNG blob, plus an .xlsx price list.
 * Vykaz, Fakturace and Vyrobky return clipboard text or a table without touching any database.
 * Culture sets Czech number and date formats, which the comma decimals in these samples are
 * written in.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Ev;
using OfficeOpenXml;

namespace OwnFormExample
{
    /// <summary>
    /// The data the dialogs work on: the tables they read and write in the program's evidence.db (the real
    /// program makes them with its upgrade SQL), a BRISALIO save database, a price list and clipboard texts.
    /// </summary>
    public static class ExampleData
    {
        /// <summary>
        /// Two product codes separated by CRLF, with a trailing CRLF. V-100 exists in the Brisalio
        /// data, and X-999 appears nowhere in the sample data.
        /// </summary>
        public const string Vyrobky = "V-100\r\nX-999\r\n";

        /// <summary>
        /// Current year as text, used in the placeholders and in the dd.M. dates of Vykaz and the
        /// price list.
        /// </summary>
        static string Year => DateTime.Today.Year.ToString();

        /// <summary>Wednesday of the year's second week: the scrap records fall on it, the day after and a week later.</summary>
        public static DateTime Streda
        {
            get
            {
                // Moves forward 0 to 6 days from January 7 to the first Wednesday on or after it.
                // If January 7 is a Friday (5), then (3-5+7)%7 = 5 and the result is January 12.
                // The +7 keeps the C# remainder from going negative.
                DateTime d = new DateTime(DateTime.Today.Year, 1, 7);
                return d.AddDays(((int)DayOfWeek.Wednesday - (int)d.DayOfWeek + 7) % 7);
            }
        }

        /// <summary>Czech culture, as on the machines the dialogs are written for.</summary>
        public static void Culture()
        {
            // Sets both the default for threads started later and the current thread, so
            // formatting matches on all of them.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = fce.NationalCultureInfo;
        }

        static void Exec(string sql, string pathToDb = null)
        {
            AdoSQLite a = new AdoSQLite();
            // Without pathToDb, the AdoSQLite's own connection string is left as it is.
            if (pathToDb != null) a.SetConnStringToDb(pathToDb);
            // {Y-1} and {St2} are not touched by the {Y} and {St} replacements, because the
            // character after Y or St differs. Dates come out as yyyy-MM-dd; if St is the 12th, Ct
            // is the 13th and St2 the 19th.
            a.SetQuery = sql.Replace("{Y}", Year).Replace("{Y-1}", (DateTime.Today.Year - 1).ToString())
                .Replace("{St}", Streda.ToString("yyyy-MM-dd")).Replace("{Ct}", Streda.AddDays(1).ToString("yyyy-MM-dd")).Replace("{St2}", Streda.AddDays(7).ToString("yyyy-MM-dd"));
            a.ExecuteCommand();
        }

        /// <summary>
        /// Cols("Pom", 1, 7) gives "Pom1,Pom2,...,Pom7". With to = from-1 the count is 0 and the
        /// result is empty; a lower to makes Enumerable.Range throw.
        /// </summary>
        static string Cols(string prefix, int from, int to) =>
            string.Join(",", Enumerable.Range(from, to - from + 1).Select(i => prefix + i));

        /// <summary>A new evidence.db in dir, where every AdoSQLite then points.</summary>
        public static void Db(string dir)
        {
            _ = AppSettings.App_TypeOfLicence;
            App.SQL = App.MySQL = false;
            AppSettings.App_PathToDb = dir;
            // File.Delete does not throw when the file is absent, so every call starts from an
            // empty database and the CREATE TABLEs cannot collide.
            File.Delete(Path.Combine(dir, App.DbName));
            // Audit columns appended to several tables through {log}.
            const string log = "Datum DATETIME, MachineName TEXT, UserName TEXT, LogonName TEXT, Storno INT DEFAULT 0";
            // Interpolated verbatim string: {log} is filled in here, while the doubled braces
            // leave literal {Y-1}, {St}, {Ct} and {St2} for Exec to replace. Scrap rows fall on 30
            // and 31 December of last year and on St, Ct and St2. Polozky rows 1 and 3 are
            // identical; row 3 is linked through table 59 instead of 35.
            Exec($@"CREATE TABLE tb_a_tabulky (Id INTEGER PRIMARY KEY, tbName TEXT, Nazev TEXT, Typ TEXT, Storno INT DEFAULT 0);
INSERT INTO tb_a_tabulky (Id, tbName, Nazev, Typ) VALUES (35, 'tb_b_Zakazky', 'Zakázky', 'Tab'), (36, 'tb_b_Polozky', 'Položky', 'TabZazn'),
 (57, 'tb_b_DbPolozek', 'Databáze položek', 'Tab'), (59, 'tb_b_Objednavky', 'Objednávky', 'Tab'), (61, 'tb_b_CastZak', 'Části zakázek', 'Tab'),
 (74, 'tb_b_Dily', 'Díly', 'Tab'), (75, 'tb_b_DilySestavy', 'Díly sestavy', 'TabZazn'), (76, 'tb_b_Pracovnici', 'Pracovníci', 'Tab'), (77, 'tb_b_VykazPrace', 'Výkaz práce', 'Tab');
CREATE TABLE tb_a_SpojTab (Id INTEGER PRIMARY KEY, Id_Tabulky INT, Id_ZaznamuT INT, Id_ZaznamuP INT, Id_Typ INT, Storno INT DEFAULT 0);
CREATE TABLE tb_a_Obrazky (Id INTEGER PRIMARY KEY, Id_Tabulky INT, Id_Zaznamu INT, Obrazek BLOB, {log});
CREATE TABLE tb_b_DbPolozek (Id INTEGER PRIMARY KEY, Id_Table INT, col_Vyrobek TEXT, col_Nazev TEXT, col_Mena TEXT, col_VykresPol BLOB, col_Hm TEXT, col_Pozn TEXT,
 col_C1, col_C3, col_C5, col_C10, col_C20, col_C25, col_C50, col_C100, col_C250, col_CSpec, col_DatumCeny DATETIME, {log});
CREATE TABLE tb_b_Dily (Id INTEGER PRIMARY KEY, Id_Table INT, col_CisloD TEXT, col_Material TEXT, col_Materialbezeichnung TEXT, col_Me TEXT, col_Norm TEXT,
 col_Werkstoff TEXT, col_Typ TEXT, col_Tloustka REAL, col_Delka REAL, col_Poznamka TEXT, {log});
CREATE TABLE tb_b_DilySestavy (Id INTEGER PRIMARY KEY, Id_Table INT, col_Pozice TEXT, col_Pocet TEXT, col_Material INT, col_Poznamka TEXT, {log});
CREATE TABLE tb_b_Skupiny (Id INTEGER PRIMARY KEY, col_Skupina TEXT, Storno INT DEFAULT 0);
INSERT INTO tb_b_Skupiny (col_Skupina) VALUES ('Skupina 10'), ('Skupina 9');
CREATE TABLE tb_b_Stroje (Id INTEGER PRIMARY KEY, col_Stroj TEXT);
INSERT INTO tb_b_Stroje (col_Stroj) VALUES ('Lis 1'), ('Lis 2'), ('Lis 3'), ('Lis 4');
CREATE TABLE tb_b_Pracovnici2 (Id INTEGER PRIMARY KEY, col_Jmeno TEXT, Storno INT DEFAULT 0);
INSERT INTO tb_b_Pracovnici2 (col_Jmeno) VALUES ('Novák'), ('Dvořák'), ('Černý');
INSERT INTO tb_b_Dily (col_CisloD) VALUES ('D-1'), ('D-2');
CREATE TABLE tb_b_Zmetkovitost (Id INTEGER PRIMARY KEY, col_Skupina INT, col_Datum DATETIME, col_Stroj INT, Storno INT DEFAULT 0,
 col_JmenoN INT, col_JmenoNO1 INT, col_JmenoNO2 INT, col_CisloDN INT, col_N_Poc REAL, col_N_OK REAL, col_NormaN REAL,
 col_JmenoR INT, col_JmenoRO1 INT, col_JmenoRO2 INT, col_CisloDR INT, col_R_Poc REAL, col_R_OK REAL, col_NormaR REAL,
 col_JmenoO INT, col_JmenoOO1 INT, col_JmenoOO2 INT, col_CisloDO INT, col_O_Poc REAL, col_O_OK REAL, col_NormaO REAL);
INSERT INTO tb_b_Zmetkovitost (col_Skupina, col_Datum, col_Stroj, col_JmenoN, col_CisloDN, col_N_Poc, col_N_OK, col_NormaN,
 col_JmenoR, col_CisloDR, col_R_Poc, col_R_OK, col_NormaR, col_JmenoO, col_CisloDO, col_O_Poc, col_O_OK, col_NormaO) VALUES
 (2, '{{Y-1}}-12-30 00:00:00', 1, 1, 1, 80, 80, 1, 2, 1, 90, 10, 1, 3, 1, 100, 10, 1),
 (2, '{{St}} 00:00:00', 1, 1, 1, 180, 95, 0.5, 2, 1, 300, 118, 0.5, 3, 1, 420, 117, 0.5),
 (2, '{{Ct}} 00:00:00', 1, 2, 2, 50, 50, 0.5, 3, 2, 120, 68, 0.5, NULL, NULL, NULL, NULL, NULL),
 (2, '{{St}} 00:00:00', 2, 3, 2, 10, 10, 1, NULL, NULL, NULL, NULL, NULL, 2, 2, 40, 30, 1),
 (2, '{{St2}} 00:00:00', 1, 1, 2, 160, 40, 0.5, 3, 2, 170, 30, 0.5, 1, 1, 180, 20, 0.5),
 (2, '{{Y-1}}-12-30 00:00:00', 3, 1, 2, 50, 45, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 (2, '{{Ct}} 00:00:00', 3, 2, 2, 70, 60, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 (2, '{{Ct}} 00:00:00', 4, 2, 1, 30, 25, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 (1, '{{Y-1}}-12-31 00:00:00', 1, 2, 1, 999, 999, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
CREATE TABLE tb_b_Zakazky (Id INTEGER PRIMARY KEY, col_CisZakV TEXT, col_Predmet TEXT, col_OddZak INT, col_StavZak INT DEFAULT 0, col_CisloPoptavky INT, Storno INT DEFAULT 0);
INSERT INTO tb_b_Zakazky (col_CisZakV, col_Predmet, col_OddZak) VALUES ('Z-001', 'Most přes Svratku', 1), ('Z-002', 'Lávka', 1);
CREATE TABLE tb_b_Objednavky (Id INTEGER PRIMARY KEY, col_CisloZak INT, col_StavZak INT DEFAULT 0, Storno INT DEFAULT 0);
INSERT INTO tb_b_Objednavky (col_CisloZak) VALUES (1);
CREATE TABLE tb_b_Polozky (Id INTEGER PRIMARY KEY, Id_Table INT, col_VykresN TEXT, col_PredmetN TEXT, col_ZakaznikN TEXT, col_PocetN REAL, col_CenaEKsN REAL,
 col_CenaEPolN REAL, col_CenaKsN REAL, col_KurzN REAL, col_PoznamkaN TEXT, col_PorCisN INT, col_NabCenaN REAL, col_ZakazkaCOFN TEXT, col_CisloDodN TEXT);
INSERT INTO tb_b_Polozky (Id_Table, col_VykresN, col_PredmetN, col_PocetN, col_PorCisN) VALUES
 (36, 'VY-1', 'Nosník', 2, 1), (36, 'VY-2', 'Zábradlí', 4, 2), (36, 'VY-1', 'Nosník', 2, 1);
INSERT INTO tb_a_SpojTab (Id_Tabulky, Id_ZaznamuT, Id_ZaznamuP, Id_Typ) VALUES (35, 1, 1, 36), (35, 1, 2, 36), (59, 1, 3, 36), (61, 1, 1, 0);
CREATE TABLE tb_b_Pracovnici (Id INTEGER PRIMARY KEY, Id_Table INT, col_Jmeno TEXT, col_Sazba REAL, {log});
INSERT INTO tb_b_Pracovnici (Id_Table, col_Jmeno, col_Sazba) VALUES (76, 'Jan Novák', 350);
CREATE TABLE tb_b_Odd (Id INTEGER PRIMARY KEY, col_Odd TEXT, Storno INT DEFAULT 0);
INSERT INTO tb_b_Odd (col_Odd) VALUES ('Statika');
CREATE TABLE tb_b_CastZak (Id INTEGER PRIMARY KEY, col_Cast TEXT, col_Odd INT);
INSERT INTO tb_b_CastZak (col_Cast, col_Odd) VALUES ('Výpočty (V1)', 1), ('Výkresy', 1);
CREATE TABLE tb_b_Podetapa (Id INTEGER PRIMARY KEY, col_PodEtapa TEXT, Storno INT DEFAULT 0);
INSERT INTO tb_b_Podetapa (col_PodEtapa) VALUES ('DPS');
CREATE TABLE tb_b_VykazPrace (Id INTEGER PRIMARY KEY, Id_Table INT, col_Prijmeni INT, col_DatumV DATETIME, col_CisloZak INT, col_DelkaPrace REAL,
 col_Poznamka TEXT, col_Oddeleni INT, col_Pol INT, col_PodE INT, col_Sazba REAL, {log});
INSERT INTO tb_b_VykazPrace (Id_Table, col_Prijmeni, col_DatumV, col_DelkaPrace) VALUES (77, 1, '{{Y}}-01-04 00:00:00', 8);");
        }

        /// <summary>
        /// The work report as copied from the shared sheet: title rows, the header on row index 2, then one row a
        /// day and worker (the first one before the import date).
        /// </summary>
        public static string Vykaz()
        {
            // Both arrays have 21 columns; unset entries stay null, which string.Join writes as
            // empty text.
            string[] hlavicka = new string[21], radek = new string[21];
            string[] nazvy = { "#", "Jméno", "Datum", "Oddělení", "Název zakázky", "Dílčí část", "Činnost" };
            nazvy.CopyTo(hlavicka, 0);
            hlavicka[16] = "Dílčí část PD"; hlavicka[17] = "Délka práce (hod)"; hlavicka[18] = "Číslo zakázky"; hlavicka[20] = "Projektová dokumentace";
            // Puts the given values at their indexes in a 21-column row joined by tabs; Row() with
            // no values gives 20 tabs.
            string Row(params (int i, string v)[] v) { var r = new string[21]; foreach (var x in v) r[x.i] = x.v; return string.Join("\t", r); }
            // Rows are title, blank, header, then three data rows. The second row writes "jan
            // novák" and "z-001" in lower case, unlike the stored 'Jan Novák' and 'Z-001'. Hours
            // are given as "7.5" and "4,5", with two different decimal signs. "statika" and "Nová
            // zakázka" differ from the stored department and orders.
            return string.Join("\r\n", Row((0, "Výkaz práce")), Row(), string.Join("\t", hlavicka),
                Row((1, "Jan Novák"), (2, "3.1." + Year), (17, "8")),
                Row((1, "jan novák"), (2, "5.1." + Year), (4, "Most přes Svratku"), (16, "Výpočty"), (17, "7.5"), (18, "z-001"), (20, "DPS")),
                Row((1, "Eva Malá"), (2, "6.1." + Year), (3, "statika"), (4, "Nová zakázka"), (16, "Výkresy"), (17, "4,5"))) + "\r\n";
        }

        /// <summary>
        /// A folder with BRISALIO4_Save.db3: product V-100 (sheet 1), its part D-110 (sheet 2) and the linked
        /// sub-assembly P-200 (calculation 2) whose bill of materials holds P-210 (calculation 3); and a price list
        /// .xlsx with V-100's prices. Returns the price list's path.
        /// </summary>
        public static string Brisalio(string dir)
        {
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, "BRISALIO4_Save.db3");
            // Removes the previous file so the CREATE TABLE statements run on a fresh database.
            File.Delete(db);
            // This SQL has no placeholders, so Exec's replacements leave it as it is; it runs
            // against db rather than evidence.db. tb_SpojKalkPost attaches Postup row 3 (Rám,
            // calculation 2) to head 1 as sheet 3. The tb_BOM row (3, 2, ..., 3) puts three of
            // part 3 under part 2.
            Exec($@"CREATE TABLE tb_SaveHead (Id INTEGER PRIMARY KEY, Typ, Cis_Zak, Cis_Vykr, Nazev, Poznamka, {Cols("H_Col", 1, 32)}, TAC, TBC, TD_Kus, TD, Zalozeno,
 Cis_Operace, Id_Typ INT, RozmerA, RozmerB, RozmerC, RozmerD, MachineName, UserName, LogonName, Datum, Storno INT, Zakaznik, CenaKs, CenaksR, CenaKsRZ, CenaCelk,
 CenaCelkR, CenaCelkRZ, Mena, Jakost, Id_VM, VlastniK, Pom1, Pom2, colorARGB, LockForOwner, ImageBlob);
INSERT INTO tb_SaveHead (Id, Cis_Vykr, Nazev, Id_Typ, Storno, colorARGB) VALUES (1, 'V-100', 'Skříň', 10, 0, NULL), (2, 'P-200', 'Rám', 10, 0, '-8355648'), (3, 'P-210', 'Plech', 10, 0, '-8323328');
CREATE TABLE tb_Postup (Id INTEGER PRIMARY KEY, fk_Kalkulace INT, IndexListu INT, NazevListu, Nazev, C_Vykr, Zpracoval, {Cols("Pom", 1, 7)}, Poznamka, VykonyV, PocKs, CistHm, Dne, Barva);
INSERT INTO tb_Postup (fk_Kalkulace, IndexListu, Nazev, C_Vykr, Pom1, Pom4, Pom5, Pom6, Poznamka, PocKs, VykonyV, Barva) VALUES
 (1, 1, 'Skříň', 'V-100', NULL, NULL, NULL, '12,5', 'Hlavní sestava', 1, 0, NULL),
 (1, 2, 'Bočnice', 'D-110', '1', 'ČSN 42 0001', '1,5', 'S235', NULL, 2, 0, '-8323328'),
 (2, 1, 'Rám', 'P-200', '2', NULL, NULL, 'S355', NULL, 1, 0, NULL),
 (3, 1, 'Plech', 'P-210', '5', NULL, '2', 'DC01', NULL, 3, 0, NULL);
CREATE TABLE tb_GridPostup (Id INTEGER PRIMARY KEY, fk_Head INT, tabulka INT, col_EnableRow, col_Id, col_Id2, col_IdModulu, col_Typ, col_Vykon, col_Poz, col_cOP,
 col_ks_sestava, col_DV, col_TextOp, col_VykonyTAC, col_VykonyTBC, col_skut, col_sazba, col_Jedn, col_Celkem, col_poznamka, col_Rozp, col_XML, {Cols("col_Pom", 1, 5)}, rowColor);
INSERT INTO tb_GridPostup (fk_Head, tabulka, col_TextOp, col_Jedn, col_VykonyTAC, col_poznamka) VALUES
 (1, 1, 'Montáž', 'MIN', '30', NULL), (1, 2, 'Bočnice 500x300', 'M', '0,5', 'řezat laserem'), (2, 1, 'Svařit rám', 'MIN', '20', NULL), (3, 1, 'Plech 200x100', 'KS', '1', NULL);
CREATE TABLE tb_SpojKalkPost (Id_SH INT, Id_Post INT, IndexListu INT, NazevListu, Pozice, Ks, Barva, IsBOM INT);
INSERT INTO tb_SpojKalkPost VALUES (1, 3, 3, 'Rám', '3', 1, '-8355648', 1);
CREATE TABLE tb_BOM (PART INT, SUBPART INT, Poradi INT, QUANTITY REAL, Pozice);
INSERT INTO tb_BOM VALUES (2, -1, 1, 1, '3'), (3, 2, 1, 3, '5');
CREATE TABLE tb_ImgSaveHead (Id_FK INT, ImageBlob, PathToFile, Odkaz);
CREATE TABLE tb_ImgPostup (Id_FK INT, ImageBlob, PathToFile, Odkaz);", db);
            using (Bitmap b = new Bitmap(64, 48))
            using (MemoryStream ms = new MemoryStream())
            {
                // The Graphics is disposed before Save, so all drawing is finished when the PNG is
                // encoded.
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Orange, 8, 8, 48, 32); }
                b.Save(ms, ImageFormat.Png);
                AdoSQLite a = new AdoSQLite();
                a.SetConnStringToDb(db);
                a.SetQuery = "INSERT INTO tb_ImgSaveHead (Id_FK, ImageBlob) VALUES (1, @img)";
                // The PNG bytes are passed as a parameter into the ImageBlob of head 1, not
                // spliced into the SQL text.
                a.AddParameter("@img", ms.ToArray(), true);
                a.ExecuteCommand();
            }
            string cenik = Path.Combine(dir, "cenik.xlsx");
            // Deleted first so ExcelPackage starts a new workbook instead of opening the old one.
            File.Delete(cenik);
            using (ExcelPackage p = new ExcelPackage(new FileInfo(cenik)))
            {
                ExcelWorksheet ws = p.Workbook.Worksheets.Add("Ceník");
                // The nine quantity headers match the col_C1 to col_C250 price columns of
                // tb_b_DbPolozek; the date is the text "3." plus the year.
                object[] hlavicka = { "Položka", "1", "3", "5", "10", "20", "25", "50", "100", "250", "Contract Price", "top 1 cena", "datum" };
                object[] v100 = { "V-100", 120.5, 110, 100, 95, 90, 88, 85, 80, 75, 70, "TOP", "3." + Year };
                // Cells are indexed from 1, so the header fills row 1 and the V-100 prices row 2.
                for (int c = 0; c < hlavicka.Length; c++) { ws.Cells[1, c + 1].Value = hlavicka[c]; ws.Cells[2, c + 1].Value = v100[c]; }
                p.Save();
            }
            return cenik;
        }
    
        /// <summary>Invoice lines as the host program's grid shows them: two companies, one with two lines.</summary>
        public static DataTable Fakturace()
        {
            DataTable t = new DataTable();
            // Columns.Add with only a name makes string columns, so every value below stays text.
            foreach (string c in new[] { "Firma", "Zákazník", "Ulice", "Město", "PSČ", "IČO", "Měna", "Název", "Výrobek", "Cena", "Fakt. DPH", "Počet", "Objednávka" })
                t.Columns.Add(c);
            // The two Alfa lines share order OBJ-1; prices such as "1250,5" use a decimal comma,
            // and VAT is the text "True" or "False".
            t.Rows.Add("Pobočka Brno", "Alfa s.r.o.", "Hlavní 1", "Brno", "60200", "12345678", "CZK", "Skříň", "V-100", "1250,5", "True", "2", "OBJ-1");
            t.Rows.Add("Pobočka Brno", "Alfa s.r.o.", "Hlavní 1", "Brno", "60200", "12345678", "CZK", "Rám", "P-200", "300", "False", "1", "OBJ-1");
            t.Rows.Add("Beta a.s.", "Beta a.s.", "Nová 5", "Praha", "11000", "87654321", "EUR", "Plech", "P-210", "12,75", "True", "10", "OBJ-7");
            return t;
        }
    }
}
