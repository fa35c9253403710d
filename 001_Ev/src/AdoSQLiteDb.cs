/*
 * Works out where the Evidence.db file lives and builds the SQLite connection string for it,
 * creating and seeding the file first if it does not exist. The constructor picks a "db" folder
 * beside the program or under AppSettings.App_PathToDb, then calls CreateDbIfNotExists before it
 * sets _connectionString. A new file gets a password and a Tbl_Version table. The defaults of that
 * table's columns hold an encrypted password value and any version number read from an older
 * evidence.db beside the program. Rows from Temp\db_ev3.mdb, when that file exists, are then
 * copied into the new table.
 */
namespace Ev
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;

    public class AdoSQLiteDb : AdoSQLite
    {
        /// <summary>
        /// The program folder is used when LocalDb is true, or when App_PathToDb is null or empty;
        /// only LocalDb false with a configured path uses App_PathToDb.
        /// </summary>
        public AdoSQLiteDb(bool LocalDb = true)
        {
            string dbPath = string.Empty;
            if (LocalDb)
            {
                dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db", "Evidence.db");
            }
            else if (string.IsNullOrEmpty(AppSettings.App_PathToDb))
            {
                dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db", "Evidence.db");
            }
            else
            {
                dbPath = Path.Combine(AppSettings.App_PathToDb, "db", "Evidence.db");
            }
            // A network path, such as "\\server\share\db\Evidence.db", gets two more leading
            // backslashes, as the SQLite connection string needs for a UNC path.
            if (dbPath.Substring(1, 1) == @"\")
            {
                dbPath = @"\\" + dbPath;
            }
            // Creation gets the path with each backslash doubled, e.g. C:\app\db\Evidence.db
            // becomes C:\\app\\db\\Evidence.db, while the connection string below keeps single
            // backslashes.
            this.CreateDbIfNotExists(dbPath.Replace(@"\", @"\\"));
            // FailIfMissing=false lets SQLite open the path even when no file is there yet.
            this._connectionString = @"Data Source=" + dbPath + ";Pooling=true;FailIfMissing=false";
            SQL = false;
            MySQL = false;
        }

        /// <summary>
        /// Does nothing when the file exists, so an existing database is never rewritten.
        /// </summary>
        private void CreateDbIfNotExists(string dbFile)
        {
            if (!File.Exists(dbFile))
            {
                AdoSQLite sQLite = new AdoSQLite();
                string staraVerze = string.Empty;
                // The version number of an older evidence.db beside the program is read from its
                // verze table, to become the default remark of the new version table; without that
                // file staraVerze stays empty.
                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"evidence.db")))
                {
                    sQLite.SetQuery = "SELECT cislo FROM verze";
                    sQLite.SetConnectionString = @"Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"evidence.db") + ";Pooling=true;FailIfMissing=false";
                    staraVerze = fce.NullSafeToString(sQLite.ReturnOneValue());
                }
                // CreateFile makes an empty file; the password must be set on an open connection
                // before any table is created.
                SQLiteConnection.CreateFile(dbFile);
                using (SQLiteConnection connection = new SQLiteConnection(@"Data Source=" + dbFile))
                {
                    connection.Open();
                    connection.ChangePassword(@"DB_PASSWORD_PLACEHOLDER");
                    string sifrovaneHeslo = fce.Encrypt(@"DB_PASSWORD_PLACEHOLDER", "ENCRYPTION_KEY_PLACEHOLDER", true);
                    // Quotes in the old version are doubled so it can sit inside a SQL literal,
                    // e.g. 4'1 becomes 4''1.
                    string sqlCreate = "CREATE TABLE IF NOT EXISTS [Tbl_Version] (cislo NVARCHAR(10) NOT NULL DEFAULT('" + sifrovaneHeslo + "'),remark NVARCHAR(1000) NOT NULL DEFAULT('" + (staraVerze ?? string.Empty).Replace("'", "''") + "'))";
                    using (SQLiteCommand createCommand = new SQLiteCommand(sqlCreate, connection))
                    {
                        createCommand.ExecuteNonQuery();
                    }
                }
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Temp\db_ev3.mdb");
                // Version rows left in Temp\db_ev3.mdb are copied into the version table just created.
                if (File.Exists(path))
                {
                    // All rows of tbl_Version in the old file are loaded into memory before
                    // anything is written.
                    DataTable table = new DataTable();
                    using (SQLiteConnection connection2 = new SQLiteConnection(@"Data Source=" + path + ";Pooling=true;FailIfMissing=false"))
                    {
                        using (SQLiteCommand command = new SQLiteCommand(connection2))
                        {
                            command.CommandText = "SELECT * FROM tbl_Version";
                            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter())
                            {
                                adapter.SelectCommand = command;
                                connection2.Open();
                                adapter.Fill(table);
                            }
                        }
                    }
                    // With no rows, no insert is built or run.
                    if (table.Rows.Count > 0)
                    {
                        string sqlInsert = string.Empty;
                        // Each row becomes its own INSERT statement, separated by semicolons.
                        for (int i = 0; i < table.Rows.Count; i++)
                        {
                            // Columns are taken by position, first as cislo and second as remark;
                            // two rows give "INSERT ...;INSERT ...;".
                            sqlInsert = string.Concat(new object[] { sqlInsert, "INSERT INTO Tbl_Version (cislo,remark) VALUES ('", table.Rows[i][0].ToString().Replace("'", "''"), "','", table.Rows[i][1].ToString().Replace("'", "''"), "');" });
                        }
                        // The inserts run against the database file just created.
                        sQLite.SetConnectionString = @"Data Source=" + dbFile + ";Pooling=true;FailIfMissing=false";
                        sQLite.SetQuery = sqlInsert;
                        // The whole batch goes out in one ExecuteCommand call.
                        sQLite.ExecuteCommand();
                    }
                }
            }
        }
    }
}
