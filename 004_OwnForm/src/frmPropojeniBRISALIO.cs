/*
 * Links items listed in a grid to records in a BRISALIO save database and an Excel price list,
 * writing item, part and assembly rows through a second Ev.AdoSQLite connection. The user fills
 * the grid's first column by hand or from the clipboard through readClipBoard, picks the folder
 * holding BRISALIO4_Save.db3 and an .xlsx price list, and btnZpracovat_Click checks these before
 * starting backgroundWorker1. Zpracuj runs on the worker thread: for each grid item it reads head,
 * process sheets and images from the save database, finds prices with findColumn and findRadek,
 * upserts rows, and marks the grid's status columns. Every UI change from the worker goes through
 * Invoke or ReportProgress, and RunWorkerCompleted turns the controls back on and reports either
 * success or the text kept in errMsg.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using OfficeOpenXml;

using Ev;
using BrisalioControls;
namespace OwnForm
{
    /// <summary>
    /// Form whose fields carry state across threads: fileDB is set on the UI thread and read by the
    /// worker, errMsg is set by the worker and read on completion, and bOK records a finished run
    /// so that closing can return DialogResult.OK.
    /// </summary>
    public class frmPropojeniBRISALIO : Form
    {
        /// <summary>
        /// Full path of the save database, built in btnZpracovat_Click from the chosen folder and
        /// fileName and read by Zpracuj when it sets the read connection; it only points to an
        /// existing file after the click handler's File.Exists check has passed.
        /// </summary>
        string fileDB = "";
        /// <summary>
        /// Fixed file name of the save database inside the chosen folder, assigned just before
        /// fileDB is combined from it.
        /// </summary>
        string fileName = "";

        /// <summary>
        /// Error text set by Zpracuj's catch block on the worker thread; RunWorkerCompleted shows
        /// it for a cancelled run and falls back to a generic message while it is still empty.
        /// </summary>
        string errMsg = "";
        /// <summary>
        /// Only builds the controls; saved control values are restored later, in the Load handler.
        /// </summary>
        public frmPropojeniBRISALIO()
        {
            InitializeComponent();           
        }

        /// <summary>
        /// Restores control values through Ev.saveAndLoadFrm, the counterpart of the
        /// SaveFormControls call in frmPropojeniBRISALIO_FormClosing, so values saved when the form
        /// last closed are back before the user starts editing.
        /// </summary>
        private void frmPropojeniBRISALIO_Load(object sender, EventArgs e)
        {
            Ev.saveAndLoadFrm pocatek = new Ev.saveAndLoadFrm();
            pocatek.LoadFormControls(this);
        }

        /// <summary>
        /// Puts the chosen folder into txtCestaBRISALIO; a cancelled dialog leaves the current text
        /// alone. Whether the folder really holds the save database is only checked when processing
        /// starts.
        /// </summary>
        private void btnProchazet_Click(object sender, EventArgs e)
        {
            using FolderBrowserDialog folderPath = new FolderBrowserDialog();
            folderPath.Description = "Výběr složky BRISALIO:";
            DialogResult result = folderPath.ShowDialog();

            if (result == DialogResult.OK)
            {
                txtCestaBRISALIO.Text = folderPath.SelectedPath;
            }
        }

        /// <summary>
        /// Lets the user pick the price list; the filter admits only .xlsx because the file is
        /// later opened with ExcelPackage. Cancelling keeps the current path.
        /// </summary>
        private void btnProchazetCenik_Click(object sender, EventArgs e)
        {
            using OpenFileDialog folderPath = new OpenFileDialog();
            folderPath.Filter = "Sešit aplikace Excel (*.xlsx)|*.xlsx";
            DialogResult result = folderPath.ShowDialog();

            if (result == DialogResult.OK)
            {
                txtCenik.Text = folderPath.FileName;
            }
        }

        /// <summary>
        /// Appends clipboard values to the first grid column. readClipBoard is called without a
        /// header row, so every clipboard line becomes an item.
        /// </summary>
        private void btnNacistZeSchranky_Click(object sender, EventArgs e)
        {
            System.Data.DataTable dtSchranka = readClipBoard(false);

            // Exactly one column is accepted. More than one is rejected here, for example when a
            // line holds a tab; zero columns, which readClipBoard returns for an empty or blank
            // clipboard, falls to the next branch.
            if (dtSchranka.Columns.Count > 1)
            {
                MessageBox.Show("Data ze schránky mají více než jeden sloupec!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            else if (dtSchranka.Columns.Count != 1)
            {
                MessageBox.Show("Data ze schránky musí mít jeden sloupec!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (dtSchranka.Rows.Count == 0)
            {
                MessageBox.Show("Není co vložit!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Index of the first appended row. The grid keeps its new-entry placeholder row at the
            // end (AllowUserToAddRows is left at its default) and Rows.Add inserts before it, so
            // the first new row takes the placeholder's old index. With only the placeholder,
            // Rows.Count is 1, count is 0, and the clipboard values land in rows 0, 1, 2 and so
            // on.
            int count = dgv.Rows.Count - 1;
            for (int i = 0; i < dtSchranka.Rows.Count; i++)
            {
                dgv.Rows.Add();
                dgv[0, count + i].Value = dtSchranka.Rows[i][0].ToString();
            }
        }

        /// <summary>
        /// Turns clipboard text into a DataTable. The first line fixes the column count: with
        /// firstForHasHeader it supplies the column names and is not stored as data; otherwise the
        /// columns are named Sloupec 1, Sloupec 2 and so on and the line becomes the first row.
        /// Later lines with more values than columns are cut off, and shorter ones leave the
        /// remaining fields unset.
        /// </summary>
        public System.Data.DataTable readClipBoard(bool firstForHasHeader)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            dt.TableName = "ImportedTable";

            String clipboardText = new String(Clipboard.GetText().ToCharArray());
            clipboardText.Replace("\n", "");
            List<string> linesList = null;
            // Splitting on '\n' alone leaves a '\r' at the end of each line that has a Windows
            // line break; it is removed inside the loop. Text ending in a line break yields an
            // empty last element, which the next check drops, and an empty clipboard yields a
            // single empty element, so the loop never runs and the table has no columns.
            linesList = new List<string>(Clipboard.GetText().Split('\n'));
            bool headerNotCreated = true;

            if (linesList.Count > 0 && string.IsNullOrWhiteSpace(linesList[linesList.Count - 1])) { // Skip altogether any empty last line
                linesList.RemoveAt(linesList.Count - 1);
            }
            foreach (var line in linesList)
            {
                string checkedLine = line;
                if (checkedLine.EndsWith("\r"))
                {
                    checkedLine = checkedLine.Substring(0, checkedLine.Length - "\r".Length);
                }
                // Splitting on '\r' as well as tab means a stray carriage return inside a line
                // also separates values.
                var values = checkedLine.Split(new char[] { '\r', '\t' });
                DataRow dr = dt.NewRow();

                // Header branch, taken for the first line only. Blank names become [BLANK n] and
                // repeated names Column n, n being the zero-based position, because DataTable
                // column names must be unique; a header line of Name, blank, Name gives Name,
                // [BLANK1] and Column 2.
                if (headerNotCreated && firstForHasHeader == true)
                {
                    int columnIndex = 0;
                    foreach (var value in values)
                    {
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            dt.Columns.Add(string.Format("[BLANK{0}]", columnIndex));
                        }
                        else if (!dt.Columns.Contains(value))
                        {
                            dt.Columns.Add(value);
                        }
                        else
                        {
                            dt.Columns.Add(string.Format("Column {0}", columnIndex));
                        }
                        columnIndex++;
                    }
                    headerNotCreated = false;
                }
                else if (headerNotCreated)
                {
                    // Without a header, names are numbered from 1 and the first line's values are
                    // stored as the first row, so no clipboard line is lost.
                    int columnIndex = 0;
                    foreach (var value in values)
                    {
                        dt.Columns.Add(string.Format("Sloupec {0}", columnIndex + 1));
                        columnIndex++;
                    }

                    for (int i = 0; i < values.Length; i++)
                    {
                        // Values beyond the columns created from the first line are dropped: after
                        // a first line of two values, a later line of three keeps only its first
                        // two.
                        if (i >= dt.Columns.Count)
                        {
                            break;
                        }
                        dr[i] = values[i];
                    }
                    dt.Rows.Add(dr);

                    headerNotCreated = false;
                }
                else
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (i >= dt.Columns.Count)
                        {
                            break;
                        }
                        dr[i] = values[i];
                    }
                    dt.Rows.Add(dr);
                }
            }
                

            return dt;
        }

        /// <summary>
        /// Checks the input on the UI thread and then starts backgroundWorker1, whose DoWork calls
        /// Zpracuj. The grid and the clipboard and clear buttons are disabled so the rows Zpracuj
        /// reads stay in place during the run; RunWorkerCompleted enables them again.
        /// </summary>
        private void btnZpracovat_Click(object sender, EventArgs e)
        {
            // Commits a cell still in edit mode, so a value the user has just typed counts in the
            // checks below and in Zpracuj.
            dgv.EndEdit();

            // The grid's new-entry placeholder row is counted here as well, so the loop below is
            // what rejects a grid without any filled item.
            if (dgv.Rows.Count == 0)
            {
                MessageBox.Show("Není co zpracovat!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // NullSafeToString is called because the placeholder row and untouched cells carry a
            // null Value; a single non-empty item is enough to go on.
            bool isNullOrEmpty = true;
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                if (dgv.Rows[i].Cells[0].Value.NullSafeToString() != "")
                {
                    isNullOrEmpty = false;
                    break;
                }
            }
            if (isNullOrEmpty)
            {
                MessageBox.Show("Není co zpracovat!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (txtCestaBRISALIO.Text.Trim().Length == 0)
            {
                MessageBox.Show("Zadejte cestu ke složce BRISALIO!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (txtCenik.Text.Trim().Length == 0)
            {
                MessageBox.Show("Zadejte soubor s ceníkem ELLEDOR!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
             

            // The save database is always looked for under this fixed name in the chosen folder;
            // if that file is missing the user is asked for the folder again.
            fileName = "BRISALIO4_Save.db3";
            fileDB = Path.Combine(txtCestaBRISALIO.Text, fileName);

            if (!File.Exists(fileDB))
            {
                MessageBox.Show("Zadejte cestu ke složce BRISALIO!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!File.Exists(txtCenik.Text))
            {
                MessageBox.Show("Zadejte soubor s ceníkem ELLEDOR!", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The work runs in the background. A click while it is still running is ignored,
            // because RunWorkerAsync would then throw.
            if (backgroundWorker1.IsBusy)
                return;

            dgv.Enabled = false;
            btnVycistit.Enabled = false;
            btnNacistZeSchranky.Enabled = false;
            // RunWorkerAsync returns at once and Zpracuj then runs on a pool thread, reading
            // fileDB and txtCenik.Text as they were checked above.
            backgroundWorker1.RunWorkerAsync();
            
        }

        /// <summary>
        /// Links every grid item and returns whether it got through without an exception;
        /// backgroundWorker1_DoWork turns a false result into a cancelled run. It runs off the UI
        /// thread, so labels and grid cells are set through Invoke and the progress bar through
        /// ReportProgress. ConfirmTransaction on adosql is called once at the end, and any
        /// exception rejects both connections and stops the whole run rather than just the current
        /// item.
        /// </summary>
        bool Zpracuj()
        {
            // adosql gets no connection string here, while adosqlBRISALIO is pointed at the save
            // database; reads of BRISALIO data go through adosqlBRISALIO, and reads and writes of
            // the tb_b_ and tb_a_ tables go through adosql.
            Ev.AdoSQLite adosql = new Ev.AdoSQLite();
            Ev.AdoSQLite adosqlBRISALIO = new Ev.AdoSQLite();
            adosqlBRISALIO.SetConnStringToDb(fileDB);
            // Count of grid items found in the save database; ConfirmTransaction runs at the end
            // only when it is above zero.
            int pocPolozekOK = 0;
            // Grid row index of the item in work, kept outside the loop so the catch block can
            // name it; it is zero-based, so a failure on the third row reports 2.
            int radek = 0;
            try
            {
                FileInfo existingFile = new FileInfo(txtCenik.Text);

                // Status text is set through Invoke because this code runs on the worker thread
                // and WinForms controls must be changed on their own thread.
                lblStav.Invoke((Action)(() => lblStav.Text = "Načítám soubor " + txtCenik.Text));
                // The package stays open for the whole item loop and is disposed only when every
                // item has been handled.
                using (ExcelPackage package = new ExcelPackage(existingFile))
                {
                    // Prices come from the worksheet at index 1; lastRow and lastColumn bound
                    // every search done by findColumn and findRadek.
                    ExcelWorksheet workSheet = package.Workbook.Worksheets[1];
                    int lastRow = workSheet.Dimension.End.Row;
                    int lastColumn = workSheet.Dimension.End.Column;

                    lblStav.Invoke((Action)(() => lblStav.Text = "Kontroluji sloupce cen " + txtCenik.Text));
                    // Each price column is found by its exact header text in row 1. A missing
                    // header gives 0, and each later read checks for a positive index first, so
                    // that price is written as empty.
                    int idxC1 = findColumn("1", workSheet, lastColumn);
                    int idxC3 = findColumn("3", workSheet, lastColumn);
                    int idxC5 = findColumn("5", workSheet, lastColumn);
                    int idxC10 = findColumn("10", workSheet, lastColumn);
                    int idxC20 = findColumn("20", workSheet, lastColumn);
                    int idxC25 = findColumn("25", workSheet, lastColumn);
                    int idxC50 = findColumn("50", workSheet, lastColumn);
                    int idxC100 = findColumn("100", workSheet, lastColumn);
                    int idxC250 = findColumn("250", workSheet, lastColumn);
                    int idxCSpec = findColumn("Contract Price", workSheet, lastColumn);

                    // idxTop is the column whose cell must read TOP for findRadek to accept a row,
                    // and idxDate the column whose value becomes col_DatumCeny; either may be 0
                    // when its header is absent.
                    int idxTop = findColumn("top 1 cena", workSheet, lastColumn);
                    int idxDate = findColumn("datum", workSheet, lastColumn);

                    // Iterates all grid rows, the placeholder row included, whose empty value is
                    // skipped like any other blank item.
                    for (int i = 0; i < dgv.Rows.Count; i++)
                    {
                        radek = i;
                        string polozka = dgv.Rows[i].Cells[0].Value.NullSafeToString();
                        if (polozka == "")
                            continue;
                        lblStav.Invoke((Action)(() => lblStav.Text = "Procházím položku " + polozka));
                        // Three result sets for one item: the head row with Id_Typ 10 and Storno
                        // 0; the process rows of the item's own calculation joined with their grid
                        // lines, plus those linked through tb_SpojKalkPost, ordered by IndexListu
                        // and Id; and the images attached to the head.
                        adosqlBRISALIO.SetQuery = @"SELECT Id,Typ,Cis_Zak,Cis_Vykr,Nazev,Poznamka,H_Col1,H_Col2,H_Col3,H_Col4,H_Col5,H_Col6,H_Col7,H_Col8,H_Col9,H_Col10
                                    ,H_Col11,H_Col12,H_Col13,H_Col14,H_Col15,H_Col16,H_Col17,H_Col18,H_Col19,H_Col20,TAC,TBC,TD_Kus,TD,Zalozeno
                                    ,Cis_Operace,Id_Typ,RozmerA,RozmerB,RozmerC,RozmerD,MachineName,UserName,LogonName,Datum,Storno
                                    ,Zakaznik,CenaKs,CenaksR,CenaKsRZ,CenaCelk,CenaCelkR,CenaCelkRZ,Mena,Jakost,Id_VM,VlastniK
                                    ,H_Col21,H_Col22,H_Col23,H_Col24,H_Col25,H_Col26,H_Col27,Pom1,Pom2,colorARGB,H_Col28,H_Col29,H_Col30, H_Col31, H_Col32, LockForOwner
                                     FROM tb_SaveHead H WHERE H.Cis_Vykr=@CV AND H.Id_Typ=10 AND H.Storno=0;                         

                        SELECT * FROM (SELECT [P].[IndexListu], [P].[NazevListu], [P].[Nazev], [P].[C_Vykr], [P].[Zpracoval], P.Pom1 AS Pozice, P.Pom2 AS PoctyKs, P.Pom3 AS sTAG, [P].[Poznamka], [P].[VykonyV], [P].[PocKs], [P].[CistHm], [P].[Dne], P.Pom4, P.Pom5, P.Pom6, P.Pom7, P.Barva,
                        G.Id, G.fk_Head, G. tabulka, col_EnableRow, col_Id, col_Id2, col_IdModulu, col_Typ, col_Vykon, col_Poz, col_cOP, col_ks_sestava, col_DV, col_TextOp, col_VykonyTAC, col_VykonyTBC, col_skut, col_sazba, col_Jedn,   
                        col_Celkem,
                        col_poznamka, col_Rozp, col_XML, col_Pom1, col_Pom2, col_Pom3, col_Pom4, col_Pom5, -1 AS pdb, G.rowColor, 0 AS IsBOM                        
                        FROM	[tb_Postup] AS P 
                        LEFT OUTER JOIN [tb_GridPostup] AS G ON P.[fk_Kalkulace]=G.[fk_Head] AND P.IndexListu=G.tabulka  WHERE P.fk_Kalkulace=(SELECT H.Id FROM tb_SaveHead H WHERE H.Cis_Vykr = @CV) 
                        UNION ALL
                        SELECT [S].[IndexListu], [S].[NazevListu], [P].[Nazev], [P].[C_Vykr], [P].[Zpracoval], (CASE WHEN S.Pozice IS NULL THEN P.Pom1 ELSE S.Pozice END) AS Pozice, P.Pom2 AS PoctyKs, P.Pom3 AS sTAG, [P].[Poznamka], [P].[VykonyV], [S].[Ks] AS PocKs, [P].[CistHm], [P].[Dne], P.Pom4, P.Pom5, P.Pom6, P.Pom7, S.Barva,
                            G.Id, G.fk_Head, G. tabulka, col_EnableRow, col_Id, col_Id2, col_IdModulu, col_Typ, col_Vykon, col_Poz, col_cOP, col_ks_sestava, col_DV, col_TextOp, col_VykonyTAC, col_VykonyTBC, col_skut, col_sazba, col_Jedn,   
                            col_Celkem,
                            col_poznamka, col_Rozp, col_XML, col_Pom1 AS col_Pom1, col_Pom2, col_Pom3, col_Pom4, col_Pom5, P.fk_Kalkulace as pdb, G.rowColor, S.IsBOM 
                            FROM tb_SpojKalkPost AS S 
                            INNER JOIN	[tb_Postup] AS P ON S.Id_Post = P.Id 
                            LEFT JOIN [tb_GridPostup] AS G ON P.[fk_Kalkulace]=G.[fk_Head] AND P.IndexListu=G.tabulka     
                            WHERE S.Id_SH=(SELECT H.Id FROM tb_SaveHead H WHERE H.Cis_Vykr = @CV)
                        ) AS TBL 
                        ORDER BY indexListu, Id;                         
                        SELECT IMG.ImageBlob, IMG.PathToFile, IMG.Odkaz FROM tb_ImgSaveHead AS IMG INNER JOIN tb_SaveHead AS H ON IMG.Id_FK = H.Id WHERE H.Id=(SELECT H.Id FROM tb_SaveHead H WHERE H.Cis_Vykr = @CV) ";

                        // The grid text is bound unchanged as the Cis_Vykr value, so it has to
                        // match the stored value exactly.
                        adosqlBRISALIO.AddParameter("@CV", polozka);
                        
                        DataSet dsData = adosqlBRISALIO.ReturnDataSet();

                        // The tables come back in statement order: head, process rows, images.
                        DataTable dt = dsData.Tables[0];
                        DataTable dtPostup = dsData.Tables[1];
                        DataTable dtImg = dsData.Tables[2];

                        // Without a head row the item is unknown in the save database: column 1
                        // gets N/A, progress still moves on, and nothing is written for it.
                        if (dt.Rows.Count == 0)
                        {
                            dgv.Invoke((Action)(() => dgv.Rows[i].Cells[1].Value = "N/A"));
                            // Progress is the share of grid rows passed: with 4 rows, finishing
                            // index 1 gives 2 / 4 * 100 = 50, and the int cast drops any fraction.
                            double procentaNA = (i + 1d) / dgv.Rows.Count * 100d;
                            backgroundWorker1.ReportProgress((int)procentaNA);
                            continue;
                        }
                        else
                        {
                            dgv.Invoke((Action)(() => dgv.Rows[i].Cells[1].Value = "OK"));
                            pocPolozekOK++;
                        }

                        // lastIndexListu holds the sheet index last handled, so each IndexListu is
                        // processed once even though the LEFT JOIN returns one row per grid line
                        // of that sheet; the start value of -111 lets the first row pass the test.
                        int lastIndexListu = -111;
                        // The rows are ordered by IndexListu, so the last row holds the largest
                        // index; int.Parse throws on a value that is not a whole number, and the
                        // catch then ends the run.
                        int MaxIndex = int.Parse(dtPostup.Rows[dtPostup.Rows.Count - 1]["IndexListu"].ToString());
                        for (int p = 0; p < dtPostup.Rows.Count; p++)
                        {
                            int indexListu = int.Parse(dtPostup.Rows[p]["IndexListu"].ToString());

                            // Sheet 1 describes the item itself and is written to tb_b_DbPolozek,
                            // keyed by col_Vyrobek, which takes the sheet's C_Vykr.
                            if (indexListu == 1)
                            {
                                // Further rows of sheet 1 leave the whole iteration, so the part
                                // branch below is skipped for them too.
                                if (lastIndexListu == indexListu)
                                    continue;

                                lastIndexListu = indexListu;

                                string cv = dtPostup.Rows[p]["C_Vykr"].ToString();
                                lblStav.Invoke((Action)(() => lblStav.Text = "Načítám postup: " + cv));

                                adosql.SetQuery = $"SELECT Id FROM tb_b_DbPolozek WHERE col_Vyrobek=@cv AND Storno = 0;";
                                adosql.AddParameter("@cv", cv);
                                // A result of -1 is what the code treats as no matching item; it
                                // selects the insert branch below.
                                int id = adosql.ReturnIntOneValueTransaction();

                                // findRadek is called only when the TOP column exists; it returns
                                // a row of 2 or more or -1, so radekTop > 1 means a priced row was
                                // found. Column 2 of the grid shows that outcome.
                                int radekTop = idxTop > 0 ? findRadek(cv, workSheet, lastRow, idxTop) : -1;

                                if (radekTop > 1)
                                    dgv.Invoke((Action)(() => dgv.Rows[i].Cells[2].Value = "OK"));
                                else
                                    dgv.Invoke((Action)(() => dgv.Rows[i].Cells[2].Value = "N/A"));

                                // Each price is read only with both a found row and a found
                                // column, otherwise it stays 0.
                                double colc1 = radekTop > 1 && idxC1 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC1]).Value, 0) : 0;
                                double colc3 = radekTop > 1 && idxC3 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC3]).Value, 0) : 0;
                                double colc5 = radekTop > 1 && idxC5 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC5]).Value, 0) : 0;
                                double colc10 = radekTop > 1 && idxC10 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC10]).Value, 0) : 0;
                                double colc20 = radekTop > 1 && idxC20 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC20]).Value, 0) : 0;
                                double colc25 = radekTop > 1 && idxC25 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC25]).Value, 0) : 0;
                                double colc50 = radekTop > 1 && idxC50 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC50]).Value, 0) : 0;
                                double colc100 = radekTop > 1 && idxC100 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC100]).Value, 0) : 0;
                                double colc250 = radekTop > 1 && idxC250 > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxC250]).Value, 0) : 0;
                                double colcspec = radekTop > 1 && idxCSpec > 0 ? Ev.fce.IsDouble2((workSheet.Cells[radekTop, idxCSpec]).Value, 0) : 0;

                                // A new item is inserted with Id_Table 57. An existing one first
                                // loses its assembly rows and the tb_a_SpojTab links pointing to
                                // them, then is updated, so the parts written later for this item
                                // replace the earlier set instead of being added to it.
                                if (id == -1)
                                    adosql.SetQuery = "INSERT INTO tb_b_DbPolozek (Id_Table, col_Vyrobek, col_Nazev, col_Mena, col_VykresPol, col_Hm, col_Pozn, Datum, MachineName, UserName, LogonName, col_C1,col_C3,col_C5,col_C10,col_C20,col_C25,col_C50,col_C100,col_C250,col_CSpec,col_DatumCeny)\r\n                                                VALUES (57,\r\n                                            @col_Vyrobek, @col_Nazev, @col_Mena, @col_VykresPol, @col_Hm, @col_Pozn, @Datum, @MachineName, @UserName, @LogonName, @col_C1,@col_C3,@col_C5,@col_C10,@col_C20,@col_C25,@col_C50,@col_C100,@col_C250,@col_CSpec,@col_DatumCeny)";
                                else
                                {
                                    // The subquery reads the link rows, so tb_b_DilySestavy must
                                    // be cleared before tb_a_SpojTAb; the other order would find
                                    // no links and leave the assembly rows behind.
                                    adosql.SetQuery = "DELETE FROM tb_b_DilySestavy WHERE ID IN (SELECT Id_ZaznamuP FROM tb_a_SpojTab WHERE id_tabulky = 57 AND Id_Typ = 75 AND Id_ZaznamuT = @Id)";
                                    adosql.AddParameter("@Id", id);
                                    adosql.ExcecuteCommandTransaction();

                                    adosql.SetQuery = "DELETE FROM tb_a_SpojTAb WHERE id_tabulky = 57 AND Id_Typ = 75 AND Id_ZaznamuT = @Id";
                                    adosql.AddParameter("@Id", id);
                                    adosql.ExcecuteCommandTransaction();

                                    adosql.SetQuery = @"UPDATE tb_b_DbPolozek
	                                        SET Id_Table = 57
		                                        ,Datum = @Datum
		                                        ,MachineName = @MachineName
		                                        ,UserName = @UserName
		                                        ,LogonName = @LogonName		                                       
		                                        ,col_Vyrobek = @col_Vyrobek		                                                                                
		                                        ,col_Nazev = @col_Nazev
		                                        ,col_Mena = @col_Mena
		                                        ,col_VykresPol = @col_VykresPol
		                                        ,col_Hm = @col_Hm			                                                                           
		                                        ,col_Pozn = @col_Pozn, col_C1=@col_C1,col_C3=@col_C3,col_C5=@col_C5,col_C10=@col_C10,
                                                col_C20=@col_C20,col_C25=@col_C25,col_C50=@col_C50,col_C100=@col_C100,col_C250=@col_C250,
                                                col_CSpec=@col_CSpec, col_DatumCeny=@col_DatumCeny
	                                        WHERE Id=@Id";

                                    adosql.AddParameter("@Id", id);
                                }
                                

                                // These parameters serve both the INSERT and the UPDATE above,
                                // which use the same names.
                                adosql.AddParameter("@col_Vyrobek", cv);
                                adosql.AddParameter("@col_Nazev", dtPostup.Rows[p]["Nazev"].ToString());
                                adosql.AddParameter("@col_Mena", "EUR");
                                // Only the first image of the head is used. The copy for
                                // col_VykresPol is scaled to 32 by 32 and stored as PNG; the
                                // unscaled bytes go to tb_a_Obrazky further down.
                                if (dtImg.Rows.Count > 0)
                                {
                                    byte[] foto = ((System.Byte[])dtImg.Rows[0][0]);
                                    using (MemoryStream mStream = new MemoryStream(foto))
                                    {
                                        System.Drawing.Image im = System.Drawing.Image.FromStream(mStream);
                                        ImageHelper converter = new ImageHelper();
                                        System.Drawing.Image imScaled = im.ScaleImage(32, 32);
                                        byte[] bImage = converter.ImageToByte(imScaled, System.Drawing.Imaging.ImageFormat.Png);
                                        imScaled.Dispose();
                                        im.Dispose();

                                        adosql.AddParameter("@col_VykresPol", bImage, true);

                                    }
                                }
                                else
                                {
                                    adosql.AddParameter("@col_VykresPol", DBNull.Value, true);
                                }
                                adosql.AddParameter("@col_Hm", dtPostup.Rows[p]["Pom6"].ToString());
                                adosql.AddParameter("@col_Pozn", dtPostup.Rows[p]["Poznamka"].ToString());
                                adosql.AddParameter("@MachineName", Environment.MachineName);
                                adosql.AddParameter("@UserName", Environment.UserName);
                                adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                // Audit fields: machine name, Windows user, application logon and
                                // current time, written on insert and update alike.
                                adosql.AddParameter("@Datum", DateTime.Now);

                                // A price that is zero or negative, or that stayed 0 because its
                                // row or column was missing, is written as an empty string rather
                                // than as 0.
                                if (colc1 > 0)
                                    adosql.AddParameter("@col_C1", colc1);
                                else
                                    adosql.AddParameter("@col_C1", "");

                                if (colc3 > 0)
                                    adosql.AddParameter("@col_C3", colc3);
                                else
                                    adosql.AddParameter("@col_C3", "");

                                if (colc5 > 0)
                                    adosql.AddParameter("@col_C5", colc5);
                                else
                                    adosql.AddParameter("@col_C5", "");

                                if (colc10 > 0)
                                    adosql.AddParameter("@col_C10", colc10);
                                else
                                    adosql.AddParameter("@col_C10", "");

                                if (colc20 > 0)
                                    adosql.AddParameter("@col_C20", colc20);
                                else
                                    adosql.AddParameter("@col_C20", "");

                                if (colc25 > 0)
                                    adosql.AddParameter("@col_C25", colc25);
                                else
                                    adosql.AddParameter("@col_C25", "");

                                if (colc50 > 0)
                                    adosql.AddParameter("@col_C50", colc50);
                                else
                                    adosql.AddParameter("@col_C50", "");

                                if (colc100 > 0)
                                    adosql.AddParameter("@col_C100", colc100);
                                else
                                    adosql.AddParameter("@col_C100", "");

                                if (colc250 > 0)
                                    adosql.AddParameter("@col_C250", colc250);
                                else
                                    adosql.AddParameter("@col_C250", "");

                                if (colcspec > 0)
                                    adosql.AddParameter("@col_CSpec", colcspec);
                                else
                                    adosql.AddParameter("@col_CSpec", "");

                                // The cell text is prefixed with "1." as a day part before
                                // AddParameterAsDate converts it; without a priced row or a date
                                // column an empty text is passed.
                                if(radekTop > 1 && idxDate > 0)
                                    adosql.AddParameterAsDate("@col_DatumCeny", "1." + (workSheet.Cells[radekTop, idxDate]).Value.NullSafeToString());                               
                                else
                                    adosql.AddParameterAsDate("@col_DatumCeny", "");

                                adosql.ExcecuteCommandTransaction();
                                

                                // For a new item the image row must point to the Id just inserted,
                                // taken as MAX(Id) of tb_b_DbPolozek right after the INSERT above
                                // on the same adosql.
                                if (id == -1)
                                {
                                    if (dtImg.Rows.Count > 0)
                                    {
                                        byte[] foto = ((System.Byte[])dtImg.Rows[0][0]);
                                        adosql.AddParameter("@Obrazek", foto, true);
                                        adosql.AddParameter("@Id_Tabulky", 57);
                                        adosql.AddParameter("@MachineName", Environment.MachineName);
                                        adosql.AddParameter("@UserName", Environment.UserName);
                                        adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                        adosql.AddParameter("@Datum", DateTime.Now);

                                        adosql.SetQuery = @"INSERT INTO tb_a_Obrazky (Id_Tabulky, Id_Zaznamu, Obrazek, Datum, MachineName, UserName, LogonName)
                                            VALUES (
                                                @Id_Tabulky, (SELECT MAX(Id) FROM tb_b_DbPolozek), @Obrazek, @Datum, @MachineName, @UserName, @LogonName)";

                                        adosql.ExcecuteCommandTransaction();
                                    }
                                }
                                else
                                {
                                    // For an existing item the earlier image rows with Storno 0
                                    // are removed before the current image, if any, is stored
                                    // again, so repeated runs do not pile up image rows.
                                    adosql.SetQuery = $"DELETE FROM tb_a_Obrazky WHERE Id_Tabulky=@Id_Tabulky AND Id_Zaznamu=@Id_Zaznamu AND Storno=0;";
                                    adosql.AddParameter("@Id_Tabulky", 57);
                                    adosql.AddParameter("@Id_Zaznamu", id);
                                    adosql.ExcecuteCommandTransaction();

                                    if (dtImg.Rows.Count > 0)
                                    {
                                        byte[] foto = ((System.Byte[])dtImg.Rows[0][0]);
                                        adosql.AddParameter("@Obrazek", foto, true);
                                        adosql.AddParameter("@Id_Tabulky", 57);
                                        adosql.AddParameter("@Id_Zaznamu", id);
                                        adosql.AddParameter("@MachineName", Environment.MachineName);
                                        adosql.AddParameter("@UserName", Environment.UserName);
                                        adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                        adosql.AddParameter("@Datum", DateTime.Now);

                                        adosql.SetQuery = @"INSERT INTO tb_a_Obrazky (Id_Tabulky, Id_Zaznamu, Obrazek, Datum, MachineName, UserName, LogonName)
                                            VALUES (
                                                @Id_Tabulky, @Id_Zaznamu, @Obrazek, @Datum, @MachineName, @UserName, @LogonName)";

                                        adosql.ExcecuteCommandTransaction();
                                    }
                                }

                            }

                            // Part branch: sheets after the first, or sheet 1 itself when it is
                            // the only sheet. In that single-sheet case the branch above has just
                            // set lastIndexListu to 1, so the skip test also needs MaxIndex > 1,
                            // or the item would get no part row. Trace with MaxIndex 1: the first
                            // row of sheet 1 runs both branches, and the next row of sheet 1 is
                            // stopped by the continue in the first branch.
                            if (indexListu > 1 || MaxIndex == 1)
                            {
                                if (lastIndexListu == indexListu && MaxIndex > 1)
                                    continue;

                                lastIndexListu = indexListu;

                                // IsBOM is 0 for the item's own sheets and comes from
                                // tb_SpojKalkPost for linked ones; a true value means the parts
                                // are expanded from tb_BOM instead of writing this sheet as one
                                // part.
                                bool isBom = Ev.fce.ReturnBoolean(dtPostup.Rows[p]["IsBOM"].ToString(), false, true, false);
                                
                                if (isBom)
                                {                                    
                                    string selRandom = " ABS(random()) ";
                                    string sqlDatum = " strftime('%d.%m.%Y', P.Dne) AS Dne ";
                                    // Recursive query over tb_BOM. The anchor is the row with PART
                                    // = @Id and SUBPART -1; each step adds the rows whose SUBPART
                                    // is a parent's PART, Level counts depth from 0, and Kumul
                                    // multiplies quantities down the path, so a child of quantity
                                    // 3 under a parent of quantity 2 gets Kumul 6. PART_LEVEL is a
                                    // random number per row that children carry as SUBPART_LEVEL,
                                    // and rows come ordered by level first.
                                    adosqlBRISALIO.SetQuery = @"WITH RPL(Id, PART, PART_LEVEL, SUBPART, SUBPART_LEVEL, Poradi, QUANTITY, Level, Kumul, Nazev, CV, Pozice, Zpracoval, VykonyV, CistHm, Dne, Poznamka, ImageBlob, fk_Kalkulace) AS
                                             (SELECT ROOT.PART AS Id, ROOT.PART, " + selRandom + @" AS PART_LEVEL, ROOT.SUBPART, CAST(-1 AS BIGINT) AS SUBPART_LEVEL,
                                             ROOT.Poradi, ROOT.QUANTITY, 0 as Level, ROOT.Quantity AS Kumul, P.Nazev, P.C_Vykr AS CV, ROOT.Pozice,
                                                        P.Zpracoval, CASE WHEN P.VykonyV = 0 THEN 'min' ELSE 'nh' END AS VykonyV, P.CistHm, " + sqlDatum + @", P.Poznamka,
                                                        (SELECT H.ImageBlob FROM tb_SaveHead AS H WHERE H.Id = P.fk_Kalkulace) AS ImageBlob, P.fk_Kalkulace
                                            FROM tb_BOM AS ROOT
                                                INNER JOIN tb_Postup AS P ON P.fk_Kalkulace = ROOT.Part AND ROOT.SubPart = -1
                                                    WHERE ROOT.PART = @Id
                                                  UNION ALL
                                                    SELECT CHILD.PART AS ID, CHILD.PART, " + selRandom + @" AS PART_LEVEL, CHILD.SUBPART, PARENT.PART_LEVEL AS SUBPART_LEVEL,
                                                    CHILD.Poradi, CHILD.QUANTITY, PARENT.Level + 1,  PARENT.Kumul* CHILD.Quantity, P.Nazev, P.C_Vykr AS CV, CHILD.Pozice,
                                                        P.Zpracoval, CASE WHEN P.VykonyV = 0 THEN 'min' ELSE 'nh' END AS VykonyV, P.CistHm,  " + sqlDatum + @", P.Poznamka,
                                                        (SELECT H.ImageBlob FROM tb_SaveHead AS H WHERE H.Id = P.fk_Kalkulace) AS ImageBlob, P.fk_Kalkulace
                                                    FROM RPL AS PARENT JOIN tb_BOM AS CHILD ON PARENT.PART = CHILD.SUBPART
                                                    INNER JOIN tb_Postup AS P ON P.fk_Kalkulace = CHILD.Part

                                                 )
                                            SELECT Id, PART, PART_LEVEL, SUBPART, SUBPART_LEVEL, Poradi, QUANTITY, level, Kumul, Nazev, CV, Pozice, Zpracoval, VykonyV, CistHm, Dne, Poznamka, ImageBlob, (SELECT Count(*) FROM tb_GridPostup G WHERE G.Fk_Head = fk_Kalkulace) AS pocetOperaci, NULL AS col_Amount, 0 AS TypP
                                             FROM RPL
                                              ORDER BY Level, Poradi, PART, SUBPART, QUANTITY";

                                    // The anchor is the calculation that this sheet's grid lines
                                    // point to through fk_Head.
                                    adosqlBRISALIO.AddParameter("@Id", dtPostup.Rows[p]["fk_Head"].ToString());
                                    DataTable dtBom = adosqlBRISALIO.ReturnDataTableTransaction();

                                    // Every BOM row, the root included, becomes one tb_b_Dily part
                                    // plus one tb_b_DilySestavy row linked to the grid item; of
                                    // each part's process query only the first row is used.
                                    for (int b = 0; b < dtBom.Rows.Count; b++)
                                    {
                                        adosqlBRISALIO.SetQuery = @"SELECT [P].[IndexListu], [P].[NazevListu], [P].[Nazev], [P].[C_Vykr], [P].[Zpracoval], P.Pom1 AS Pozice, P.Pom2 AS PoctyKs, P.Pom3 AS sTAG, [P].[Poznamka], [P].[VykonyV], [P].[PocKs], [P].[CistHm], [P].[Dne], P.Pom4, P.Pom5, P.Pom6, P.Pom7, 
                                                       G.Id, G.fk_Head, G. tabulka, col_EnableRow, col_Id, col_Id2, col_IdModulu, col_Typ, col_Vykon, col_Poz, col_cOP, col_ks_sestava, col_DV, col_TextOp, col_VykonyTAC, col_VykonyTBC, col_skut, col_sazba, col_Jedn,   
                                                col_Celkem,
                                                col_poznamka, col_Rozp, col_XML, col_Pom1, col_Pom2, col_Pom3, col_Pom4, col_Pom5, H.LockForOwner, H.UserName, H.LogonName, H_Col1, H.colorARGB, G.rowColor, H.colorARGB AS Barva   
                                                FROM tb_SaveHead AS H INNER JOIN tb_Postup AS P ON H.Id = P.fk_Kalkulace                      
                    
                                                     LEFT OUTER JOIN [tb_GridPostup] AS G ON P.[fk_Kalkulace]=G.[fk_Head]  WHERE P.fk_Kalkulace = @Id ORDER BY G.Id; SELECT IMG.ImageBlob, IMG.PathToFile, IMG.Odkaz FROM tb_ImgPostup AS IMG INNER JOIN tb_Postup AS P ON IMG.Id_FK = P.Id WHERE P.fk_Kalkulace=@Id AND P.IndexListu=-1;";
                                        // The process and grid lines of each part are loaded by
                                        // the calculation Id from the BOM row.
                                        adosqlBRISALIO.AddParameter("@Id", dtBom.Rows[b]["Id"].ToString());
                                        DataTable dtPostupBom = adosqlBRISALIO.ReturnDataTableTransaction();

                                        string cv = dtBom.Rows[b]["CV"].ToString();
                                        lblStav.Invoke((Action)(() => lblStav.Text = "Načítám postup: " + cv));

                                        adosql.SetQuery = $"SELECT Id FROM tb_b_Dily WHERE col_Material=@cv AND Storno = 0;";
                                        adosql.AddParameter("@cv", cv);
                                        int id = adosql.ReturnIntOneValueTransaction();

                                        // Barva is mapped through a fixed set of stored values to
                                        // a label written to col_Typ; any other value gives an
                                        // empty label.
                                        string barva = dtPostupBom.Rows[0]["Barva"].ToString();
                                        if (barva == "-320704") barva = "sestava";
                                        else if (barva == "-32513") barva = "profil";
                                        else if (barva == "-8323328") barva = "plech";
                                        else if (barva == "-8355648") barva = "podsestava";
                                        else if (barva == "-256") barva = "pouzdro";
                                        else if (barva == "-16711681") barva = "ostatní";
                                        else barva = "";

                                        // Parts are keyed by col_Material and written with
                                        // Id_Table 74; insert and update share one parameter set.
                                        if (id == -1)
                                            adosql.SetQuery = "INSERT INTO tb_b_Dily (Id_Table, col_Material, col_Materialbezeichnung, col_Me, col_Norm, col_Werkstoff, col_Typ, col_Tloustka, col_Delka, col_Poznamka, Datum, MachineName, UserName, LogonName)\r\n                                                VALUES (74,\r\n                                            @col_Material, @col_Materialbezeichnung, @col_Me, @col_Norm, @col_Werkstoff, @col_Typ, @col_Tloustka, @col_Delka, @col_Poznamka, @Datum, @MachineName, @UserName, @LogonName)";
                                        else
                                        {
                                            adosql.SetQuery = @"UPDATE tb_b_Dily
	                                        SET Id_Table = 74
		                                        ,Datum = @Datum
		                                        ,MachineName = @MachineName
		                                        ,UserName = @UserName
		                                        ,LogonName = @LogonName		                                       
		                                        ,col_Material = @col_Material		                                                                                
		                                        ,col_Materialbezeichnung = @col_Materialbezeichnung
		                                        ,col_Me = @col_Me
		                                        ,col_Norm = @col_Norm
		                                        ,col_Werkstoff = @col_Werkstoff
		                                        ,col_Typ = @col_Typ		                                        
		                                        ,col_Tloustka = @col_Tloustka
		                                        ,col_Delka = @col_Delka		                                        
		                                        ,col_Poznamka = @col_Poznamka
	                                        WHERE Id=@Id";
                                            adosql.AddParameter("@Id", id);
                                        }

                                        adosql.AddParameter("@col_Material", cv);

                                        // The description is the operation text unless the unit is
                                        // MIN or the text is empty, in which case the part name is
                                        // used; unit M with a text present takes the text.
                                        if (dtPostupBom.Rows[0]["col_Jedn"].ToString().ToUpper() != "MIN" && dtPostupBom.Rows[0]["col_TextOp"].ToString() != "")
                                            adosql.AddParameter("@col_Materialbezeichnung", dtPostupBom.Rows[0]["col_TextOp"].ToString());
                                        else
                                            adosql.AddParameter("@col_Materialbezeichnung", dtPostupBom.Rows[0]["Nazev"].ToString());

                                        adosql.AddParameter("@col_Me", "ST");
                                        adosql.AddParameter("@col_Norm", dtPostupBom.Rows[0]["Pom4"].ToString());
                                        adosql.AddParameter("@col_Werkstoff", dtPostupBom.Rows[0]["Pom6"].ToString());
                                        adosql.AddParameter("@col_Typ", barva);

                                        // Thickness is stored only when Pom5 parses as a number,
                                        // and length only when the unit is M and col_VykonyTAC is
                                        // numeric; otherwise NULL is written.
                                        if (Ev.fce.IsDouble(dtPostupBom.Rows[0]["Pom5"].ToString()))
                                            adosql.AddParameterAsDouble("@col_Tloustka", dtPostupBom.Rows[0]["Pom5"].ToString(), "");
                                        else adosql.AddParameter("@col_Tloustka", DBNull.Value);

                                        if (dtPostupBom.Rows[0]["col_Jedn"].ToString().ToUpper() == "M" && Ev.fce.IsDouble(dtPostupBom.Rows[0]["col_VykonyTAC"].ToString()))
                                            adosql.AddParameterAsDouble("@col_Delka", dtPostupBom.Rows[0]["col_VykonyTAC"].ToString(), "");
                                        else adosql.AddParameter("@col_Delka", DBNull.Value);

                                        adosql.AddParameter("@col_Poznamka", dtPostupBom.Rows[0]["col_poznamka"].ToString());

                                        adosql.AddParameter("@MachineName", Environment.MachineName);
                                        adosql.AddParameter("@UserName", Environment.UserName);
                                        adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                        adosql.AddParameter("@Datum", DateTime.Now);

                                        adosql.ExcecuteCommandTransaction();

                                        // The Id is read again after the write so one query covers
                                        // both a fresh insert and an update; the assembly row
                                        // below stores it in col_Material.
                                        adosql.SetQuery = $"SELECT Id FROM tb_b_Dily WHERE col_Material = @cv AND Storno = 0;";
                                        adosql.AddParameter("@cv", cv);
                                        int Idparent = adosql.ReturnIntOneValueTransaction();

                                        adosql.SetQuery = @"INSERT INTO tb_b_DilySestavy (Id_Table, col_Pozice, col_Pocet, col_Material, col_Poznamka, Datum, MachineName, UserName, LogonName)
                                                VALUES (
                                            75, @col_Pozice, @col_Pocet, @col_Material, @col_Poznamka, @Datum, @MachineName, @UserName, @LogonName)";

                                        // The position is kept only when it is a whole number,
                                        // otherwise empty text is stored.
                                        if(Ev.fce.IsInteger(dtPostupBom.Rows[0]["Pozice"].ToString()))
                                            adosql.AddParameter("@col_Pozice", dtPostupBom.Rows[0]["Pozice"].ToString());
                                        else 
                                            adosql.AddParameter("@col_Pozice", "");

                                        adosql.AddParameter("@col_Pocet", dtPostupBom.Rows[0]["PocKs"].ToString());
                                        adosql.AddParameter("@col_Material", Idparent);
                                        adosql.AddParameter("@col_Poznamka", dtPostupBom.Rows[0]["col_poznamka"].ToString());
                                        adosql.AddParameter("@MachineName", Environment.MachineName);
                                        adosql.AddParameter("@UserName", Environment.UserName);
                                        adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                        adosql.AddParameter("@Datum", DateTime.Now);

                                        adosql.ExcecuteCommandTransaction();

                                        // The link joins the grid item's tb_b_DbPolozek row, found
                                        // by col_Vyrobek equal to the grid text, to the newest
                                        // tb_b_DilySestavy row, the one just inserted. This relies
                                        // on the sheet 1 C_Vykr written earlier being the same
                                        // text as the grid item.
                                        adosql.SetQuery = @"INSERT INTO tb_a_SpojTab	(Id_Tabulky, Id_ZaznamuT, Id_ZaznamuP, Id_Typ)
	                                        VALUES (57, (SELECT PO.Id FROM tb_b_DbPolozek AS PO WHERE PO.col_Vyrobek=@cv), (SELECT MAX(DS.Id) FROM tb_b_DilySestavy AS DS), 75);";

                                        adosql.AddParameter("@cv", polozka);
                                        adosql.ExcecuteCommandTransaction();
                                    }
                                }
                                else
                                {
                                    // Sheet that is not an assembly: the same part, assembly row
                                    // and link as in the BOM loop, but taken from this sheet's own
                                    // row in dtPostup.
                                    string cv = dtPostup.Rows[p]["C_Vykr"].ToString();
                                    lblStav.Invoke((Action)(() => lblStav.Text = "Načítám postup: " + cv));

                                    adosql.SetQuery = $"SELECT Id FROM tb_b_Dily WHERE col_Material=@cv AND Storno = 0;";
                                    adosql.AddParameter("@cv", cv);
                                    int id = adosql.ReturnIntOneValueTransaction();

                                    // Same mapping as in the BOM branch, read from this sheet's
                                    // row.
                                    string barva = dtPostup.Rows[p]["Barva"].ToString();
                                    if (barva == "-320704") barva = "sestava";
                                    else if (barva == "-32513") barva = "profil";
                                    else if (barva == "-8323328") barva = "plech";
                                    else if (barva == "-8355648") barva = "podsestava";
                                    else if (barva == "-256") barva = "pouzdro";
                                    else if (barva == "-16711681") barva = "ostatní";
                                    else barva = "";

                                    if (id == -1)
                                        adosql.SetQuery = "INSERT INTO tb_b_Dily (Id_Table, col_Material, col_Materialbezeichnung, col_Me, col_Norm, col_Werkstoff, col_Typ, col_Tloustka, col_Delka, col_Poznamka, Datum, MachineName, UserName, LogonName)\r\n                                                VALUES (74,\r\n                                            @col_Material, @col_Materialbezeichnung, @col_Me, @col_Norm, @col_Werkstoff, @col_Typ, @col_Tloustka, @col_Delka, @col_Poznamka, @Datum, @MachineName, @UserName, @LogonName)";
                                    else
                                    {
                                        adosql.SetQuery = @"UPDATE tb_b_Dily
	                                        SET Id_Table = 74
		                                        ,Datum = @Datum
		                                        ,MachineName = @MachineName
		                                        ,UserName = @UserName
		                                        ,LogonName = @LogonName		                                       
		                                        ,col_Material = @col_Material		                                                                                
		                                        ,col_Materialbezeichnung = @col_Materialbezeichnung
		                                        ,col_Me = @col_Me
		                                        ,col_Norm = @col_Norm
		                                        ,col_Werkstoff = @col_Werkstoff
		                                        ,col_Typ = @col_Typ		                                        
		                                        ,col_Tloustka = @col_Tloustka
		                                        ,col_Delka = @col_Delka		                                        
		                                        ,col_Poznamka = @col_Poznamka
	                                        WHERE Id=@Id";
                                        adosql.AddParameter("@Id", id);
                                    }

                                    adosql.AddParameter("@col_Material", cv);
                                    
                                    if (dtPostup.Rows[p]["col_Jedn"].ToString().ToUpper() != "MIN" && dtPostup.Rows[p]["col_TextOp"].ToString() != "")
                                        adosql.AddParameter("@col_Materialbezeichnung", dtPostup.Rows[p]["col_TextOp"].ToString());
                                    else
                                        adosql.AddParameter("@col_Materialbezeichnung", dtPostup.Rows[p]["Nazev"].ToString());

                                    adosql.AddParameter("@col_Me", "ST");
                                    adosql.AddParameter("@col_Norm", dtPostup.Rows[p]["Pom4"].ToString());
                                    adosql.AddParameter("@col_Werkstoff", dtPostup.Rows[p]["Pom6"].ToString());
                                    adosql.AddParameter("@col_Typ", barva);

                                    if (Ev.fce.IsDouble(dtPostup.Rows[p]["Pom5"].ToString()))
                                        adosql.AddParameterAsDouble("@col_Tloustka", dtPostup.Rows[p]["Pom5"].ToString(), "");
                                    else adosql.AddParameter("@col_Tloustka", DBNull.Value);

                                    if (dtPostup.Rows[p]["col_Jedn"].ToString().ToUpper() == "M" && Ev.fce.IsDouble(dtPostup.Rows[p]["col_VykonyTAC"].ToString()))
                                        adosql.AddParameterAsDouble("@col_Delka", dtPostup.Rows[p]["col_VykonyTAC"].ToString(), "");
                                    else adosql.AddParameter("@col_Delka", DBNull.Value);

                                    adosql.AddParameter("@col_Poznamka", dtPostup.Rows[p]["col_poznamka"].ToString());

                                    adosql.AddParameter("@MachineName", Environment.MachineName);
                                    adosql.AddParameter("@UserName", Environment.UserName);
                                    adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                    adosql.AddParameter("@Datum", DateTime.Now);

                                    adosql.ExcecuteCommandTransaction();

                                    adosql.SetQuery = $"SELECT Id FROM tb_b_Dily WHERE col_Material = @cv AND Storno = 0;";
                                    adosql.AddParameter("@cv", cv);
                                    int Idparent = adosql.ReturnIntOneValueTransaction();

                                    adosql.SetQuery = @"INSERT INTO tb_b_DilySestavy (Id_Table, col_Pozice, col_Pocet, col_Material, col_Poznamka, Datum, MachineName, UserName, LogonName)
                                                VALUES (
                                            75, @col_Pozice, @col_Pocet, @col_Material, @col_Poznamka, @Datum, @MachineName, @UserName, @LogonName)";

                                    if (Ev.fce.IsInteger(dtPostup.Rows[p]["Pozice"].ToString()))
                                        adosql.AddParameter("@col_Pozice", dtPostup.Rows[p]["Pozice"].ToString());
                                    else
                                        adosql.AddParameter("@col_Pozice", "");

                                    adosql.AddParameter("@col_Pocet", dtPostup.Rows[p]["PocKs"].ToString());
                                    adosql.AddParameter("@col_Material", Idparent);
                                    adosql.AddParameter("@col_Poznamka", dtPostup.Rows[p]["col_poznamka"].ToString());
                                    adosql.AddParameter("@MachineName", Environment.MachineName);
                                    adosql.AddParameter("@UserName", Environment.UserName);
                                    adosql.AddParameter("@LogonName", Ev.App.LogonName);
                                    adosql.AddParameter("@Datum", DateTime.Now);

                                    adosql.ExcecuteCommandTransaction();

                                    adosql.SetQuery = @"INSERT INTO tb_a_SpojTab	(Id_Tabulky, Id_ZaznamuT, Id_ZaznamuP, Id_Typ)
	                                        VALUES (57, (SELECT PO.Id FROM tb_b_DbPolozek AS PO WHERE PO.col_Vyrobek=@cv), (SELECT MAX(DS.Id) FROM tb_b_DilySestavy AS DS), 75);";

                                    adosql.AddParameter("@cv", polozka);
                                    adosql.ExcecuteCommandTransaction();
                                }
                            }
                        }

                        // Progress after all sheets of the item; same formula as in the N/A
                        // branch.
                        double procenta = (i + 1d) / dgv.Rows.Count * 100d;
                        backgroundWorker1.ReportProgress((int)procenta);
                    }                                                  
                }

                if(pocPolozekOK > 0)
                    adosql.ConfirmTransaction();
                // The BOM reads opened a transaction on the save database; ending it frees the file for the next run.
                adosqlBRISALIO.RejectTransaction();

                // Success path: final status, bar reset to 0, and true lets DoWork leave e.Cancel
                // false.
                lblStav.Invoke((Action)(() => lblStav.Text = "Hotovo"));
                backgroundWorker1.ReportProgress(0);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from the workbook, a query or parsing, lands here for the whole
                // run; both connections get RejectTransaction, and the message with the zero-based
                // grid row goes into errMsg for RunWorkerCompleted.
                adosql.RejectTransaction();
                adosqlBRISALIO.RejectTransaction();
                errMsg = "Chyba na řádku č. " + radek + ", " + ex.Message;
                lblStav.Invoke((Action)(() => lblStav.Text = "Chyba na řádku č. " + radek + ", " + ex.Message));
                backgroundWorker1.ReportProgress(0);
                return false;
            }
        }

        /// <summary>
        /// Removes all items; the button is disabled during a run, so the rows Zpracuj reads stay
        /// in place.
        /// </summary>
        private void btnVycistit_Click(object sender, EventArgs e)
        {
            dgv.Rows.Clear();
        }

        /// <summary>
        /// Saves control values for the next Load and, after a successful run, sets DialogResult to
        /// OK so the caller can tell that work was done.
        /// </summary>
        private void frmPropojeniBRISALIO_FormClosing(object sender, FormClosingEventArgs e)
        {
            Ev.saveAndLoadFrm pocatek = new Ev.saveAndLoadFrm();
            pocatek.SaveFormControls(this);

            if(bOK)
                this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns the 1-based column in row 1 whose text equals nazev exactly, case included, or 0
        /// when none does; callers treat 0 as absent. Headers 1, 3 and 5 in the first three columns
        /// give 2 for "3".
        /// </summary>
        int findColumn(string nazev, ExcelWorksheet ws, int lastCol)
        {
            for (int i = 1; i <= lastCol; i++)
            {
                if((ws.Cells[1, i]).Value.NullSafeToString() == nazev)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the first row from 2 to lastRow whose column 1 equals co and whose colTop cell
        /// reads TOP, both compared in upper case, or -1. Row 1 is passed over as the header row,
        /// and a lastRow of -1 means the sheet's row count is used. Zpracuj only calls it with a
        /// positive colTop.
        /// </summary>
        public int findRadek(string co, ExcelWorksheet ws, int lastRow = -1, int colTop = -1)
        {
            co = co.ToUpper();
            if (lastRow == -1) lastRow = ws.Dimension.Rows;
            for (int i = 2; i <= lastRow; i++)
            {
                if((ws.Cells[i, 1]).Value.NullSafeToString().ToUpper() == co && (ws.Cells[i, colTop]).Value.NullSafeToString().ToUpper() == "TOP")
                {
                    return i;
                }
            }
            return -1;
        }
               
        /// <summary>
        /// Runs Zpracuj on the worker thread; a false result sets e.Cancel, which
        /// RunWorkerCompleted then sees as Cancelled.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Cancel = !Zpracuj();            
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; Zpracuj reports only values from 0 to 100, which fit the
            // bar's default range.
            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Turns back on the controls disabled in btnZpracovat_Click, then shows errMsg for a
        /// failed run or Hotovo for a finished one; only the latter sets bOK, which FormClosing
        /// turns into DialogResult.OK.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            dgv.Enabled = true;
            btnVycistit.Enabled = true;
            btnNacistZeSchranky.Enabled = true;

            if (e.Cancelled)
            {
                if (errMsg != "")
                    MessageBox.Show(errMsg);
                else MessageBox.Show("Zrušeno");
            }
            else
            {
                MessageBox.Show("Hotovo");
                bOK = true;
            }
        }

        /// <summary>
        /// Exports the grid, items and both status columns, through Ev.ExporToOXML.
        /// </summary>
        private void btnExportExcel_Click(object sender, EventArgs e)
        {
            Ev.ExporToOXML ex = new Ev.ExporToOXML();
            ex.ExportDoXlsx(dgv, true);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtCestaBRISALIO;
        private System.Windows.Forms.Button btnProchazet;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnZpracovat;
        /// <summary>
        /// Column 0 holds the item text; columns 1 and 2 are read-only and get OK or N/A from
        /// Zpracuj for the save database and the price list.
        /// </summary>
        private System.Windows.Forms.DataGridView dgv;
        private System.Windows.Forms.Button btnNacistZeSchranky;
        private System.Windows.Forms.Button btnVycistit;
        private System.Windows.Forms.RadioButton rbAktualizace;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtCenik;
        private System.Windows.Forms.Button btnProchazetCenik;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_Polozka;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_OKTPV;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_OKH;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lblStav;
        /// <summary>
        /// WorkerReportsProgress is switched on in InitializeComponent, which ReportProgress needs.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnExportExcel;
        /// <summary>
        /// Set only after a run that was not cancelled; read when the form closes.
        /// </summary>
        private bool bOK;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: builds the controls, wires the click, worker and form events to the
        /// handlers above, and adds the grid columns in the order that Cells[0], Cells[1] and
        /// Cells[2] rely on in code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPropojeniBRISALIO));
            this.label1 = new System.Windows.Forms.Label();
            this.txtCestaBRISALIO = new System.Windows.Forms.TextBox();
            this.btnProchazet = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.btnZpracovat = new System.Windows.Forms.Button();
            this.dgv = new System.Windows.Forms.DataGridView();
            this.col_Polozka = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_OKTPV = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_OKH = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnNacistZeSchranky = new System.Windows.Forms.Button();
            this.btnVycistit = new System.Windows.Forms.Button();
            this.rbAktualizace = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.txtCenik = new System.Windows.Forms.TextBox();
            this.btnProchazetCenik = new System.Windows.Forms.Button();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblStav = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnExportExcel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgv)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Cesta BRISALIO";
            // 
            // txtCestaBRISALIO
            // 
            this.txtCestaBRISALIO.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCestaBRISALIO.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCestaBRISALIO.Location = new System.Drawing.Point(113, 12);
            this.txtCestaBRISALIO.Name = "txtCestaBRISALIO";
            this.txtCestaBRISALIO.Size = new System.Drawing.Size(620, 20);
            this.txtCestaBRISALIO.TabIndex = 1;
            // 
            // btnProchazet
            // 
            this.btnProchazet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnProchazet.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnProchazet.Location = new System.Drawing.Point(743, 12);
            this.btnProchazet.Name = "btnProchazet";
            this.btnProchazet.Size = new System.Drawing.Size(84, 23);
            this.btnProchazet.TabIndex = 2;
            this.btnProchazet.Text = "Procházet";
            this.btnProchazet.UseVisualStyleBackColor = true;
            this.btnProchazet.Click += new System.EventHandler(this.btnProchazet_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 85);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(151, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Seznam položek pro propojení";
            // 
            // btnZpracovat
            // 
            this.btnZpracovat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnZpracovat.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnZpracovat.Location = new System.Drawing.Point(743, 435);
            this.btnZpracovat.Name = "btnZpracovat";
            this.btnZpracovat.Size = new System.Drawing.Size(84, 44);
            this.btnZpracovat.TabIndex = 2;
            this.btnZpracovat.Text = "Zpracovat";
            this.btnZpracovat.UseVisualStyleBackColor = true;
            this.btnZpracovat.Click += new System.EventHandler(this.btnZpracovat_Click);
            // 
            // dgv
            // 
            this.dgv.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgv.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgv.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.col_Polozka,
            this.col_OKTPV,
            this.col_OKH});
            this.dgv.Location = new System.Drawing.Point(12, 105);
            this.dgv.Name = "dgv";
            this.dgv.Size = new System.Drawing.Size(721, 374);
            this.dgv.TabIndex = 3;
            // 
            // col_Polozka
            // 
            this.col_Polozka.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.col_Polozka.HeaderText = "Položka";
            this.col_Polozka.Name = "col_Polozka";
            // 
            // col_OKTPV
            // 
            this.col_OKTPV.HeaderText = "BRISALIO OK";
            this.col_OKTPV.Name = "col_OKTPV";
            this.col_OKTPV.ReadOnly = true;
            this.col_OKTPV.Width = 50;
            // 
            // col_OKH
            // 
            this.col_OKH.HeaderText = "Ceník OK";
            this.col_OKH.Name = "col_OKH";
            this.col_OKH.ReadOnly = true;
            this.col_OKH.Width = 50;
            // 
            // btnNacistZeSchranky
            // 
            this.btnNacistZeSchranky.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNacistZeSchranky.Location = new System.Drawing.Point(743, 105);
            this.btnNacistZeSchranky.Name = "btnNacistZeSchranky";
            this.btnNacistZeSchranky.Size = new System.Drawing.Size(84, 42);
            this.btnNacistZeSchranky.TabIndex = 2;
            this.btnNacistZeSchranky.Text = "Načíst ze schránky";
            this.btnNacistZeSchranky.UseVisualStyleBackColor = true;
            this.btnNacistZeSchranky.Click += new System.EventHandler(this.btnNacistZeSchranky_Click);
            // 
            // btnVycistit
            // 
            this.btnVycistit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnVycistit.Location = new System.Drawing.Point(743, 153);
            this.btnVycistit.Name = "btnVycistit";
            this.btnVycistit.Size = new System.Drawing.Size(84, 43);
            this.btnVycistit.TabIndex = 4;
            this.btnVycistit.Text = "Vyčistit tabulku";
            this.btnVycistit.UseVisualStyleBackColor = true;
            this.btnVycistit.Click += new System.EventHandler(this.btnVycistit_Click);
            // 
            // rbAktualizace
            // 
            this.rbAktualizace.AutoSize = true;
            this.rbAktualizace.Location = new System.Drawing.Point(743, 324);
            this.rbAktualizace.Name = "rbAktualizace";
            this.rbAktualizace.Size = new System.Drawing.Size(122, 17);
            this.rbAktualizace.TabIndex = 5;
            this.rbAktualizace.TabStop = true;
            this.rbAktualizace.Text = "Aktualizovat položky";
            this.rbAktualizace.UseVisualStyleBackColor = true;
            this.rbAktualizace.Visible = false;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new System.Drawing.Point(743, 347);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(101, 17);
            this.radioButton2.TabIndex = 5;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Přepsat položky";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 43);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(85, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Ceník ELLEDOR";
            // 
            // txtCenik
            // 
            this.txtCenik.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCenik.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCenik.Location = new System.Drawing.Point(113, 38);
            this.txtCenik.Name = "txtCenik";
            this.txtCenik.Size = new System.Drawing.Size(620, 20);
            this.txtCenik.TabIndex = 1;
            // 
            // btnProchazetCenik
            // 
            this.btnProchazetCenik.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnProchazetCenik.Location = new System.Drawing.Point(743, 38);
            this.btnProchazetCenik.Name = "btnProchazetCenik";
            this.btnProchazetCenik.Size = new System.Drawing.Size(84, 23);
            this.btnProchazetCenik.TabIndex = 2;
            this.btnProchazetCenik.Text = "Procházet";
            this.btnProchazetCenik.UseVisualStyleBackColor = true;
            this.btnProchazetCenik.Click += new System.EventHandler(this.btnProchazetCenik_Click);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dataGridViewTextBoxColumn1.HeaderText = "Položka";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.HeaderText = "OK";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.ReadOnly = true;
            this.dataGridViewTextBoxColumn2.Width = 50;
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.HeaderText = "Ceník OK";
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            this.dataGridViewTextBoxColumn3.ReadOnly = true;
            this.dataGridViewTextBoxColumn3.Width = 50;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(12, 502);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(815, 23);
            this.progressBar1.TabIndex = 6;
            // 
            // lblStav
            // 
            this.lblStav.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblStav.AutoSize = true;
            this.lblStav.Location = new System.Drawing.Point(16, 485);
            this.lblStav.Name = "lblStav";
            this.lblStav.Size = new System.Drawing.Size(44, 13);
            this.lblStav.TabIndex = 7;
            this.lblStav.Text = "Průběh:";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(12, 73);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(815, 2);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            // 
            // btnExportExcel
            // 
            this.btnExportExcel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExportExcel.Location = new System.Drawing.Point(743, 262);
            this.btnExportExcel.Name = "btnExportExcel";
            this.btnExportExcel.Size = new System.Drawing.Size(84, 43);
            this.btnExportExcel.TabIndex = 4;
            this.btnExportExcel.Text = "Exportovat do Excelu";
            this.btnExportExcel.UseVisualStyleBackColor = true;
            this.btnExportExcel.Click += new System.EventHandler(this.btnExportExcel_Click);
            // 
            // frmPropojeniBRISALIO
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(839, 526);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblStav);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.rbAktualizace);
            this.Controls.Add(this.btnExportExcel);
            this.Controls.Add(this.btnVycistit);
            this.Controls.Add(this.dgv);
            this.Controls.Add(this.btnNacistZeSchranky);
            this.Controls.Add(this.btnZpracovat);
            this.Controls.Add(this.btnProchazetCenik);
            this.Controls.Add(this.btnProchazet);
            this.Controls.Add(this.txtCenik);
            this.Controls.Add(this.txtCestaBRISALIO);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmPropojeniBRISALIO";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Propojení BRISALIO";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmPropojeniBRISALIO_FormClosing);
            this.Load += new System.EventHandler(this.frmPropojeniBRISALIO_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgv)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
