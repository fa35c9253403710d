/*
 * Runs the Ev data layer end to end. It creates a fresh ZBOZI table, inserts two rows whose
 * numbers and dates are passed as strings, then reads them back in ID order and prints them.
 * Finally it shows them in a DataGridView whose contents ExporToOXML writes to a workbook.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Ev;

// Creates evidence.db beside the program, fills it through AdoSQLite with typed Czech
// parameters, reads it back and exports it as a grid to example.xlsx.
static class Program
{
    [STAThread]
    static void Main()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Removing the previous database lets CREATE TABLE succeed on every run; File.Delete does
        // not throw when the file is missing.
        File.Delete(Path.Combine(dir, App.DbName));
        AdoSQLite a = new AdoSQLite();
        a.SetQuery = "CREATE TABLE ZBOZI (ID INTEGER PRIMARY KEY, NAZEV TEXT, CENA REAL, DATUM DATETIME)";
        a.ExecuteCommand();
        foreach (var (nazev, cena, datum) in new[] { ("Šroub", "12,50", "1.2.2024"), ("Matice", "3,20", "15.3.2024") })
        {
            a = new AdoSQLite();
            a.SetQuery = "INSERT INTO ZBOZI (NAZEV, CENA, DATUM) VALUES (@NAZEV, @CENA, @DATUM)";
            a.AddParameter("NAZEV", nazev);
            a.AddParameterAsDouble("CENA", cena);
            a.AddParameterAsDateTime("DATUM", datum);
            a.ExecuteCommand();
        }
        a = new AdoSQLite();
        a.SetQuery = "SELECT NAZEV, CENA, DATUM FROM ZBOZI ORDER BY ID";
        DataTable dt = a.ReturnDataTable();
        foreach (DataRow r in dt.Rows)
            Console.WriteLine($"{r[0]}\t{r[1]}\t{r[2]:d.M.yyyy}");

        using Form f = new Form();
        DataGridView g = new DataGridView { DataSource = dt, Dock = DockStyle.Fill };
        f.Controls.Add(g);
        // Showing the form gives the grid a handle, so the bound DataTable is laid out as rows and
        // columns before ExportDoXlsx reads the grid.
        f.Show();
        string xlsx = Path.Combine(dir, "example.xlsx");
        new ExporToOXML { FilePath = xlsx, Nazev = "Zboží" }.ExportDoXlsx(g);
        foreach (string file in Directory.GetFiles(dir, "example.xlsx*"))
            Console.WriteLine("Exported: " + file);
    }
}
