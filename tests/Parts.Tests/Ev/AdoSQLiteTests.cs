/*
 * Tests AdoSQLite against a fresh SQLite file from EvEnv. It covers parameters given as
 * Czech-formatted text, every read shape, and transactions confirmed or rejected on one instance.
 * It also covers file backup and the in-memory variant. The Ev collection keeps these tests from
 * running in parallel over the shared database.
 */
using System;
using System.Data;
using System.IO;
using Ev;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class AdoSQLiteTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh database with an
        /// empty ZBOZI table.
        /// </summary>
        public AdoSQLiteTests()
        {
            EvEnv.FreshDb();
            EvEnv.Exec("CREATE TABLE ZBOZI (ID INTEGER PRIMARY KEY, NAZEV TEXT, CENA REAL, KUSU INT, DATUM DATETIME)");
        }

        /// <summary>
        /// All values arrive as text and are converted by the typed AddParameter methods. With
        /// transaction set, the insert runs in the instance's open transaction, which the caller
        /// must then confirm or reject.
        /// </summary>
        static void Insert(AdoSQLite a, string nazev, string cena, string kusu, string datum, bool transaction = false)
        {
            a.SetQuery = "INSERT INTO ZBOZI (NAZEV, CENA, KUSU, DATUM) VALUES (@NAZEV, @CENA, @KUSU, @DATUM)";
            a.AddParameter("NAZEV", nazev);
            a.AddParameterAsDouble("CENA", cena);
            a.AddParameterAsInt("KUSU", kusu);
            a.AddParameterAsDateTime("DATUM", datum);
            if (transaction) a.ExcecuteCommandTransaction(); else a.ExecuteCommand();
        }

        [Fact]
        public void StoredStatementsTakeCzechValuesAndReturnEveryShape()
        {
            // Uses a decimal comma, a space as group separator, and a day.month.year date with a
            // time.
            Insert(new AdoSQLite(), "Šroub", "12,50", "1 234", "15.3.2024 08:30:00");
            AdoSQLite a = new AdoSQLite { SetQuery = "SELECT NAZEV, CENA, KUSU, DATUM FROM ZBOZI WHERE NAZEV = @NAZEV" };
            a.AddParameter("NAZEV", "Šroub");
            DataRow r = a.ReturnDataTable().Rows[0];
            Assert.Equal(12.5, Convert.ToDouble(r["CENA"]));
            Assert.Equal(1234L, Convert.ToInt64(r["KUSU"]));
            Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0), (DateTime)r["DATUM"]);
            Assert.Equal("Šroub", a.ReturnDataSet().Tables[0].Rows[0][0]);
            // GetDictionary keys the first row by column name.
            Assert.Equal("Šroub", a.GetDictionary()["NAZEV"]);
            // The reader is disposed after the single read.
            using (var row = a.ReturnRow())
                Assert.True(row.Read() && (string)row["NAZEV"] == "Šroub");
            Assert.Equal(1, new AdoSQLite { SetQuery = "SELECT COUNT(*) FROM ZBOZI" }.ReturnIntOneValue());
            // Text that is not a full date or a whole number is refused with ApplicationException.
            Assert.Throws<ApplicationException>(() => new AdoSQLite().AddParameterAsDateTime("D", "2024"));
            Assert.Throws<ApplicationException>(() => new AdoSQLite().AddParameterAsInt("K", "12,5x"));
        }

        [Fact]
        public void TransactionIsConfirmedOrRejected()
        {
            AdoSQLite a = new AdoSQLite();
            // A and B share one transaction until ConfirmTransaction.
            Insert(a, "A", "1", "1", "1.1.2024", true);
            Insert(a, "B", "2", "2", "2.1.2024", true);
            a.ConfirmTransaction();
            a = new AdoSQLite();
            Insert(a, "C", "3", "3", "3.1.2024", true);
            // Rejecting drops C, so only A and B are counted.
            a.RejectTransaction();
            Assert.Equal("2", new AdoSQLite { SetQuery = "SELECT COUNT(*) FROM ZBOZI" }.ReturnOneValue());
            // The same instance starts a new transaction after a reject and after a confirm.
            Insert(a, "D", "4", "4", "4.1.2024", true);
            a.ConfirmTransaction();
            Insert(a, "E", "5", "5", "5.1.2024", true);
            a.ConfirmTransaction();
            Assert.Equal("4", new AdoSQLite { SetQuery = "SELECT COUNT(*) FROM ZBOZI" }.ReturnOneValue());
            // A transactional read binds only its own parameters, none left from the read before it.
            foreach (Func<DataTable> read in new Func<DataTable>[] { a.ReturnDataTableTransaction, () => a.ReturnDataSetTransaction().Tables[0] })
            {
                a.SetQuery = "SELECT NAZEV FROM ZBOZI WHERE NAZEV = @NAZEV";
                a.AddParameter("NAZEV", "D");
                // The first read binds @NAZEV and finds D.
                Assert.Single(read().Rows);
                // The query changes but no parameter is added, so the read fails: the earlier
                // binding is not carried over.
                a.SetQuery = "SELECT NAZEV FROM ZBOZI WHERE @NAZEV = NAZEV";
                Assert.ThrowsAny<Exception>(read);
                // Each pass ends the transaction that the read opened.
                a.RejectTransaction();
            }
        }

        [Fact]
        public void BackupDbWritesAPlainCopy()
        {
            Insert(new AdoSQLite(), "A", "1", "1", "1.1.2024");
            string copy = Path.Combine(EvEnv.Dir, "backup.db");
            // Removes any copy left by an earlier run before the backup writes a new one.
            File.Delete(copy);
            new AdoSQLite().BackupDb(copy);
            AdoSQLite b = new AdoSQLite { SetQuery = "SELECT NAZEV FROM ZBOZI" };
            // Points the reader at the copy instead of the test database.
            b.SetConnStringToDb(copy);
            Assert.Equal("A", b.ReturnOneValue());
        }

        [Fact]
        public void InMemoryDatabaseLivesWithItsConnection()
        {
            AdoSQLite a = new AdoSqLiteInMemory { SetQuery = "CREATE TABLE T (X INT)" };
            // The table and its row are created in the instance's transaction, on its own
            // connection.
            a.ExcecuteCommandTransaction();
            a.SetQuery = "INSERT INTO T VALUES (7)";
            a.ExcecuteCommandTransaction();
            a.SetQuery = "SELECT X FROM T";
            Assert.Equal("7", a.ReturnOneValueTransaction());
            // After confirming, a new in-memory instance has its own empty database, so table T is
            // not found there.
            a.ConfirmTransaction();
            Assert.ThrowsAny<Exception>(() => new AdoSqLiteInMemory { SetQuery = "SELECT X FROM T" }.ReturnOneValue());
        }
    }
}
