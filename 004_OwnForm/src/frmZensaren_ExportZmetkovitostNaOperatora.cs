/*
 * Exports one operator's production counters for one group and year into a copy of an Excel
 * template. The load handler fills the group, operator and year lists. The export handler checks
 * the choices, runs two queries and walks the year's rows in date and machine order. While
 * walking, it carries each machine's last known counter and part number in a dictionary, seeded
 * from the group's last records before the year, so each written row gets a starting counter in
 * column 9. LastValPoc reads the latest non-empty shift counter of a row and is used both for
 * seeding and for carrying.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfficeOpenXml;

namespace OwnForm
{
    public partial class frmZensaren_ExportZmetkovitostNaOperatora : Form
    {
        public frmZensaren_ExportZmetkovitostNaOperatora()
        {
            InitializeComponent();
        }

        private void frmZensaren_ExportZmetkovitostNaOperatora_Load(object sender, EventArgs e)
        {
            // The extra row with Id -1 and empty text is the "nothing chosen" entry that the
            // export check rejects for the group.
            Ev.AdoSQLite ado = new Ev.AdoSQLite();
            ado.SetQuery = $@"SELECT * FROM (
                    SELECT -1 AS Id, '' AS Sloupec 
                        UNION ALL  
                    SELECT Id, col_Skupina AS Sloupec FROM tb_b_Skupiny WHERE Storno = 0)
                        ORDER BY Sloupec COLLATE MYSEQUENCE; ";
            DataTable data = ado.ReturnDataTable();
            Ev.Naseptavac.VlozNaseptavac(cbo_CisSkupiny, data, 1);
            // SelectedValue returns the Id column, and the export passes it on as @col_Skupina.
            cbo_CisSkupiny.ValueMember = "Id";
            cbo_CisSkupiny.DisplayMember = "Sloupec";

            ado = new Ev.AdoSQLite();
            // Same pattern for operators; the chosen Id becomes @op and is compared as text with
            // col_JmenoN, col_JmenoR and col_JmenoO.
            ado.SetQuery = $@"SELECT * FROM (
                    SELECT -1 AS Id, '' AS Sloupec 
                        UNION ALL  
                    SELECT Id, col_Jmeno AS Sloupec FROM tb_b_Pracovnici2 WHERE Storno = 0)
                        ORDER BY Sloupec COLLATE MYSEQUENCE; ";
            DataTable data1 = ado.ReturnDataTable();
            Ev.Naseptavac.VlozNaseptavac(cbo_Operator, data1, 1);
            cbo_Operator.ValueMember = "Id";
            cbo_Operator.DisplayMember = "Sloupec";

            // Years run from 2022 to the current year inclusive, and the last one is preselected;
            // in 2024 the items are 2022, 2023, 2024 and index 2 is selected.
            int startYear = 2022;
            int currentYear = DateTime.Today.Year;
            for (int i = startYear; i <= currentYear; i++)
            {
                cboRok.Items.Add(i.ToString());
            }
            cboRok.SelectedIndex = cboRok.Items.Count - 1;
        }

        private void btnZavrit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnExportExcel_Click(object sender, EventArgs e)
        {
            // Both checks run before returning, so a missing operator and a missing group are
            // marked together and no query is run.
            int err = 0;
            string op = Ev.fce.NullSafeToString(cbo_Operator.SelectedValue);
            if (op == "" || op == "-1")
            {
                errorProvider1.SetError(cbo_Operator, "Vyberte operátora!!!");
                err++;
            }

            if (cbo_CisSkupiny.SelectedValue == null ||
                Ev.fce.NullSafeToString(cbo_CisSkupiny.SelectedValue) == "-1")
            {
                errorProvider1.SetError(cbo_CisSkupiny, "Vyberte číslo skupiny!!!");
                err++;
            }

            if (err > 0) { return; }

            try
            {
                // The start time only feeds the duration shown in the title of the final message.
                DateTime dtStart = DateTime.Now;
                Ev.AdoSQLite ado = new Ev.AdoSQLite();
                // Columns 0 to 7 (group, date, machine, counter, OK, norm, part number, operator
                // name) are the ones written to sheet columns 1 to 8 in this order. Each CASE
                // takes the value of the first of the N, R and O shifts whose name column equals
                // @op. The per-shift part numbers and counters after them feed column 9 and
                // LastValPoc.
                string squery = $@"SELECT (
		                SELECT pom0.col_Skupina
		                FROM tb_b_Skupiny AS pom0
		                WHERE pom0.Id = tb_b_Zmetkovitost.col_Skupina
		                ) AS [Číslo skupiny]
	                ,tb_b_Zmetkovitost.col_Datum AS [Ke dni]
	                ,(
		                SELECT pom2.col_Stroj
		                FROM tb_b_Stroje AS pom2
		                WHERE pom2.Id = tb_b_Zmetkovitost.col_Stroj
		                ) AS [Číslo stroje]
	                ,case WHEN col_JmenoN = @op THEN col_N_Poc WHEN col_JmenoR = @op THEN col_R_Poc WHEN col_JmenoO = @op THEN col_O_Poc END AS [Počítadlo]
	                ,case WHEN col_JmenoN = @op THEN col_N_OK WHEN col_JmenoR = @op THEN col_R_OK WHEN col_JmenoO = @op THEN col_O_OK END AS OK
	                ,case WHEN col_JmenoN = @op THEN col_NormaN WHEN col_JmenoR = @op THEN col_NormaR WHEN col_JmenoO = @op THEN col_NormaO END AS Norma
	                ,(SELECT pom4.col_CisloD
		                FROM tb_b_Dily AS pom4
		                WHERE pom4.Id =  
		                case WHEN col_JmenoN = @op THEN col_CisloDN WHEN col_JmenoR = @op THEN col_CisloDR WHEN col_JmenoO = @op THEN col_CisloDO END) AS [Artikl]
		
	                --,case WHEN col_JmenoN = @op THEN col_CisloDN WHEN col_JmenoR = @op THEN col_CisloDR WHEN col_JmenoO = @op THEN col_CisloDO END AS CisloD	
	                ,(
			                SELECT tb_b_Pracovnici2.col_Jmeno
			                FROM tb_b_Pracovnici2
			                WHERE tb_b_Pracovnici2.Id =@op		)		 AS [Jméno operátora]
                    ,(SELECT pom4.col_CisloD FROM tb_b_Dily AS pom4	WHERE pom4.Id = col_CisloDN) AS col_CisloDN
                    ,(SELECT pom4.col_CisloD FROM tb_b_Dily AS pom4	WHERE pom4.Id =col_CisloDR) AS col_CisloDR
	                ,(SELECT pom4.col_CisloD FROM tb_b_Dily AS pom4	WHERE pom4.Id =col_CisloDO) AS col_CisloDO
                    ,col_N_Poc
	                ,col_N_OK
	                ,col_R_Poc
	                ,col_R_OK
	                ,col_O_Poc
	                ,col_O_OK, col_JmenoN,col_JmenoR, col_JmenoO
	
                FROM tb_b_Zmetkovitost
                WHERE Storno = 0 AND col_Skupina = @col_Skupina ";
                // Keeps only the rows on the group's single latest date before @start, for example the
                // last record dated in December of the previous year.
                string squeryDoPolozkyBezDatumu = " AND col_Datum = (SELECT MAX(ZZ.col_Datum) FROM tb_b_Zmetkovitost AS ZZ WHERE ZZ.Storno = 0 AND ZZ.col_Skupina = @col_Skupina                 \t\t\t\t\t\t \r\n                \t\t\t\t\t\t\tAND ZZ.col_Datum < @start) ";
                // Date then machine order matters: the loop carries each machine's value from one
                // row to its next row.
                string squeryOrder = @" ORDER BY col_Datum, col_Stroj ;";
            
                // The year covers 1 January to 31 December; cboRok is a drop-down list, so its
                // text is always one of the listed years.
                DateTime From = new DateTime(int.Parse(cboRok.Text), 01, 01);
                DateTime To = new DateTime(int.Parse(cboRok.Text), 12, 31);
                // First query, into dtPolozky: only the group's rows on its latest date before 1
                // January of the chosen year, used to seed each machine's starting counter.
                ado.SetQuery = squery + squeryDoPolozkyBezDatumu + squeryOrder;
                ado.AddParameterAsDate("@start", From.ToShortDateString());
                ado.AddParameterAsDate("@end", To.ToShortDateString());
                ado.AddParameter("@col_Skupina", cbo_CisSkupiny.SelectedValue);
                ado.AddParameter("@op", op);
                DataTable dtPolozky = ado.ReturnDataTable();

                // Second query on the same ado: the same four parameters are supplied again, and
                // the base filter is limited to the chosen year. Its result, dtPolozkyBezDatumu,
                // holds the rows that are actually exported.
                ado.AddParameterAsDate("@start", From.ToShortDateString());
                ado.AddParameterAsDate("@end", To.ToShortDateString());
                ado.AddParameter("@col_Skupina", cbo_CisSkupiny.SelectedValue);
                ado.AddParameter("@op", op);
                squery += " AND col_Datum >= @start AND col_Datum<=@end ";
                ado.SetQuery = squery+ squeryOrder;
                DataTable dtPolozkyBezDatumu = ado.ReturnDataTable();

                // The template sits next to the executable. The name already ends in .xlsx, so the
                // suffix check leaves it unchanged.
                string soubor = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NOK_Zmetkovitost_OP_VZOR.xlsx");
                int nDelkaPripony = ".xlsx".Length;
                if (Ev.fce.Right(soubor, nDelkaPripony).ToLower() != ".xlsx".ToLower())
                {
                    soubor += ".xlsx";
                }

                string text = "";
                // A missing template is reported, and the in-use check runs only when the file
                // exists. Either message stops the export before the save dialog opens.
                if (!File.Exists(soubor))
                {
                    text += String.Format("Soubor {0} neexistuje, nemohu uložit šablonu!!!\r\n", soubor);
                }
                if (text == "" && Ev.fce.FileInUse(soubor))
                {
                    text += string.Format(Ev.Translate.LngM("m317", "Soubor '{0}' používá jiná aplikace a proto není přístupný!\r\nZavřete soubor v aplikaci."), soubor);
                }
                if (text != "")
                {
                    System.Windows.Forms.MessageBox.Show(text, Ev.App.AppName, MessageBoxButtons.OK);
                    return;
                }
 
                using SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.Filter = Ev.Translate.LngM("m315", "Sešit aplikace Excel (*.xlsx)|*.xlsx");
                saveFileDialog1.Title = Ev.Translate.LngF("Export do Excelu");
                // The suggested name is the date plus a fixed text, checked for uniqueness in the
                // last used folder. Only the bare name is kept, and the dialog filter supplies
                // .xlsx.
                saveFileDialog1.FileName = DateTime.Now.ToShortDateString() + " " + Ev.fce.RemoveIllegalFileNameChars("NOK_Zmetkovitost", "");
                saveFileDialog1.InitialDirectory = Ev.fce.GetLastOpenFolder();

                string zobraz = Ev.fce.GetUniqueFilename(System.IO.Path.Combine(saveFileDialog1.InitialDirectory, saveFileDialog1.FileName + ".xlsx"));
                saveFileDialog1.FileName = System.IO.Path.GetFileNameWithoutExtension(zobraz);
                // Cancelling the dialog ends the export with nothing written.
                if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                FileInfo fileInfo = new FileInfo(soubor);
                // The template is opened here, but SaveAs below writes to the chosen file, so the
                // template on disk is not overwritten.
                using (ExcelPackage excelPackage = new ExcelPackage(fileInfo))
                {
                    ExcelWorksheet worksheet = excelPackage.Workbook.Worksheets[1];
                    // Data starts in row 2; row 1 is left as the template has it.
                    int xlRowNew = 2;
                    // dicD holds only the current row's value and is rebuilt for each row. dicD1
                    // keeps, per machine number, the value carried over from that machine's
                    // previous row.
                    Dictionary<string, polH> dicD = new Dictionary<string, polH>();
                    Dictionary<string, polH> dicD1 = new Dictionary<string, polH>();
                    DateTime dt2;
                    string cislostroje;
                    polH polCislo;

                    for (int i = 0; i < dtPolozkyBezDatumu.Rows.Count; i++)
                    {
                        dt2 = DateTime.Parse(dtPolozkyBezDatumu.Rows[i]["Ke dni"].ToString());

                        cislostroje = dtPolozkyBezDatumu.Rows[i]["Číslo stroje"].ToString();
                        dicD = new Dictionary<string, polH>();
                        dicD.Add(cislostroje, LastValPoc(dtPolozkyBezDatumu,i));

                        // The first time a machine appears, dicD1 is seeded from the matching row
                        // of dtPolozky. When it has no row for the machine, the seed is 0 with an empty part
                        // number.
                        if (!dicD1.ContainsKey(cislostroje))
                        {
                            // All rows in dtPolozky share one date, so the first row with this
                            // machine number is the one used.
                            if (dtPolozky.Rows.Cast<DataRow>().All(r => r["Číslo stroje"].ToString() != cislostroje))
                            {
                                polCislo = new polH();
                                polCislo.pocet = 0;
                                polCislo.artikl = "";
                                dicD1.Add(cislostroje, polCislo);
                            }
                            else
                            {
                                for (int u = 0; u < dtPolozky.Rows.Count; u++)
                                {
                                    if (dtPolozky.Rows[u]["Číslo stroje"].ToString() == cislostroje)
                                    {
                                        dicD1.Add(cislostroje, LastValPoc(dtPolozky, u));
                                        break;
                                    }
                                }
                            }
                        }

                        // Only rows where the operator worked a shift are written, but rows of
                        // other operators still update dicD1 below.
                        if (dtPolozkyBezDatumu.Rows[i]["col_JmenoN"].ToString() == op ||
                         dtPolozkyBezDatumu.Rows[i]["col_JmenoR"].ToString() == op ||
                         dtPolozkyBezDatumu.Rows[i]["col_JmenoO"].ToString() == op)
                        {
                            // A row is written only when LastValPoc found a counter with a
                            // non-empty part number; otherwise it uses no sheet row.
                            if (Ev.fce.NullSafeToString(dicD[cislostroje].artikl) != "")
                            {
                                for (int ii = 0; ii <= 7; ii++)
                                {
                                    // The template cell's number format decides the type. A format
                                    // containing "m" such as "d.m.yyyy" gets a date, and only when
                                    // the value parses. A format containing "#" such as "#,##0"
                                    // gets a number via IsDouble2. Any other format gets text. "m"
                                    // is tested first, so a format containing both counts as a
                                    // date.
                                    string format = worksheet.Cells[xlRowNew, ii+1].Style.Numberformat.Format;

                                    if (format.Contains("m")) 
                                    {
                                        if (Ev.fce.IsDate(dtPolozkyBezDatumu.Rows[i][ii].ToString()))
                                        {
                                            worksheet.Cells[xlRowNew, ii + 1].Value = DateTime.Parse(dtPolozkyBezDatumu.Rows[i][ii].ToString());
                                        }
                                    }
                                    else if (format.Contains("#")) 
                                    {
                                        worksheet.Cells[xlRowNew, ii + 1].Value = Ev.fce.IsDouble2(dtPolozkyBezDatumu.Rows[i][ii].ToString());
                                    }
                                    else
                                    {
                                        worksheet.Cells[xlRowNew, ii + 1].Value = dtPolozkyBezDatumu.Rows[i][ii].ToString();
                                    }
                                }

                                // Column 9 is the counter the operator's shift started from: the
                                // earlier shift's counter on the same row, or the machine's
                                // carried value.
                                string cisloDily = "";
                                // An N-shift operator starts from the carried value: the previous
                                // row of this machine, or the seed from before the year.
                                if(dtPolozkyBezDatumu.Rows[i]["col_JmenoN"].ToString() == op)
                                {
                                    worksheet.Cells[xlRowNew, 9].Value = dicD1[cislostroje].pocet;
                                    cisloDily = dicD1[cislostroje].artikl;
                                }
                                else if (dtPolozkyBezDatumu.Rows[i]["col_JmenoR"].ToString() == op &&
                                    dtPolozkyBezDatumu.Rows[i]["col_N_Poc"].ToString() != "")
                                {
                                    // An R-shift operator starts from this row's N counter when it
                                    // is filled; for example, N_Poc 1200 gives 1200.
                                    worksheet.Cells[xlRowNew, 9].Value = Ev.fce.IsDouble2(dtPolozkyBezDatumu.Rows[i]["col_N_Poc"].ToString());
                                    cisloDily = dtPolozkyBezDatumu.Rows[i]["col_CisloDN"].ToString();
                                }
                                else if (dtPolozkyBezDatumu.Rows[i]["col_JmenoO"].ToString() == op &&
                                    dtPolozkyBezDatumu.Rows[i]["col_R_Poc"].ToString() != "")
                                {
                                    // An O-shift operator starts from this row's R counter when it
                                    // is filled.
                                    worksheet.Cells[xlRowNew, 9].Value = Ev.fce.IsDouble2(dtPolozkyBezDatumu.Rows[i]["col_R_Poc"].ToString());
                                    cisloDily = dtPolozkyBezDatumu.Rows[i]["col_CisloDR"].ToString();
                                }
                                else if (dtPolozkyBezDatumu.Rows[i]["col_JmenoO"].ToString() == op && 
                                    dtPolozkyBezDatumu.Rows[i]["col_N_Poc"].ToString() != "")
                                {
                                    // If R is empty, an O-shift operator starts from this row's N
                                    // counter instead.
                                    worksheet.Cells[xlRowNew, 9].Value = Ev.fce.IsDouble2(dtPolozkyBezDatumu.Rows[i]["col_N_Poc"].ToString());
                                    cisloDily = dtPolozkyBezDatumu.Rows[i]["col_CisloDN"].ToString();
                                }
                                else
                                {
                                    // With no earlier shift counter on this row, the carried value
                                    // is used.
                                    worksheet.Cells[xlRowNew, 9].Value = dicD1[cislostroje].pocet;
                                    cisloDily = dicD1[cislostroje].artikl;
                                }

                                // A starting counter taken for a different part than the
                                // operator's own part (the Artikl column) is replaced by 0. For
                                // example, start 1200 on part A1 while the operator ran B2 gives
                                // 0.
                                if (cisloDily != dtPolozkyBezDatumu.Rows[i]["Artikl"].ToString())
                                {
                                    worksheet.Cells[xlRowNew, 9].Value = 0;
                                }


                                // Row 2 keeps the template's column 10 formula. Each later row
                                // first copies the style of the row above, without its formula,
                                // and then takes that row's R1C1 formula, so relative references
                                // point at the new row.
                                if (xlRowNew > 2)
                                {
                                    //kopije předchozí řádek
                                    worksheet.Cells[xlRowNew - 1, 10].Copy(worksheet.Cells[xlRowNew, 10], ExcelRangeCopyOptionFlags.ExcludeFormulas);
                                    //vložím vzoreček
                                    worksheet.Cells[xlRowNew, 10].FormulaR1C1 = worksheet.Cells[xlRowNew - 1, 10].FormulaR1C1;
                                }

                                xlRowNew++;
                            }
                        }
                        // dicD has a single entry, keyed by this row's machine number. The carried
                        // value is overwritten only when this row has a counter above 0, so rows
                        // without counters keep the older value.
                        if (dicD1.ContainsKey(dicD.ElementAt(0).Key) == false)
                        {
                            dicD1.Add(dicD.ElementAt(0).Key, dicD.ElementAt(0).Value);
                        }
                        else if(dicD[cislostroje].pocet > 0)
                        {
                            // The dicD1 entry is changed in place through the indexer, which
                            // compiles only because polH is a reference type.
                            dicD1[cislostroje].artikl = dicD[cislostroje].artikl;
                            dicD1[cislostroje].datum = dicD[cislostroje].datum;
                            dicD1[cislostroje].pocet = dicD[cislostroje].pocet;
                        }
                    }

                    // The filled template is written to the chosen file, and its folder is stored
                    // for the next dialog's starting folder.
                    soubor = saveFileDialog1.FileName;
                    FileInfo excelFile = new FileInfo(soubor);
                    excelPackage.SaveAs(excelFile);
                    Ev.fce.SaveLastOpenFolder(System.IO.Path.GetDirectoryName(soubor));

                    // The title shows the time taken since dtStart, and Yes opens the saved file.
                    System.Windows.Forms.DialogResult odpoved = System.Windows.Forms.MessageBox.Show("Exportováno do souboru\r\n" + soubor + "\r\nOtevřít tento soubor?",
                        Ev.App.AppName + " (" + Ev.fce.dobaTrvani(dtStart) + ")", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);

                    if (odpoved == System.Windows.Forms.DialogResult.Yes)
                    {
                        System.Diagnostics.Process.Start(soubor);
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures in the queries, date or number parsing, or the workbook end here. The
                // validation and the early returns are outside this block.
                new Ev.ErrToLog(ex);
            }

        }

        /// <summary>
        /// Returns the counter of the latest filled shift on a row, checked in the order O, then R,
        /// then N, together with that shift's part number and the row's date. For example, O empty,
        /// R "1500" and N "1200" give 1500 with col_CisloDR.
        /// </summary>
        private polH LastValPoc(DataTable dt, int row)
        {
            polH polCislo = new polH();
            if (dt.Rows[row]["col_O_Poc"].ToString() != "")
            {
                polCislo.artikl = dt.Rows[row]["col_CisloDO"].ToString();
                polCislo.datum = DateTime.Parse(dt.Rows[row]["Ke dni"].ToString());
                polCislo.pocet = Ev.fce.IsDouble2(dt.Rows[row]["col_O_Poc"].ToString());
                return polCislo;
            }
            else if (dt.Rows[row]["col_R_Poc"].ToString() != "")
            {
                polCislo.artikl = dt.Rows[row]["col_CisloDR"].ToString();
                polCislo.datum = DateTime.Parse(dt.Rows[row]["Ke dni"].ToString());
                polCislo.pocet = Ev.fce.IsDouble2(dt.Rows[row]["col_R_Poc"].ToString());
                return polCislo;
            }
            else if (dt.Rows[row]["col_N_Poc"].ToString() != "")
            {
                polCislo.artikl = dt.Rows[row]["col_CisloDN"].ToString();
                polCislo.datum = DateTime.Parse(dt.Rows[row]["Ke dni"].ToString());
                polCislo.pocet = Ev.fce.IsDouble2(dt.Rows[row]["col_N_Poc"].ToString());
                return polCislo;
            }
            // When all three counters are empty, pocet is 0 and artikl and datum keep polH's
            // defaults. A count of 0 means this row does not overwrite the machine's carried value
            // in dicD1.
            polCislo.pocet = 0;
            return polCislo;
        }
    }
}
