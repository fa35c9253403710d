/*
 * Runs the SQL adapter against a server named by EV_MYSQL_* variables, with App.MySQL switched on.
 * Bracketed table and column names, parameters with a decimal comma, a committed insert
 * transaction and a rolled-back DELETE are all checked through one SUM. The finally block switches
 * back to SQLite defaults so later tests are not affected.
 */
using System;
using Ev;
using Quamenix;
using Xunit;

namespace Parts.Tests.Ev
{
    /// <summary>Against the MariaDB that tests/run starts; it names the server in EV_MYSQL_* (none: nothing to run).</summary>
    [Collection("Ev")]
    public class MySqlTests
    {
        static string Env(string name) => Environment.GetEnvironmentVariable("EV_MYSQL_" + name);

        [Fact]
        public void BracketsAreRewrittenAndTransactionsHold()
        {
            if (Env("HOST") == null) return;
            EvEnv.FreshDb();
            App.MySQL = true;
            AppSettings.SQL_DataSource = Env("HOST");
            AppSettings.SQL_Port = int.Parse(Env("PORT"));
            AppSettings.SQL_UID = Env("USER");
            AppSettings.SQL_PWD = Env("PWD");
            AppSettings.SQL_Database = Env("DB");
            try
            {
                // Bracketed names are not MySQL syntax, so these statements only run if the
                // adapter rewrites the brackets.
                EvEnv.Exec("DROP TABLE IF EXISTS [ZBOZI];\nCREATE TABLE [ZBOZI] ([ID] INT AUTO_INCREMENT PRIMARY KEY, [NAZEV] VARCHAR(50), [CENA] DOUBLE)");
                AdoSQLite a = new AdoSQLite();
                foreach (string n in new[] { "A", "B" })
                {
                    a.SetQuery = "INSERT INTO [ZBOZI] ([NAZEV], [CENA]) VALUES (@NAZEV, @CENA)";
                    a.AddParameter("NAZEV", n);
                    // The value is written with a decimal comma; two rows of 2.5 add up to the
                    // expected "5".
                    a.AddParameterAsDouble("CENA", "2,5");
                    a.ExcecuteCommandTransaction();
                }
                a.ConfirmTransaction();
                a = new AdoSQLite { SetQuery = "DELETE FROM [ZBOZI]" };
                a.ExcecuteCommandTransaction();
                // The DELETE runs in its own transaction, and the rollback keeps both inserted
                // rows for the sum.
                a.RejectTransaction();
                Assert.Equal("5", new AdoSQLite { SetQuery = "SELECT SUM([CENA]) FROM [ZBOZI]" }.ReturnOneValue());
                Assert.True(fceDb.TableExists("ZBOZI"));
                Assert.True(fceDb.ColumnExists("ZBOZI", "cena"));
                Assert.False(fceDb.ColumnExists("ZBOZI", "MNOZSTVI"));
            }
            finally
            {
                App.MySQL = false;
                AppSettings.SQL_PWD = string.Empty;
            }
        }
    }
}
