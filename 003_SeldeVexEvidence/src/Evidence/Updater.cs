/*
 * Runs a stored SQL statement through AdoSQLite and reports the outcome in a message box. It also
 * builds a script that empties selected tables. ProvedQuery reads the public query field, so that
 * field must be set first. GetQueryForCleanDb only returns its script and never runs it.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Ev;
using System.Windows.Forms;
using System.Web;

namespace Evidence
{
    public class Updater
    {
        public string query = string.Empty;
        public Updater()
        {

        }
        public void ProvedQuery()
        {
            try
            {
                // An unset query is thrown so that the catch below shows it as an error box
                // instead of running an empty command.
                if (query == string.Empty)
                {
                    throw new ApplicationException(@"Query not found");
                }
                AdoSQLite ado = new AdoSQLite();
                ado.SetQuery = query;
                ado.ExecuteCommand();
                MessageBox.Show("Updated !", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception Ex)
            {
               MessageBox.Show("Error In Update. "+Ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public string GetQueryForCleanDb()
        {
            try
            {
                AdoSQLite ado = new AdoSQLite();
                // App.SQL picks which catalog supplies the table names. Both queries alias the
                // column as name, so the loop reads it the same way.
                if (App.SQL)
                {
                    ado.SetQuery = "select table_name as name from information_schema.tables where table_type='BASE TABLE'";
                }
                else
                {
                    ado.SetQuery = "SELECT name FROM sqlite_master WHERE type='table' order by name";
                }
                DataTable dt = ado.ReturnDataTable();
                string deleteQuery = string.Empty;
                int Count = 0;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string tableName = dt.Rows[i]["name"].ToString();
                    // Only tables whose name is longer than 38 characters are cleared.
                    if (tableName.Length > 38)
                    {
                        deleteQuery += "Delete From " + tableName + ";\n\r";
                        Count++;
                    }
                }
                if (Count > 0)
                {
                    if (App.SQL)
                    {
                        return "SET FOREIGN_KEY_CHECKS = 0;" + deleteQuery + "SET FOREIGN_KEY_CHECKS = 1;";
                    }
                    return "PRAGMA foreign_keys = OFF;" + deleteQuery + "PRAGMA foreign_keys = ON;";
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception Ex)
            {
                // After the message is shown, an empty string is returned in place of a script.
                MessageBox.Show(Ex.Message);
                return string.Empty;
            }
        }
    }
}
