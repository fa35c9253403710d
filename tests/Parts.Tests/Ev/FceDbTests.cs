/*
 * Checks the fceDb helpers against the SQLite file that EvEnv.FreshDb recreates. xUnit makes a new
 * instance for every test, so the constructor rebuilds a SKUPINA table and a ZBOZI table with one
 * row before each test. The tests cover table and column lookups, a SELECT built from
 * TABULKY/POPIS description rows, grid rows copied into a table inside a transaction, and a file
 * stored as a BLOB and linked through PRILOHY.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ev;
using Quamenix;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class FceDbTests
    {
        public FceDbTests()
        {
            // FreshDb deletes the database file first, so tables made by an earlier test never
            // reach this one.
            EvEnv.FreshDb();
            EvEnv.Exec(@"CREATE TABLE SKUPINA (ID INTEGER PRIMARY KEY, NAZEV TEXT);
                CREATE TABLE ZBOZI (ID INTEGER PRIMARY KEY, NAZEV TEXT, ID_SKUPINA INT, STAV INT);
                INSERT INTO SKUPINA VALUES (4, 'Spojovací');
                INSERT INTO ZBOZI VALUES (1, 'Šroub', 4, 1)");
        }

        [Fact]
        public void TablesAndColumnsAreFound()
        {
            Assert.True(fceDb.TableExists("ZBOZI"));
            Assert.False(fceDb.TableExists("SKLAD"));
            // The column name is given in lower case and is still found, so the check does not
            // depend on case.
            Assert.True(fceDb.ColumnExists("ZBOZI", "id_skupina"));
            Assert.False(fceDb.ColumnExists("ZBOZI", "CENA"));
        }

        [Fact]
        public void SelectIsBuiltFromTheTableDescription()
        {
            // Each POPIS row describes one column of table 9. In the expected row, the R column
            // shows SKUPINA.NAZEV of group 4, and the S column's value 1 shows the second label of
            // its ';' list. The row with STORNO 1 does not appear at all.
            EvEnv.Exec(@"CREATE TABLE TABULKY (ID INTEGER PRIMARY KEY, NAZEV TEXT, ORDERBY TEXT, STORNO INT);
                CREATE TABLE POPIS (ID_TABULKY INT, PORADI INT, NAZEV TEXT, NAZEVSLOUPCE TEXT, NAZEVHLAVICKA TEXT, TYP TEXT, DATATYP TEXT, ZOBRAZ INT,
                    SELECTSTR TEXT, FKTABULKA TEXT, TABLENAME TEXT, VZOREC TEXT, STORNO INT);
                INSERT INTO TABULKY VALUES (9, 'ZBOZI', 'NAZEV', 0);
                INSERT INTO POPIS VALUES (9, 1, 'NAZEV', 'NAZEV', 'Název', 'T', 'Nvarchar', 1, NULL, NULL, NULL, NULL, 0);
                INSERT INTO POPIS VALUES (9, 2, 'ID_SKUPINA', 'ID_SKUPINA', 'Skupina', 'R', 'Int', 1, NULL, 'NAZEV', 'SKUPINA', NULL, 0);
                INSERT INTO POPIS VALUES (9, 3, 'STAV', 'STAV', 'Stav', 'S', 'Int', 0, NULL, 'nový;použitý', NULL, NULL, 0);
                INSERT INTO POPIS VALUES (9, 4, 'ZRUSENO', 'ZRUSENO', 'Zrušeno', 'T', 'Nvarchar', 1, NULL, NULL, NULL, NULL, 1)");
            DataTable desc = fceDb.ReturnTableDescription(9);
            List<string> hidden = new List<string>();
            Dictionary<string, string> sub = new Dictionary<string, string>();
            // q[0] is the select list and ends with a comma, which is trimmed off. STAV has ZOBRAZ
            // 0, so it is still selected but its header goes into hidden. The referenced column is
            // added to sub under its name.
            string[] q = fceDb.ReturnQuery("ZBOZI", desc, new List<string>(), hidden, sub, true);
            AdoSQLite a = new AdoSQLite { SetQuery = "SELECT " + q[0].TrimEnd(',') + " FROM ZBOZI" };
            DataRow r = a.ReturnDataTable().Rows[0];
            // Four POPIS rows give only three values, because the cancelled ZRUSENO column is left
            // out. The columns are named by NAZEVHLAVICKA, as the next assert shows.
            Assert.Equal(new object[] { "Šroub", "Spojovací", "použitý" }, r.ItemArray);
            Assert.Equal(new[] { "Název", "Skupina", "Stav" }, r.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Stav" }, hidden);
            Assert.Equal(new[] { "ID_SKUPINA" }, sub.Keys);
        }

        [Fact]
        public void GridRowsGoToATemporaryTable()
        {
            DataTable dt = new DataTable("ZBOZI");
            dt.Columns.Add("ID", typeof(int));
            dt.Columns.Add("NAZEV");
            dt.Columns.Add("CENA", typeof(double));
            dt.Rows.Add(1, "Šroub", 1.5);
            dt.Rows.Add(2, "Matice", 3.0);
            using Form f = new Form();
            // AllowUserToAddRows is off, so the grid holds only the two data rows and no empty
            // new-row line.
            DataGridView g = new DataGridView { DataSource = dt, AllowUserToAddRows = false };
            f.Controls.Add(g);
            f.Show();
            // ID becomes INT NOT NULL, while the double CENA column is declared as NVARCHAR(-1),
            // like the text column.
            Assert.StartsWith("CREATE TEMPORARY TABLE [T] ([ID] INT NOT NULL,[NAZEV] NVARCHAR(-1),[CENA] NVARCHAR(-1)", fceDb.GetCreateTableSql(dt, "T"));
            AdoSQLite a = new AdoSQLite();
            // The rows go into TMP_ZBOZI inside a's open transaction, which is committed
            // afterwards. The first query runs with @ID bound to 2, which is why the second grid
            // row comes back. The second query counts the one ZBOZI row.
            DataSet ds = fceDb.InsertDataFromDataGridView(a, g, "TMP_ZBOZI", "SELECT NAZEV, CENA FROM [TMP_ZBOZI] WHERE ID = @ID", "SELECT COUNT(*) FROM ZBOZI", 2);
            a.ConfirmTransaction();
            // CENA comes back as the string "3", which matches its text column type above.
            Assert.Equal(new object[] { "Matice", "3" }, ds.Tables[0].Rows[0].ItemArray);
            // SQLite returns COUNT(*) as a 64-bit integer, so the expected value is 1L.
            Assert.Equal(1L, ds.Tables[1].Rows[0][0]);
        }

        [Fact]
        public void FileIsStoredAndAttachedToTheRecord()
        {
            EvEnv.Exec(@"CREATE TABLE SOUBORY (ID INTEGER PRIMARY KEY, SOUBOR BLOB, NAZEV TEXT, POPIS TEXT, PRIPONA TEXT, VELIKOST TEXT, BAJTY INT,
                    DATUM_SOUBORU DATETIME, PC TEXT, UZIVATEL TEXT, LOGIN TEXT, DATUM DATETIME);
                CREATE TABLE PRILOHY (ID INTEGER PRIMARY KEY, ID_SOUBOR INT, ID_TABULKY INT, ID_ZAZNAM INT, CISLO_ZALOHY INT, NAZEV TEXT, KATALOG TEXT,
                    POPIS TEXT, PRIPONA TEXT, VELIKOST TEXT, PC TEXT, UZIVATEL TEXT, LOGIN TEXT, DATUM DATETIME)");
            string file = Path.Combine(EvEnv.Dir, "faktura.txt");
            File.WriteAllText(file, "Faktura 2024/17");
            // The record id is 1 and the table id is 9. The check below finds both in PRILOHY,
            // with the extension taken from the file name.
            fceDb.SaveFileToDb(file, "Faktura", 1, 9, "ZBOZI");
            AdoSQLite a = new AdoSQLite { SetQuery = "SELECT S.SOUBOR, P.ID_TABULKY, P.ID_ZAZNAM, P.PRIPONA FROM PRILOHY P INNER JOIN SOUBORY S ON S.ID = P.ID_SOUBOR" };
            DataRow r = a.ReturnDataTable().Rows[0];
            Assert.Equal(File.ReadAllBytes(file), (byte[])r[0]);
            Assert.Equal("9 1 .txt", string.Join(" ", r.ItemArray.Skip(1)));
        }
    }
}
