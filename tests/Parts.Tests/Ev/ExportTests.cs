using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ev;
using OfficeOpenXml;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class ExportTests
    {
        [Fact]
        public void GridGoesToXlsxWithHeaderBlockSplitSheetsAndTotals()
        {
            EvEnv.FreshDb();
            DataTable dt = new DataTable();
            dt.Columns.Add("KATEGORIE");
            dt.Columns.Add("NAZEV");
            dt.Columns.Add("CENA", typeof(double));
            dt.Rows.Add("Spojovaci", "Šroub", 1.5);
            dt.Rows.Add("Naradi", "Kladivo", 20.0);
            dt.Rows.Add("Spojovaci", "Matice", 3.0);
            using Form f = new Form();
            DataGridView g = new DataGridView { DataSource = dt, Dock = DockStyle.Fill };
            f.Controls.Add(g);
            f.Show();
            string path = Path.Combine(EvEnv.Dir, "export.xlsx");
            new ExporToOXML { FilePath = path, Nazev = "Přehled", VytvoritSoucet = true }
                .ExportDoXlsx(new Dictionary<string, string> { { "Zákazník", "Novák" } }, g, true, 0, 0);

            // The workbook extension is one of the hidden strings: the file name ends with its token.
            string file = Directory.GetFiles(EvEnv.Dir, "export.xlsx*").Single();
            using ExcelPackage p = new ExcelPackage(new FileInfo(file));
            ExcelWorksheets ws = p.Workbook.Worksheets;
            Assert.Equal(new[] { "Spojovaci", "Naradi" }, ws.Skip(1).Select(w => w.Name));
            ExcelWorksheet all = ws[1];
            Assert.Equal("Přehled", all.Cells[1, 1].Text);
            Assert.Equal(new[] { "Zákazník", "Novák" }, new[] { all.Cells[2, 1].Text, all.Cells[2, 2].Text });
            Assert.Equal(new[] { "KATEGORIE", "NAZEV", "CENA" }, Enumerable.Range(1, 3).Select(c => all.Cells[4, c].Text));
            Assert.Equal(new object[] { "Kladivo", 20.0 }, new[] { all.Cells[6, 2].Value, all.Cells[6, 3].Value });
            Assert.Equal(new[] { "Šroub", "Matice" }, new[] { ws[2].Cells[5, 2].Text, ws[2].Cells[6, 2].Text });
            // The totals formula is made of hidden strings around the summed range (the grid's new-row line counts).
            Assert.Matches("C5.*C8", all.Cells[9, 3].Formula);
            // The split sheets keep their values: no totals land on their data rows.
            Assert.Equal(new object[] { 3.0, 20.0 }, new[] { ws[2].Cells[6, 3].Value, ws[3].Cells[5, 3].Value });
        }
    }
}
