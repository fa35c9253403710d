/*
 * Exports one year of scrap-rate records for a chosen group into an Excel workbook built from a
 * template file in the application folder. The Load handler fills the group and year lists. The
 * export handler checks the template and asks for a target path. It runs two SQLite queries: the
 * records of the chosen year, and the records of the last day before that year. It then writes one
 * worksheet per week number, copied from the template sheet, with a ten-row block per machine and
 * a row per weekday. A per-machine dictionary carries the last known part and count from row to
 * row, so that empty part numbers and carried-over counts can be filled in. CheckName turns
 * template named ranges into cell addresses, LastValPoc picks a row's latest shift count, and
 * CopyWS clones the template sheet.
 */
using Ev;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OwnForm
{
    public partial class frmZensaren_ExportZmetkovitost : Form
    {
        public frmZensaren_ExportZmetkovitost()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the group list from non-cancelled groups plus a placeholder row (Id -1, empty
        /// text), which the export treats as no choice. Fills the year list from 2022 up to the
        /// current year.
        /// </summary>
        private void frmZensaren_ExportZmetkovitost_Load(object sender, EventArgs e)
        {
            AdoSQLite ado = new AdoSQLite();
            // Storno = 0 drops cancelled groups. The outer SELECT lets ORDER BY sort the whole
            // union, placeholder included, with the MYSEQUENCE collation, which SQLite must know
            // on this connection or the query fails.
            ado.SetQuery = @"SELECT * FROM (
                    SELECT -1 AS Id, '' AS Sloupec 
                        UNION ALL  
                    SELECT Id, col_Skupina AS Sloupec FROM tb_b_Skupiny WHERE Storno = 0)
                        ORDER BY Sloupec COLLATE MYSEQUENCE; ";
            DataTable dt_sk = ado.ReturnDataTable();
            // Ordinal of column 1, Sloupec, the text shown in the list.
            Naseptavac.VlozNaseptavac(cbo_CisSkupiny, dt_sk, dt_sk.Columns[1].Ordinal);
            cbo_CisSkupiny.ValueMember = "Id";
            cbo_CisSkupiny.DisplayMember = "Sloupec";
            
            int iYear = 2022;
            int iYearNow = DateTime.Today.Year;          
            for (int i = iYear; i <= iYearNow; i++)
            {
               cboRok.Items.Add(i.ToString());
            }

            // Selects the current year, the last item added. If the clock were before 2022 the
            // list would be empty, and index -1 leaves nothing selected.
            cboRok.SelectedIndex = cboRok.Items.Count - 1;
        }

        private void btnExportExcel_Click(object sender, EventArgs e)
        {
            // SelectedValue is null when nothing is chosen, and "-1" is the placeholder row from
            // Load. In either case the error icon marks the combo and no export runs.
            if (cbo_CisSkupiny.SelectedValue == null || cbo_CisSkupiny.SelectedValue.NullSafeToString() == "-1")
            {
                errorProvider1.SetError(cbo_CisSkupiny, "Vyberte číslo skupiny!!!");
                return;
            }
            try
            {
                AdoSQLite ado2 = new AdoSQLite();
                // The template is looked up in the application's base directory, not the working
                // directory, so it must ship next to the executable.
                string sFileVzor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NOK_Zmetkovitost_VZOR.xlsx");                
                int pocetZnaku = ".xlsx".Length;
                if (sFileVzor.Right(pocetZnaku).ToLower() != ".xlsx".ToLower())
                {
                    // nema koncovku .xlsx -> doplneni
                    sFileVzor = sFileVzor + ".xlsx";
                }

                string txtZprava = "";
                if (!File.Exists(sFileVzor)) { txtZprava += string.Format("Soubor {0} neexistuje, nemohu uložit šablonu!!!\r\n", sFileVzor); }
                // The in-use check runs only when the file exists, so at most one of the two
                // messages is built.
                if (txtZprava == "" && fce.FileInUse(sFileVzor)) { txtZprava += string.Format(Translate.LngM("m317", "Soubor '{0}' používá jiná aplikace a proto není přístupný!" + Environment.NewLine + "Zavřete soubor v aplikaci."), sFileVzor); }
                if (txtZprava != "")
                {
                    MessageBox.Show(txtZprava, App.AppName, MessageBoxButtons.OK);
                    return;
                }

                using SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = Translate.LngM("m315", "Sešit aplikace Excel (*.xlsx)|*.xlsx");
                dialog.Title = Translate.LngF("Export do Excelu");
                // The suggested name is the short date in the current culture plus a fixed base
                // name. Only the base name goes through RemoveIllegalFileNameChars.
                dialog.FileName = DateTime.Now.ToShortDateString() + " " + fce.RemoveIllegalFileNameChars("NOK_Zmetkovitost", ""); // nazev souboru
                dialog.InitialDirectory = fce.GetLastOpenFolder();
                // The suggestion is built in the last used folder, and the name GetUniqueFilename
                // returns for it, without extension, becomes the dialog's proposed name.
                string file1 = fce.GetUniqueFilename(Path.Combine(dialog.InitialDirectory, dialog.FileName + ".xlsx"));
                dialog.FileName = Path.GetFileNameWithoutExtension(file1); // vlozit jako navrzeny nazev souboru
                
                // On cancel nothing is written and the template stays untouched.
                if (dialog.ShowDialog() != DialogResult.OK) { return; }

                // Selects each non-cancelled record of the group that has at least one of the
                // three counts. Subqueries turn the group, machine and part ids into their text,
                // and GROUP_CONCAT joins the names of the up to three workers per shift into one
                // string.
                string query_s1 = @"SELECT Id
	                    ,(
		                    SELECT pom0.col_Skupina
		                    FROM tb_b_Skupiny AS pom0
		                    WHERE pom0.Id = tb_b_Zmetkovitost.col_Skupina
		                    ) AS col_Skupina
                         
	                    ,tb_b_Zmetkovitost.col_Datum 
	                    ,(
		                    SELECT pom2.col_Stroj
		                    FROM tb_b_Stroje AS pom2
		                    WHERE pom2.Id = tb_b_Zmetkovitost.col_Stroj
		                    ) AS col_Stroj
	                    ,(
		                    (
			                    SELECT GROUP_CONCAT(tb_b_Pracovnici2.col_Jmeno)
			                    FROM tb_b_Pracovnici2
			                    WHERE tb_b_Pracovnici2.Id IN (
					                    tb_b_Zmetkovitost.col_JmenoN
					                    ,tb_b_Zmetkovitost.col_JmenoNO1
					                    ,tb_b_Zmetkovitost.col_JmenoNO2
					                    )
			                    )
		                    ) AS [JmenaN]
	                    ,(
		                    SELECT pom4.col_CisloD
		                    FROM tb_b_Dily AS pom4
		                    WHERE pom4.Id = tb_b_Zmetkovitost.col_CisloDN
		                    ) AS col_CisloDN
	                    ,tb_b_Zmetkovitost.col_N_Poc 
	                    ,tb_b_Zmetkovitost.col_N_OK 
	                    ,tb_b_Zmetkovitost.col_NormaN 
	                    ,(
		                    (
			                    SELECT GROUP_CONCAT(tb_b_Pracovnici2.col_Jmeno)
			                    FROM tb_b_Pracovnici2
			                    WHERE tb_b_Pracovnici2.Id IN (
					                    tb_b_Zmetkovitost.col_JmenoR
					                    ,tb_b_Zmetkovitost.col_JmenoRO1
					                    ,tb_b_Zmetkovitost.col_JmenoRO2
					                    )
			                    )
		                    ) AS [JmenaR]
	                    ,(
		                    SELECT pom9.col_CisloD
		                    FROM tb_b_Dily AS pom9
		                    WHERE pom9.Id = tb_b_Zmetkovitost.col_CisloDR
		                    ) AS col_CisloDR
	                    ,tb_b_Zmetkovitost.col_R_Poc
	                    ,tb_b_Zmetkovitost.col_R_OK 
	                    ,tb_b_Zmetkovitost.col_NormaR 
	                    ,(
		                    (
			                    SELECT GROUP_CONCAT(tb_b_Pracovnici2.col_Jmeno)
			                    FROM tb_b_Pracovnici2
			                    WHERE tb_b_Pracovnici2.Id IN (
					                    tb_b_Zmetkovitost.col_JmenoO
					                    ,tb_b_Zmetkovitost.col_JmenoOO1
					                    ,tb_b_Zmetkovitost.col_JmenoOO2
					                    )
			                    )
		                    ) AS [JmenaO]
	                    ,(
		                    SELECT pom14.col_CisloD
		                    FROM tb_b_Dily AS pom14
		                    WHERE pom14.Id = tb_b_Zmetkovitost.col_CisloDO
		                    ) AS col_CisloDO
	                    ,tb_b_Zmetkovitost.col_O_Poc 
	                    ,tb_b_Zmetkovitost.col_O_OK 
	                    ,tb_b_Zmetkovitost.col_NormaN, tb_b_Zmetkovitost.col_NormaR, tb_b_Zmetkovitost.col_NormaO 
	
                    FROM tb_b_Zmetkovitost
                    WHERE Storno = 0 AND col_Skupina = @col_Skupina AND (col_N_Poc IS NOT NULL OR col_R_Poc IS NOT NULL OR col_O_Poc IS NOT NULL)";

                // Limits the rows to the single latest date before @start on which the group had a
                // counted record. This yields the state just before the chosen year begins.
                string sub_query_info = @" AND col_Datum = (SELECT MAX(ZZ.col_Datum) FROM tb_b_Zmetkovitost AS ZZ WHERE ZZ.Storno = 0 AND ZZ.col_Skupina = @col_Skupina 
                						AND (col_N_Poc IS NOT NULL OR col_R_Poc IS NOT NULL OR col_O_Poc IS NOT NULL)
                							AND ZZ.col_Datum < @start) ";

                // Rows come out ordered by date and then machine. The loop below depends on this:
                // it starts a new sheet when the week number changes between consecutive rows.
                string order_q = " ORDER BY col_Datum, col_Stroj ;";
                // For year 2024 this gives 1 Jan 2024 to 31 Dec 2024, both days included by the
                // filter at 334.
                DateTime start = new DateTime(int.Parse( cboRok.Text), 1, 1);
                DateTime end = new DateTime(int.Parse(cboRok.Text), 12, 31);
                

                // select to compare last val
                ado2.SetQuery = query_s1 + sub_query_info + order_q;
                ado2.AddParameterAsDate("@start", start.ToShortDateString());
                ado2.AddParameterAsDate("@end", end.ToShortDateString());
                ado2.AddParameter("@col_Skupina", cbo_CisSkupiny.SelectedValue, false, false);
                // Holds the records of the last day before the year. They seed the last known part
                // and count for each machine.
                DataTable dt2_lastVal = ado2.ReturnDataTable();

                // These bind @start, @end and @col_Skupina for the year query run at 336. The
                // query text set here is replaced at 335 before anything executes.
                ado2.SetQuery = query_s1 + sub_query_info + order_q;
                ado2.AddParameterAsDate("@start", start.ToShortDateString());
                ado2.AddParameterAsDate("@end", end.ToShortDateString());
                ado2.AddParameter("@col_Skupina", cbo_CisSkupiny.SelectedValue, false, false);

                // data za zvoleny rok
                query_s1 += " AND col_Datum >= @start AND col_Datum<=@end ";
                ado2.SetQuery = query_s1 + order_q;
                // The rows of the chosen year that fill the weekly sheets.
                DataTable dt2 = ado2.ReturnDataTable();

                //open xls file
                FileInfo fileInfo = new FileInfo(sFileVzor);
                // The package is opened on the template but only written out by SaveAs at 570, so
                // the template file on disk is never changed.
                using (var excelPackage = new ExcelPackage(fileInfo))
                {
                    // The sheet at index 1 serves as the source of the machine block copied at 392
                    // and is hidden before saving.
                    ExcelWorksheet excelWorksheet = excelPackage.Workbook.Worksheets[1];
                    ExcelWorksheet wsTyden = null;
                    
                    // Each named range is resolved once to a bare address such as "$C$3". The same
                    // addresses are then used on every copied week sheet, so all copies share the
                    // template layout.
                    string rn_Skupina = CheckName(excelPackage.Workbook, excelWorksheet, "rn_Skupina");
                    string rn_Stroj = CheckName(excelPackage.Workbook, excelWorksheet, "rn_Stroj");
                    string rn_Den = CheckName(excelPackage.Workbook, excelWorksheet, "rn_Den");
                    string rn_JmenoN = CheckName(excelPackage.Workbook, excelWorksheet, "rn_JmenoN");
                    string rn_JmenoR = CheckName(excelPackage.Workbook, excelWorksheet, "rn_JmenoR");
                    string rn_JmenoO = CheckName(excelPackage.Workbook, excelWorksheet, "rn_JmenoO");
                    string rn_DenniCil = CheckName(excelPackage.Workbook, excelWorksheet, "rn_DenniCil");
                    // -1 matches no week number, so the first row always creates a sheet.
                    int lastWeek = -1;
                    // Row of the machine-name cell in the first block. Offsets for later machine
                    // blocks are measured from this row.
                    int rowTab = excelWorksheet.Cells[rn_Stroj].Start.Row;
                    int colCisD = excelWorksheet.Cells[rn_DenniCil].Start.Column;
                    List<string> lstNextStroj = new List<string>();

                    // dcLastVal holds only the current row's own latest count. dcLastVal2 keeps,
                    // per machine, the last known state across the whole loop.
                    Dictionary<string, polH> dcLastVal = new Dictionary<string, polH>();
                    Dictionary<string, polH> dcLastVal2 = new Dictionary<string, polH>();
                    
                    for (int i = 0; i < dt2.Rows.Count; i++)
                    {
                        DateTime dt = DateTime.Parse(dt2.Rows[i]["col_Datum"].ToString());
                        string col_Stroj = dt2.Rows[i]["col_Stroj"].ToString();
                        // Sheets are keyed on the week number from GetWeekNumber. A new sheet
                        // starts whenever it differs from the previous row's week.
                        int tydenPart1 = Ev.fce.GetWeekNumber(dt);
                        int tydenPart2 = Ev.fce.GetWeekNumber2(dt);

                        int iRowStrana = 0;
                        dcLastVal = new Dictionary<string, polH>();
                        // The current row's latest count (O before R before N) is kept here. It is
                        // merged into dcLastVal2 only after the row is written, so each row is
                        // compared with the state before it.
                        dcLastVal.Add(col_Stroj, LastValPoc(dt2, i));
                        if (tydenPart1 != lastWeek)
                        {
                            iRowStrana++;
                            lastWeek = tydenPart1;
                            int tyden = lastWeek;


                            lstNextStroj = new List<string>();
                            // A fresh copy of the "VZOR" sheet, named for example "W12", becomes
                            // the target. The machine list is reset, so machine blocks are
                            // numbered per sheet.
                            wsTyden = CopyWS(excelPackage.Workbook, "VZOR", "W" + tyden.ToString());
                            wsTyden.Cells[rn_Stroj].Value = col_Stroj;
                            lstNextStroj.Add(col_Stroj);
                            wsTyden.Cells[rn_JmenoN].Value = dt2.Rows[i]["JmenaN"].ToString();
                            wsTyden.Cells[rn_JmenoR].Value = dt2.Rows[i]["JmenaR"].ToString();
                            wsTyden.Cells[rn_JmenoO].Value = dt2.Rows[i]["JmenaO"].ToString();
                            // Appends the group text to whatever label the template cell already
                            // holds.
                            wsTyden.Cells[rn_Skupina].Value = wsTyden.Cells[rn_Skupina].Value.NullSafeToString() + " " + cbo_CisSkupiny.Text;
                        }

                        // A machine not yet seen in this week gets its own block appended below
                        // the sheet's used range.
                        if (!lstNextStroj.Contains(col_Stroj))
                        {
                            // If the used range ends at row 12, the block lands on B13:Y22, ten
                            // rows copied from the template's B3:Y12.
                            int iRadekNasledujici = wsTyden.Dimension.End.Row + 1;
                            int posledniSloupec = wsTyden.Dimension.End.Column;
                            string writeIn = "B" + iRadekNasledujici + ":" + "Y" + (iRadekNasledujici + 9);                            
                            excelWorksheet.Cells["B3:Y12"].Copy(wsTyden.Cells[writeIn]);
                            wsTyden.Cells["B" + iRadekNasledujici].Value = col_Stroj; // stroj
                            // The worker-name cells keep their template position inside the block.
                            // With rowTab 3 and a new block at row 13 they are offset by 10 rows.
                            wsTyden.Cells[rn_JmenoN].Offset(iRadekNasledujici - rowTab, 0).Value =  dt2.Rows[i]["JmenaN"].ToString();
                            wsTyden.Cells[rn_JmenoR].Offset(iRadekNasledujici - rowTab, 0).Value = dt2.Rows[i]["JmenaR"].ToString();
                            wsTyden.Cells[rn_JmenoO].Offset(iRadekNasledujici - rowTab, 0).Value = dt2.Rows[i]["JmenaO"].ToString();
                            lstNextStroj.Add(col_Stroj);
                        }


                        // nacti posledni hodnotu
                        if (!dcLastVal2.ContainsKey(col_Stroj))
                        {
                            // On a machine's first appearance, its starting state comes from the
                            // first pre-year row for that machine. If there is none, it starts
                            // with count 0 and an empty part.
                            if (dt2_lastVal.Rows.Cast<DataRow>().All(r => r["col_Stroj"].ToString() != col_Stroj))
                            {
                                polH polHRowLast = new polH();
                                polHRowLast.pocet = 0;
                                polHRowLast.artikl = "";
                                dcLastVal2.Add(col_Stroj, polHRowLast);
                            }
                            else
                            {
                                for (int ii = 0; ii < dt2_lastVal.Rows.Count; ii++)
                                {
                                    if (dt2_lastVal.Rows[ii]["col_Stroj"].ToString() == col_Stroj)
                                    {
                                        dcLastVal2.Add(col_Stroj, LastValPoc(dt2_lastVal, ii));
                                        break;
                                    }
                                }
                            }
                        }
                        //~ konec načtení

                        int radekStroje = (lstNextStroj.IndexOf(col_Stroj) * 10) + 3;
                        
                        // radekStroje is the block's first row: machine index times 10 plus 3,
                        // giving 3, 13, 23. This matches the copied blocks only while each block
                        // spans exactly ten rows from row 3. The day row is radekStroje + 2 +
                        // DayOfWeek, so Monday of the second machine is 13 + 2 + 1 = 16 and Sunday
                        // sits one row above Monday.
                        int dayOfWeek = (int)dt.DayOfWeek; // 1 = pondeli ... 0 = nedele
                        // Although named as a row, this is a column index: 3 is column C. The
                        // offsets below reach C, D, E, F, I, J, K, L, O, P, Q, R and V.
                        int iRadekKontrolniData = 3;
                        
                        // kontrola dilu
                        // - propsat posledni znamy dil do prazdnych poli
                        if (dcLastVal2[col_Stroj].artikl != "" &&  dt2.Rows[i]["col_CisloDN"].ToString().Length == 0
                            && dt2.Rows[i]["col_CisloDR"].ToString().Length == 0 && dt2.Rows[i]["col_CisloDO"].ToString().Length == 0)
                        {
                            // všechny 3 hledané jsou prázdné - propsat pozslední známý artikl do prázdných polí
                            dt2.Rows[i]["col_CisloDN"] = dcLastVal2[col_Stroj].artikl;
                            dt2.Rows[i]["col_CisloDR"] = dcLastVal2[col_Stroj].artikl;
                            dt2.Rows[i]["col_CisloDO"] = dcLastVal2[col_Stroj].artikl;
                        }
                        else if (dcLastVal2[col_Stroj].artikl != "" && dt2.Rows[i]["col_CisloDN"].ToString().Length == 0
                            && dt2.Rows[i]["col_CisloDR"].ToString().Length == 0)
                        {
                            // 2 hledané jsou prázdné - propsat pozslední známý artikl do prázdných polí
                            dt2.Rows[i]["col_CisloDN"] = dcLastVal2[col_Stroj].artikl;
                            dt2.Rows[i]["col_CisloDR"] = dcLastVal2[col_Stroj].artikl;
                        }

                        // When a last known part exists, an empty N part is always filled with it.
                        // R is filled only if N was also empty, and O only if all three were
                        // empty. For N empty, R "A" and O empty, just N gets the last part. The
                        // changes touch only the in-memory DataTable.
                        if (dcLastVal2[col_Stroj].artikl != "" && dt2.Rows[i]["col_CisloDN"].ToString().Length == 0)
                        {
                            // 1 hledany je prázdny - propsat pozslední známý artikl do prázdných polí
                            dt2.Rows[i]["col_CisloDN"] = dcLastVal2[col_Stroj].artikl;
                        }


                        // ukladani
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData].Value = dt2.Rows[i]["col_CisloDN"].ToString();
                        // Column C receives the N part and column D the N count.
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 1].Value = dt2.Rows[i]["col_N_Poc"].ToString().IsDouble2(0);
                        
                        string s_lastN = "";
                        s_lastN = dcLastVal2[col_Stroj].artikl;
                        // Column E carries the last known count forward, but is reset to 0 when
                        // the day's N part is set and differs from the last known part.
                        if (s_lastN != dt2.Rows[i]["col_CisloDN"].ToString() && dt2.Rows[i]["col_CisloDN"].ToString().Length > 0)
                        {
                            // v prislusny den je jiny dil N -> vynuluje se pocet
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 2].Value = 0;
                        }
                        else
                        {
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 2].Value = dcLastVal2[col_Stroj].pocet; // N_počet
                        }

                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 3].Value = dt2.Rows[i]["col_N_OK"].ToString().IsDouble2(0);
                        
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 6].Value = dt2.Rows[i]["col_CisloDR"].ToString();                        
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 7].Value = dt2.Rows[i]["col_R_Poc"].ToString().IsDouble2(0);

                        // Column K: when the R and N parts differ the value is 0. When they match,
                        // it takes the last known count while column D is 0 and that count is
                        // positive, and otherwise copies the day's N count from column D.
                        if (dt2.Rows[i]["col_CisloDR"].ToString() != dt2.Rows[i]["col_CisloDN"].ToString()) 
                        {
                            // ruzne dily
                            if (dt2.Rows[i]["col_CisloDN"].ToString().Length == 0 && dt2.Rows[i]["col_CisloDR"].ToString().Length == 0)
                            {
                                wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 8].Value = dcLastVal2[col_Stroj].pocet;
                            }
                            else
                            {
                                wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 8].Value = 0;
                            }
                        }
                        else if (wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 1].Value.IsInteger2(0) == 0 && dcLastVal2[col_Stroj].pocet > 0) // dokud je 0 v N kontr - R je == N_kontr
                        {
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 8].Value = dcLastVal2[col_Stroj].pocet;
                        } 
                        else 
                        {
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 8].Value = wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 1].Value;
                        }
                        
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 9].Value = dt2.Rows[i]["col_R_OK"].ToString().IsDouble2(0);

                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 12].Value = dt2.Rows[i]["col_CisloDO"].ToString();                        
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 13].Value = dt2.Rows[i]["col_O_Poc"].ToString().IsDouble2(0);

                        // Column Q follows the same pattern one shift later: 0 for differing O and
                        // R parts, else the last known count while column J is 0 and that count is
                        // positive, else column J.
                        if (dt2.Rows[i]["col_CisloDO"].ToString() != dt2.Rows[i]["col_CisloDR"].ToString())
                        {
                            // ruzne dily
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 14].Value = 0;
                        }
                        else if (wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 7].Value.IsInteger2(0) == 0 && dcLastVal2[col_Stroj].pocet > 0) // dokud je 0 v R kontr - O == R_kontr
                        {
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 14].Value = dcLastVal2[col_Stroj].pocet;
                        }
                        else
                        {
                            wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 14].Value = wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 7].Value;
                        }

                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 15].Value = dt2.Rows[i]["col_O_OK"].ToString().IsDouble2(0);

                        

                        
                        // Scrapový čas - stanoví se pro každý stroj a den zvlášť
                        double dScrapCas = 0;
                        double dPom1 = 0;
                        // Each shift's norm counts toward the day's scrap time only if its OK
                        // value (columns F, L, R) is above 0. With OK values 5, 0, 2 and norms
                        // 1.5, 2, 0.5 the total is 2.0.
                        dPom1 = wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 3].Value.IsDouble2(0);
                        if (dPom1 > 0)
                        {
                            dScrapCas += dt2.Rows[i]["col_NormaN"].ToString().IsDouble2(0);                            
                        }

                        dPom1 = wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 9].Value.IsDouble2(0);
                        if (dPom1 > 0)
                        {
                            dScrapCas += dt2.Rows[i]["col_NormaR"].ToString().IsDouble2(0);                            
                        }

                        dPom1 = wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 15].Value.IsDouble2(0);
                        if (dPom1 > 0)
                        {
                            dScrapCas += dt2.Rows[i]["col_NormaO"].ToString().IsDouble2(0);
                        }

                        // The summed scrap time goes to column V (3 + 19 = 22).
                        wsTyden.Cells[radekStroje + 2 + dayOfWeek, iRadekKontrolniData + 19].Value = dScrapCas;

                        // aktualizace dcLastVal2 -> statická hodnota posledního ZNÁMÉHO stavu dostupnosti
                        if (!dcLastVal2.ContainsKey(dcLastVal.ElementAt(0).Key))
                        {
                            dcLastVal2.Add(dcLastVal.ElementAt(0).Key, dcLastVal.ElementAt(0).Value);
                        }
                        else
                        {
                            // The stored state is overwritten in place only when this row has a
                            // positive count. Rows with a zero or empty count leave the last known
                            // part and count unchanged for the next row of the machine.
                            if (dcLastVal[col_Stroj].pocet > 0)
                            {
                                dcLastVal2[col_Stroj].artikl = dcLastVal[col_Stroj].artikl;
                                dcLastVal2[col_Stroj].datum = dcLastVal[col_Stroj].datum;
                                dcLastVal2[col_Stroj].pocet = dcLastVal[col_Stroj].pocet;
                            }
                        }
                    }

                    // aktivování prvního listu jako aktuální
                    excelPackage.Workbook.Worksheets[2].Select("A1");

                    // skryti listu - záložka vzor
                    excelWorksheet.Hidden = eWorkSheetHidden.Hidden;                    

                    // save as
                    file1 = dialog.FileName;
                    //Save
                    FileInfo fi = new FileInfo(file1);
                    // After ShowDialog, dialog.FileName holds the full chosen path, so the
                    // workbook is written there.
                    excelPackage.SaveAs(fi);
                    
                    fce.SaveLastOpenFolder(Path.GetDirectoryName(file1));
                    DialogResult messageResult = MessageBox.Show(string.Format(Translate.LngM("m318", "Uloženo do souboru" + Environment.NewLine + "{0}" + Environment.NewLine + "Otevřít tento soubor?"), file1), App.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // Opens the saved file with the program registered for .xlsx when the user
                    // answers Yes.
                    if(messageResult == DialogResult.Yes) { Process.Start(file1); }
                    
                }
            }
            catch (Exception ex)
            {
                // Any failure during the export, including a missing named range or an unparsable
                // date, is handed to ErrToLog together with the form name.
                new ErrToLog("frmZensaren_ExportZmetkovitost", ex, true, App.AppName);
            }            
        }

        /// <summary>
        /// Picks the latest counted shift of a row: O if its count is non-empty, else R, else N. It
        /// returns that shift's part, the row date and the count. A database NULL reads as "" here,
        /// so a NULL count is skipped; if all three are empty, only the count is set, to 0.
        /// </summary>
        private polH LastValPoc(DataTable dt, int row)
        {
            polH polozka = new polH();
            // O has priority             
            if (dt.Rows[row]["col_O_Poc"].ToString() != "")
            {
                polozka.artikl = dt.Rows[row]["col_CisloDO"].ToString();
                polozka.datum = DateTime.Parse(dt.Rows[row]["col_Datum"].ToString());
                polozka.pocet = dt.Rows[row]["col_O_Poc"].ToString().IsDouble2(0);                
                return polozka;
            }
            if (dt.Rows[row]["col_R_Poc"].ToString() != "")
            {
                polozka.artikl = dt.Rows[row]["col_CisloDR"].ToString();
                polozka.datum = DateTime.Parse(dt.Rows[row]["col_Datum"].ToString());
                polozka.pocet = dt.Rows[row]["col_R_Poc"].ToString().IsDouble2(0);                
                return polozka;
            }
            if (dt.Rows[row]["col_N_Poc"].ToString() != "")
            {
                polozka.artikl = dt.Rows[row]["col_CisloDN"].ToString();
                polozka.datum = DateTime.Parse(dt.Rows[row]["col_Datum"].ToString());
                polozka.pocet = dt.Rows[row]["col_N_Poc"].ToString().IsDouble2(0);                
                return polozka;
            }
            polozka.pocet = 0;
            return polozka;
        }

        /// <summary>
        /// Clones the named sheet under a new name inside the same workbook and returns the clone
        /// for filling.
        /// </summary>
        public ExcelWorksheet CopyWS(ExcelWorkbook workbook, string existingWorksheetName, string newWorksheetName)
        {
            ExcelWorksheet ws = workbook.Worksheets.Copy(existingWorksheetName, newWorksheetName);
            return ws;
        }        

        /// <summary>
        /// Looks up a named range at worksheet scope first. Workbook scope is tried only when the
        /// worksheet lookup throws, not when it returns null.
        /// </summary>
        private string CheckName(ExcelWorkbook wb, ExcelWorksheet ws, string nameRange)
        {
            // this method was created for checking existing named range of excel, because
            // program was causing an error if name of the chosen named range wasn't found
            string lngName = "";
            try
            {
                if(ws.Names[nameRange] != null)
                {
                    lngName = ws.Names[nameRange].Address.ToString() ;
                    // Drops the sheet prefix, so "VZOR!$C$3" becomes "$C$3". With no '!', IndexOf
                    // gives -1 and the whole address is kept.
                    lngName = lngName.Substring(lngName.IndexOf('!') + 1);                    
                }
            }
            catch
            {
                try
                {
                    if(wb.Names[nameRange] != null)
                    {
                        lngName = wb.Names[nameRange].Address.ToString() ;
                        lngName = lngName.Substring(lngName.IndexOf('!') + 1);                        
                    }
                }
                catch
                {
                    // do nothing!
                }
            }
            // An empty string comes back when neither scope yields the name.
            return lngName;
        }

        private void btnZavrit_Click(object sender, EventArgs e)
        {
            // Closes the form without exporting anything.
            this.Close();
        }
    }
}
