/*
 * Exports a WinForms DataGridView to an .xlsx workbook through EPPlus (OfficeOpenXml).
 * ExportDoXlsx chooses the target path from a save dialog, a preset path or a temp file. It then
 * writes an optional title and a key/value block, and calls ExportRow once per grid row for the
 * first sheet. When a split column is given, it calls ExportRow a second time for a sheet named
 * after that row's value. Afterwards each sheet can get a SUM row and is styled by SetExcelDesign
 * before the package is saved. The properties must be set before the export call, because they
 * decide the row layout, which cells and rows are blanked or hidden, and where images are read
 * from.
 */
namespace Ev
{
    using OfficeOpenXml;
    using OfficeOpenXml.Drawing;
    using OfficeOpenXml.Style;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Each export opens and saves its own ExcelPackage, but the settings fields and
    /// varFormatSloupcu stay on the instance between calls.
    /// </summary>
    public class ExporToOXML
    {
        /// <summary>
        /// Set through OnlyVisibleCell and read only by ExportRow when deciding whether to leave
        /// repeated values blank.
        /// </summary>
        private bool inOnlyVisibleCell = false;
        /// <summary>
        /// When true, grid rows that are not Visible are still written, but their sheet row is
        /// marked Hidden. Their values therefore stay inside the SUM range.
        /// </summary>
        private bool inOnlyVisibleRow = false;
        /// <summary>
        /// Reset from colCount on every export call. ExportRow blanks only grid columns j with
        /// outColCnt - 1 &gt; j. With the default 0 that test is false for every j, so nothing is
        /// blanked; with 3, only columns 0 and 1 can be.
        /// </summary>
        private int outColCnt = 0;
        /// <summary>
        /// Write-only switch for the totals row that ExportDoXlsx adds under each sheet's data.
        /// </summary>
        private bool inVytvoritSoucet = false;
        /// <summary>
        /// A non-empty title pushes the whole layout down one row. SetExcelDesign writes it in cell
        /// A1 of every sheet.
        /// </summary>
        private string varNazev = string.Empty;
        /// <summary>
        /// When non-empty, the save dialog is skipped and this name is used instead. The last
        /// folder is not stored and the user is not asked to open the file.
        /// </summary>
        private string varPuvodniNazevSouboru = string.Empty;
        private List<string> varExportovanePozadavkyArr = new List<string>();
        /// <summary>
        /// Name of the sheet that receives every grid row. If a split value is turned into this
        /// same name, Worksheets.Add raises an exception, which the outer catch logs.
        /// </summary>
        private string varFirstWsName = q.ci(1369360460);
        /// <summary>
        /// False writes to a temp file, with no dialog.
        /// </summary>
        public bool SaveToFile = true;
        /// <summary>
        /// Used for the image lookup only while varIdFkTable is -1.
        /// </summary>
        private int varIdTable = -1;
        /// <summary>
        /// Any value other than -1 switches the image lookup to the query built from varColNameFK
        /// and varTableName.
        /// </summary>
        private int varIdFkTable = -1;
        private string varTableName = string.Empty;
        private string varColNameFK = string.Empty;
        /// <summary>
        /// Keyed by zero-based sheet column (c - 1). Holds the width set for image columns. It is
        /// only written here and keeps its entries across exports on the same instance.
        /// </summary>
        private Dictionary<int, double> varFormatSloupcu = new Dictionary<int, double>();

        public ExporToOXML()
        {
        }

        public string Nazev
        {
            get
            {
                return this.varNazev;
            }
            set
            {
                this.varNazev = value;
            }
        }

        public bool VytvoritSoucet
        {
            set
            {
                this.inVytvoritSoucet = value;
            }
        }

        public bool OnlyVisibleCell
        {
            get
            {
                return this.inOnlyVisibleCell;
            }
            set
            {
                this.inOnlyVisibleCell = value;
            }
        }

        public bool OnlyVisibleRow
        {
            set
            {
                this.inOnlyVisibleRow = value;
            }
        }

        public string FilePath
        {
            set
            {
                this.varPuvodniNazevSouboru = value;
            }
        }

        public List<string> ColumnsToExport
        {
            get
            {
                return this.varExportovanePozadavkyArr;
            }
            set
            {
                this.varExportovanePozadavkyArr = value;
            }
        }

        public string FirstWsName
        {
            get
            {
                return this.varFirstWsName;
            }
            set
            {
                this.varFirstWsName = value;
            }
        }

        public int IdTable
        {
            get
            {
                return this.varIdTable;
            }
            set
            {
                this.varIdTable = value;
            }
        }

        public int IdFkTable
        {
            get
            {
                return this.varIdFkTable;
            }
            set
            {
                this.varIdFkTable = value;
            }
        }

        public string ColNameFK
        {
            get
            {
                return this.varColNameFK;
            }
            set
            {
                this.varColNameFK = value;
            }
        }

        public string TableName
        {
            get
            {
                return this.varTableName;
            }
            set
            {
                this.varTableName = value;
            }
        }

        /// <summary>
        /// Passes an empty dictionary, so no key/value block is written. Example: with a title,
        /// fPrvni goes from 2 to 3 and the header lands on row 3.
        /// </summary>
        public void ExportDoXlsx(DataGridView g, bool onlyVisible = true, int colCount = 0, int idxDivideByCol = -1, bool vcObrazku = false, int velikostObr = -1)
        {
            this.outColCnt = colCount;
            Dictionary<string, string> dir = new Dictionary<string, string>();
            this.ExportDoXlsx(dir, g, onlyVisible, this.outColCnt, idxDivideByCol, vcObrazku, velikostObr);
        }

        /// <summary>
        /// dir entries go at the top as key/value rows. onlyVisible drops hidden grid columns.
        /// idxDivideByCol is the grid column whose value picks an extra sheet per row. vcObrazku
        /// adds image columns and a splash screen. velikostObr 0, 1 or 2 scales images to 128, 64
        /// or 32 pixels; any other value keeps their size.
        /// </summary>
        public void ExportDoXlsx(Dictionary<string, string> dir, DataGridView g, bool onlyVisible = true, int colCount = 0, int idxDivideByCol = -1, bool vcObrazku = false, int velikostObr = -1)
        {
            this.outColCnt = colCount;
            string filePath = string.Empty;
            // The dialog is created even when SaveToFile is false. It is disposed on cancel, or at
            // the shared Dispose after the path is known.
            SaveFileDialog dialog = new SaveFileDialog();
            if (this.SaveToFile)
            {
                dialog.Filter = q.ci(1369360503);
                if (onlyVisible)
                {
                    dialog.Title = q.ci(1369360422);
                }
                else
                {
                    dialog.Title = q.ci(1369360569);
                }
                dialog.FileName = DateTime.Now.ToShortDateString() + q.ci(1369365782) + fce.RemoveIllegalFileNameChars(this.Nazev, string.Empty);
                dialog.InitialDirectory = fce.GetLastOpenFolder();
                // The suggested name is made unique against the last used folder with the
                // extension attached. Only the file name without the extension is put back into
                // the dialog.
                string pth = fce.GetUniqueFilename(Path.Combine(dialog.InitialDirectory, dialog.FileName + q.ci(1369360136)));
                dialog.FileName = Path.GetFileNameWithoutExtension(pth);
                if (this.varPuvodniNazevSouboru == string.Empty)
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        dialog.Dispose();
                        return;
                    }
                }
                else
                {
                    dialog.FileName = this.varPuvodniNazevSouboru;
                }
                filePath = dialog.FileName;
                // The last five characters of the chosen path are compared case-insensitively with
                // the extension string. The extension is appended when they differ, for example
                // when the user typed a bare name.
                int maxLength = 5;
                if (fce.Right(filePath, maxLength).ToLower() != q.ci(1369360136).ToLower())
                {
                    filePath = filePath + q.ci(1369360136);
                }
            }
            else
            {
                // GetTempFileName creates an empty file. It is renamed to the new extension, and
                // the empty file is then removed by the File.Exists check below, so EPPlus starts
                // a new workbook.
                filePath = Path.GetTempFileName();
                string extension = q.ci(1369360136);
                File.Move(filePath, Path.ChangeExtension(filePath, extension));
                filePath = Path.ChangeExtension(filePath, extension);
            }
            dialog.Dispose();
            // A file that is in use only produces a message. Nothing is written and no exception
            // is raised.
            if (fce.FileInUse(filePath))
            {
                MessageBox.Show(string.Format(q.ci(1369360180), filePath), App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                // ExcelPackage(FileInfo) opens an existing file's content. Deleting the file first
                // makes the export start from an empty workbook.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                FileInfo file = new FileInfo(filePath);
                DateTime tbeg = DateTime.Now;
                new SplashScreenFormEV();
                try
                {
                    if (vcObrazku)
                    {
                        // The splash runs on a background thread so it cannot keep the process
                        // alive. The short sleeps give that thread time to start before its status
                        // text is set.
                        Thread workerSplash = new Thread(new ThreadStart(SplashScreenEV.ShowSplashScreen));
                        workerSplash.IsBackground = true;
                        workerSplash.Start();
                        Thread.Sleep(10);
                        SplashScreenEV.UdpateStatusText(q.ci(1369359897));
                        Thread.Sleep(10);
                        SplashScreenEV.UdpateStatusText(q.ci(1369359897));
                    }
                    using (ExcelPackage package = new ExcelPackage(file))
                    {
                        ExcelWorksheet wsh = package.Workbook.Worksheets.Add(this.varFirstWsName);
                        // fPrvni is the next row to write and becomes the header row. SecondRow is
                        // where the key/value block starts. Both start at 2 when a title takes row
                        // 1.
                        int fPrvni = 1;
                        int SecondRow = 1;
                        if (this.varNazev != string.Empty)
                        {
                            fPrvni = 2;
                            SecondRow = 2;
                        }
                        foreach (KeyValuePair<string, string> item in dir)
                        {
                            wsh.Cells[fPrvni, 1].Value = item.Key;
                            string txt = item.Value;
                            // Values that pass fce.IsDouble are stored as numbers, so Excel can
                            // calculate with them. Other values stay text.
                            if (fce.IsDouble(txt))
                            {
                                wsh.Cells[fPrvni, 2].Value = double.Parse(txt);
                            }
                            else
                            {
                                wsh.Cells[fPrvni, 2].Value = txt;
                            }
                            fPrvni++;
                        }
                        ExcelRange rngLeft = wsh.Cells[SecondRow, 1];
                        if (dir.Count > 0)
                        {
                            // The block covers SecondRow through SecondRow + Count - 1 in columns
                            // A–B. Example: a title and 3 entries give rows 2–4.
                            rngLeft = wsh.Cells[SecondRow, 1, (SecondRow + dir.Count) - 1, 2];
                            rngLeft.AutoFitColumns();
                            Border border = rngLeft.Style.Border;
                            border.Bottom.Style = border.Top.Style = border.Left.Style = border.Right.Style = ExcelBorderStyle.Thin;
                        }
                        // Leaves one empty row below the key/value block. From here on fPrvni is
                        // the header row and data starts one row below it.
                        fPrvni++;
                        int kRow = 1;
                        // Counts text, check box and combo box columns only. Image columns are not
                        // included in the width used for autofit and borders.
                        int cntCols = this.GetVisibleColumnCountInDataGridView(g, onlyVisible);
                        // Maps a converted sheet name to the zero-based offset of the last row
                        // written to that sheet.
                        Dictionary<string, int> posledniRadekListu = new Dictionary<string, int>();
                        for (int i = 0; i < g.Rows.Count; i++)
                        {
                            if (vcObrazku)
                            {
                                SplashScreenEV.UdpateStatusText(q.ci(1369359924) + ((i + 1)).ToString());
                            }
                            // Rows whose split value is empty go only to the first sheet. A new
                            // sheet gets offset 0 and its own header row. An existing sheet's
                            // offset is raised before writing. Example: values A, B, A give sheet
                            // A offsets 0 and 1, and sheet B offset 0.
                            if (idxDivideByCol > -1)
                            {
                                string ws = fce.NullSafeToString(g[idxDivideByCol, i].Value);
                                if (!string.IsNullOrEmpty(ws))
                                {
                                    ws = fce.nazevListuProExcel(ws);
                                    if (posledniRadekListu.ContainsKey(ws))
                                    {
                                        posledniRadekListu[ws]++;
                                        ExcelWorksheet wsc = package.Workbook.Worksheets[ws];
                                        this.ExportRow(g, wsc, i, fPrvni, onlyVisible, false, posledniRadekListu[ws], vcObrazku, velikostObr);
                                    }
                                    else
                                    {
                                        ExcelWorksheet wse = package.Workbook.Worksheets.Add(ws);
                                        posledniRadekListu.Add(ws, 0);
                                        this.ExportRow(g, wse, i, fPrvni, onlyVisible, true, posledniRadekListu[ws], vcObrazku, velikostObr);
                                    }
                                }
                            }
                            // Every row also goes to the first sheet, at its grid index, with the
                            // header written only for row 0.
                            this.ExportRow(g, wsh, i, fPrvni, onlyVisible, i == 0, -1, vcObrazku, velikostObr);
                        }
                        // Worksheets are indexed from 1 here, and index 1 is the sheet added
                        // first, which holds all rows.
                        for (int cisloListu = 1; cisloListu <= package.Workbook.Worksheets.Count; cisloListu++)
                        {
                            string cFrml;
                            int pocetRadku = -1;
                            if (cisloListu == 1)
                            {
                                // The first sheet holds every grid row, so its row count is the
                                // grid's. A split sheet holds its last offset + 1 rows; for
                                // example, 5 rows give offset 4 and pocetRadku 5.
                                pocetRadku = g.Rows.Count;
                            }
                            else
                            {
                                // The sheet's own name is converted again so it matches the key
                                // stored when the sheet was created.
                                string nazevListu = fce.nazevListuProExcel(package.Workbook.Worksheets[cisloListu].Name);
                                pocetRadku = posledniRadekListu[nazevListu] + 1;
                            }
                            if (this.inVytvoritSoucet)
                            {
                                // kRow follows the same column filter as ExportRow, including
                                // image columns when vcObrazku is set. It advances for every
                                // exported column, whether summed or not, so each formula lands
                                // under its own column.
                                kRow = 1;
                                for (int jCol = 0; jCol < g.Columns.Count; jCol++)
                                {
                                    if ((g.Columns[jCol].GetType() == typeof(DataGridViewTextBoxColumn)) || (g.Columns[jCol].GetType() == typeof(DataGridViewCheckBoxColumn)) || (g.Columns[jCol].GetType() == typeof(DataGridViewComboBoxColumn)) || ((g.Columns[jCol].GetType() == typeof(DataGridViewImageColumn)) && vcObrazku))
                                    {
                                        if (g.Columns[jCol].Visible || !onlyVisible)
                                        {
                                            // A column is summed when its ValueType is double,
                                            // decimal or long, or when its format string starts
                                            // with one of the two letters tested. Columns whose
                                            // DataPropertyName is one of the three excluded names
                                            // are skipped.
                                            if ((g.Columns[jCol].ValueType == typeof(double)) || (g.Columns[jCol].ValueType == typeof(decimal)) || (g.Columns[jCol].ValueType == typeof(long)) || ((g.Columns[jCol].DefaultCellStyle.Format.Length > 0) && (g.Columns[jCol].DefaultCellStyle.Format.First<char>().ToString().ToUpper() == q.ci(1369360077))) || ((g.Columns[jCol].DefaultCellStyle.Format.Length > 0) && (g.Columns[jCol].DefaultCellStyle.Format.First<char>().ToString().ToUpper() == q.ci(1369360117))))
                                            {
                                                if ((g.Columns[jCol].DataPropertyName != q.ci(1369366373)) && (g.Columns[jCol].DataPropertyName != q.ci(1369360125)) && (g.Columns[jCol].DataPropertyName != q.ci(1369360106)))
                                                {
                                                    // The sum runs from row fPrvni+1 to row fPrvni+pocetRadku and is
                                                    // written to row fPrvni+pocetRadku+1. Example: with a title, no
                                                    // dir entries and 10 rows, the header is row 3, the
                                                    // data is rows 4–13 and the total goes to row 14.
                                                    // The range start follows the header row.
                                                    cFrml = string.Concat(q.ci(1369360026), package.Workbook.Worksheets[cisloListu].Cells[fPrvni + 1, kRow].Address, q.ci(1369364724), package.Workbook.Worksheets[cisloListu].Cells[fPrvni + pocetRadku, kRow].Address, q.ci(1369360005));
                                                    package.Workbook.Worksheets[cisloListu].Cells[fPrvni + pocetRadku + 1, kRow].Formula = cFrml;
                                                }
                                            }
                                            // This step runs for every exported column, including
                                            // those that get no formula.
                                            kRow++;
                                        }
                                    }
                                }
                                package.Workbook.Worksheets[cisloListu].Cells[fPrvni + pocetRadku + 1, 1, fPrvni + pocetRadku + 1, kRow].Style.Font.Bold = true;
                                // Counts the totals row, so SetExcelDesign's borders and autofit
                                // extend down to it.
                                pocetRadku++;
                            }
                            this.SetExcelDesign(package.Workbook.Worksheets[cisloListu], SecondRow, cntCols, fPrvni, pocetRadku);
                        }
                        if (vcObrazku)
                        {
                            // The splash is closed before Save, so it does not stay open during
                            // the message box that follows.
                            SplashScreenEV.CloseSplashScreen();
                        }
                        package.Save();
                        // The folder is remembered and the open prompt shown only when no preset
                        // path was given. The caption includes the time elapsed since tbeg.
                        if (this.varPuvodniNazevSouboru == string.Empty)
                        {
                            fce.SaveLastOpenFolder(Path.GetDirectoryName(filePath));
                            DialogResult dr = MessageBox.Show(q.ci(1369360013) + filePath + q.ci(1369360044), App.AppName + q.ci(1369359713) + fce.dobaTrvani(tbeg) + q.ci(1369360005), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                            if (dr == DialogResult.Yes)
                            {
                                // Opens the saved file with its associated program through the
                                // shell.
                                System.Diagnostics.Process.Start(filePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure after the path check, including in ExportRow or Save, closes the
                    // splash and is passed to ErrToLog instead of being rethrown.
                    if (vcObrazku)
                    {
                        SplashScreenEV.CloseSplashScreen();
                    }
                    new ErrToLog(q.ci(1369359722), ex, string.Empty, true, App.AppName);
                }
            }
        }

        /// <summary>
        /// Writes grid row r to one sheet. rowFrom is r on the first sheet and the sheet's own
        /// offset (rowOffset) on a split sheet; data lands on row fPrvni+1+rowFrom. When saveFirst is
        /// true, the header and column number formats are written too. Those formats are set only
        /// once, from the first row.
        /// </summary>
        private void ExportRow(DataGridView g, ExcelWorksheet wsh, int r, int fPrvni, bool onlyVisible, bool saveFirst, int rowOffset, bool vcObrazku, int velikostObr)
        {
            // c is the 1-based sheet column. It advances only for exported grid columns, so c and
            // j drift apart whenever a column is skipped.
            int c = 1;
            int rowFrom = r;
            if (rowOffset != -1)
            {
                rowFrom = rowOffset;
            }
            for (int j = 0; j < g.Columns.Count; j++)
            {
                if (((g.Columns[j].GetType() == typeof(DataGridViewTextBoxColumn)) || (g.Columns[j].GetType() == typeof(DataGridViewCheckBoxColumn)) || (g.Columns[j].GetType() == typeof(DataGridViewComboBoxColumn)) || ((g.Columns[j].GetType() == typeof(DataGridViewImageColumn)) && vcObrazku)) && (g.Columns[j].Visible || !onlyVisible))
                {
                    string str;
                    DateTime Dt;
                    if (saveFirst)
                    {
                        wsh.Cells[fPrvni, c].Value = g.Columns[j].HeaderText;
                        wsh.Cells[fPrvni, c].Style.Font.Bold = true;
                        // DateTime columns take their .NET format string as the Excel number
                        // format unchanged. Numeric columns go through
                        // GetExcelFormatFromDotNetFormat, and an empty result leaves Excel's
                        // default.
                        if (g.Columns[j].ValueType == typeof(DateTime))
                        {
                            wsh.Column(c).Style.Numberformat.Format = g.Columns[j].DefaultCellStyle.Format;
                        }
                        else if ((((g.Columns[j].ValueType == typeof(double)) || (g.Columns[j].ValueType == typeof(decimal))) || ((g.Columns[j].DefaultCellStyle.Format.Length > 0) && (g.Columns[j].DefaultCellStyle.Format.First<char>().ToString().ToUpper() == q.ci(1369360117)))) || ((g.Columns[j].DefaultCellStyle.Format.Length > 0) && (g.Columns[j].DefaultCellStyle.Format.First<char>().ToString().ToUpper() == q.ci(1369360077))))
                        {
                            string excelFormat = this.GetExcelFormatFromDotNetFormat(g.Columns[j].DefaultCellStyle.Format);
                            if (!string.IsNullOrEmpty(excelFormat))
                            {
                                wsh.Column(c).Style.Numberformat.Format = excelFormat;
                            }
                        }
                        else if (fce.NullSafeToString(g.Columns[j].DefaultCellStyle.Format) != null)
                        {
                            str = this.GetExcelFormatFromDotNetFormat(g.Columns[j].DefaultCellStyle.Format);
                            if (!string.IsNullOrEmpty(str))
                            {
                                wsh.Column(c).Style.Numberformat.Format = str;
                            }
                        }
                    }
                    // With OnlyVisibleCell set, a value is left blank when column 0 and this
                    // column both equal the previous grid row. This applies only to columns with
                    // index below colCount-1 and only when App_ExportXlsxSpojTVse is off. The
                    // comparison uses grid row r-1, so it applies only on the first sheet.
                    if (((r > 0) && this.inOnlyVisibleCell) && ((this.outColCnt - 1) > j) && (rowOffset == -1))
                    {
                        DataGridViewRow currRow = g.Rows[r];
                        DataGridViewRow lastRow = g.Rows[r - 1];
                        object currIdComp = currRow.Cells[0].Value;
                        object lastIdComp = lastRow.Cells[0].Value;
                        object cellNow = currRow.Cells[j].Value;
                        object cellPrv = lastRow.Cells[j].Value;
                        if ((Convert.ToString(currIdComp) == Convert.ToString(lastIdComp)) && ((Convert.ToString(cellNow) == Convert.ToString(cellPrv)) && !AppSettings.App_ExportXlsxSpojTVse))
                        {
                            c++;
                            continue;
                        }
                    }
                    if (g.Columns[j].GetType() == typeof(DataGridViewImageColumn))
                    {
                        // An image is written only when the cell is not DBNull and either no FK
                        // table is set or both FK names pass IsSqlIdentifier. Otherwise the cell
                        // stays empty but c still advances.
                        if (!Convert.IsDBNull(g[j, r].Value) && (this.varIdFkTable == -1 || (IsSqlIdentifier(this.varColNameFK) && IsSqlIdentifier(this.varTableName))))
                        {
                            byte[] rImg;
                            Image img;
                            double rowSz;
                            double colSz;
                            // The value in grid column 0 of this row is the key for the image
                            // lookup.
                            string sKey = fce.NullSafeToString(g[0, r].Value);
                            AdoSQLite ado = new AdoSQLite();
                            if (this.varIdFkTable == -1)
                            {
                                ado.SetQuery = q.ci(1369359427);
                                ado.AddParameter(q.ci(1369359807), this.varIdTable, false, false);
                                ado.AddParameter(q.ci(1369359441), sKey, false, false);
                            }
                            else
                            {
                                // ColNameFK and TableName go into the SQL text itself. The
                                // IsSqlIdentifier check above limits them to letters, digits and
                                // underscores. The id and key values are passed as parameters.
                                ado.SetQuery = string.Concat(q.ci(1369359626), this.varColNameFK, q.ci(1369359849), this.varTableName, q.ci(1369359766));
                                ado.AddParameter(q.ci(1369359807), this.varIdFkTable, false, false);
                                ado.AddParameter(q.ci(1369359441), sKey, false, false);
                            }
                            DataTable dt = ado.ReturnDataTable();
                            MemoryStream msObrazek = null;
                            // When the query returns rows, only the first column of the first row
                            // is used, and a DBNull there means no image. When it returns no rows,
                            // the grid cell's own bytes are used.
                            if (dt.Rows.Count > 0)
                            {
                                if (dt.Rows[0][0] != DBNull.Value)
                                {
                                    rImg = (byte[]) dt.Rows[0][0];
                                    msObrazek = new MemoryStream(rImg);
                                }
                            }
                            else
                            {
                                rImg = (byte[]) g[j, r].Value;
                                msObrazek = new MemoryStream(rImg);
                            }
                            if (msObrazek != null)
                            {
                                img = System.Drawing.Image.FromStream(msObrazek);
                                Image imgSrc = img;
                                if (velikostObr == 0)
                                {
                                    img = fce.ScaleImageBigImage(img, 0x80, 0x80, true);
                                }
                                else if (velikostObr == 1)
                                {
                                    img = fce.ScaleImageBigImage(img, 0x40, 0x40, true);
                                }
                                else if (velikostObr == 2)
                                {
                                    img = fce.ScaleImageBigImage(img, 0x20, 0x20, true);
                                }

                                // Pixel sizes become Excel row height and column width. img.Width
                                // / 2 is integer division. Example: a 128×128 image gives rowSz
                                // 128 / 1.33 ≈ 96.2 and colSz 64 / 3.5 ≈ 18.3.
                                rowSz = img.Height / 1.33;
                                colSz = img.Width / 2 / 3.5;
                                // Row heights and column widths only grow, and only beyond 15 and
                                // 10. A small image never shrinks a row or column that a larger
                                // image already widened.
                                if ((rowSz > 15.0) && (wsh.Row(((fPrvni + 1) + rowFrom)).Height < rowSz))
                                {
                                    wsh.Row(((fPrvni + 1) + rowFrom)).Height = rowSz;
                                }
                                if ((colSz > 10.0) && (wsh.Column(c).Width < colSz))
                                {
                                    wsh.Column(c).Width = colSz;
                                    if (this.varFormatSloupcu.ContainsKey((c - 1)))
                                    {
                                        this.varFormatSloupcu[c - 1] = colSz;
                                    }
                                    else
                                    {
                                        this.varFormatSloupcu.Add(c - 1, colSz);
                                    }
                                }
                                // Each picture gets a new Guid as its name, so names never
                                // collide. From and To use zero-based indexes, so row fPrvni +
                                // rowFrom is the 1-based data row fPrvni + 1 + rowFrom.
                                ExcelPicture excelImage = wsh.Drawings.AddPicture(Guid.NewGuid().ToString(), img);
                                excelImage.From.Column = c - 1;
                                excelImage.From.Row = fPrvni + rowFrom;
                                excelImage.To.Column = c - 1;
                                excelImage.To.Row = fPrvni + rowFrom;
                                excelImage.SetSize(img.Width, img.Height);
                                // When scaling returned a new image, the original is disposed too.
                                // When it returned the same object, that object is disposed only
                                // once.
                                if (!ReferenceEquals(imgSrc, img))
                                {
                                    imgSrc.Dispose();
                                }
                                img.Dispose();
                                msObrazek.Dispose();
                            }
                        }
                    }
                    else
                    {
                        // Checks run in this order: number, boolean, date. A numeric-looking
                        // string in a text or date column is therefore stored as a number, parsed
                        // with the current culture.
                        str = fce.NullSafeToString(g[j, r].Value);
                        double dblValue;
                        if (double.TryParse(str, out dblValue))
                        {
                            wsh.Cells[(fPrvni + 1) + rowFrom, c].Value = dblValue;
                        }
                        else if (fce.IsBoolean(str, false, false))
                        {
                            // Booleans are written as one of two fixed strings, not as Excel
                            // TRUE/FALSE values.
                            wsh.Cells[(fPrvni + 1) + rowFrom, c].Value = bool.Parse(str) ? q.ci(1369359404) : q.ci(1369359395);
                        }
                        else if ((g.Columns[j].ValueType == typeof(DateTime)) && fce.IsDate(str))
                        {
                            // When the column format contains the tested text, years before 2000
                            // (0x7d0) are raised to 2000, keeping month, day and time of day. Feb
                            // 29 remains valid because 2000 is a leap year. Milliseconds are
                            // dropped.
                            if (wsh.Column(c).Style.Numberformat.Format.Contains(q.ci(1369359574)))
                            {
                                Dt = DateTime.Parse(str);
                                if (Dt.Year < 0x7d0)
                                {
                                    Dt = new DateTime(0x7d0, Dt.Month, Dt.Day, Dt.Hour, Dt.Minute, Dt.Second);
                                }
                                wsh.Cells[(fPrvni + 1) + rowFrom, c].Value = Dt;
                            }
                            else
                            {
                                wsh.Cells[(fPrvni + 1) + rowFrom, c].Value = DateTime.Parse(str);
                            }
                        }
                        else
                        {
                            wsh.Cells[(fPrvni + 1) + rowFrom, c].Value = str;
                        }
                    }
                    c++;
                }
            }
            if (this.inOnlyVisibleRow && !g.Rows[r].Visible)
            {
                wsh.Row((fPrvni + 1) + rowFrom).Hidden = true;
            }
        }

        /// <summary>
        /// True only for a non-empty string made of letters, digits and underscores.
        /// char.IsLetterOrDigit also accepts non-Latin letters. "Foto_1" passes; "a b", "x;y" and
        /// the empty string do not.
        /// </summary>
        private static bool IsSqlIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
        }

        /// <summary>
        /// Autofits from the dir block down to the last data or totals row. Borders go only on the
        /// grid part, across cntCols columns. Panes are frozen at row 4 regardless of layout.
        /// </summary>
        private void SetExcelDesign(ExcelWorksheet wsh, int secondRow, int cntCols, int prvniRadek, int pocetRadku)
        {
            // The autofit range starts at secondRow, so a title in row 1 lies outside it and does
            // not widen column A.
            ExcelRange rngAllToEnd = wsh.Cells[secondRow, 1, prvniRadek + pocetRadku, cntCols];
            rngAllToEnd.AutoFitColumns();
            ExcelRange rngDesign = wsh.Cells[prvniRadek, 1, prvniRadek + pocetRadku, cntCols];
            Border border = rngDesign.Style.Border;
            border.Bottom.Style = border.Top.Style = border.Left.Style = border.Right.Style = ExcelBorderStyle.Thin;
            wsh.View.FreezePanes(4, 1);
            if (this.varNazev != string.Empty)
            {
                wsh.Cells[1, 1].Value = this.varNazev;
                wsh.Cells[1, 1].Style.Font.Bold = true;
                wsh.Cells[1, 1].Style.Font.Size = 12f;
            }
            // Landscape orientation, one page wide and up to 100 pages high. Any exception from
            // page setup or the header/footer is swallowed so the sheet is still saved.
            try
            {
                wsh.PrinterSettings.Orientation = eOrientation.Landscape;
                wsh.PrinterSettings.Scale = 100;
                wsh.PrinterSettings.FitToPage = true;
                wsh.PrinterSettings.FitToHeight = 100;
                wsh.PrinterSettings.FitToWidth = 1;
                wsh.HeaderFooter.FirstHeader.RightAlignedText = q.ci(1369359582);
                // The footer with the application name and version is added only when
                // AppSettings.bWriteFooter is set.
                if (AppSettings.bWriteFooter)
                {
                    wsh.HeaderFooter.FirstFooter.CenteredText = q.ci(1369359562) + App.AppName + q.ci(1369359592) + fce.AssemblyInformationalProductVersion.ToString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ten exact matches map to fixed Excel formats. A format that contains the text returned
        /// for the first match is passed through unchanged. Anything else returns an empty string,
        /// which callers treat as "keep the default format".
        /// </summary>
        private string GetExcelFormatFromDotNetFormat(string dotNetFormat)
        {
            if (dotNetFormat == q.ci(1369359511))
            {
                return q.ci(1369359488);
            }
            if (dotNetFormat == q.ci(1369359500))
            {
                return q.ci(1369362488);
            }
            if (dotNetFormat == q.ci(1369361476))
            {
                return q.ci(1369359541);
            }
            if (dotNetFormat == q.ci(1369359524))
            {
                return q.ci(1369359533);
            }
            if (dotNetFormat == q.ci(1369359197))
            {
                return q.ci(1369359174);
            }
            if (dotNetFormat == q.ci(1369359223))
            {
                return q.ci(1369359200);
            }
            if (dotNetFormat == q.ci(1369359123))
            {
                return q.ci(1369359132);
            }
            if (dotNetFormat == q.ci(1369359155))
            {
                return q.ci(1369359164);
            }
            if (dotNetFormat == q.ci(1369359319))
            {
                return q.ci(1369359296);
            }
            if (dotNetFormat == q.ci(1369359357))
            {
                return q.ci(1369359333);
            }
            if (dotNetFormat.Contains(q.ci(1369359488)))
            {
                return dotNetFormat;
            }
            return string.Empty;
        }

        /// <summary>
        /// Counts the same column types and visibility rule as ExportRow, except image columns.
        /// </summary>
        private int GetVisibleColumnCountInDataGridView(DataGridView g, bool onlyVisible)
        {
            int kolikSloupcu = 0;
            for (int i = 0; i < g.Columns.Count; i++)
            {
                if (((g.Columns[i].GetType() == typeof(DataGridViewTextBoxColumn)) || (g.Columns[i].GetType() == typeof(DataGridViewCheckBoxColumn)) || (g.Columns[i].GetType() == typeof(DataGridViewComboBoxColumn))) && (g.Columns[i].Visible || !onlyVisible))
                {
                    kolikSloupcu++;
                }
            }
            return kolikSloupcu;
        }

        /// <summary>
        /// Returns the cell address of a named range without its sheet prefix. For example,
        /// "Sheet1!$A$1:$B$2" becomes "$A$1:$B$2". With no '!', IndexOf gives -1 and Substring(0)
        /// keeps the whole address.
        /// </summary>
        public string CheckName(ExcelWorkbook wb, ExcelWorksheet ws, string nameRange)
        {
            string retStr = string.Empty;
            try
            {
                if (ws.Names[nameRange] != null)
                {
                    retStr = ws.Names[nameRange].Address;
                    retStr = retStr.Substring(retStr.IndexOf('!') + 1);
                }
            }
            catch
            {
                // The workbook-level names are tried only when the worksheet lookup throws; a null
                // result from the worksheet does not lead here. If both lookups fail, the result
                // is the empty string.
                try
                {
                    if (wb.Names[nameRange] != null)
                    {
                        retStr = wb.Names[nameRange].Address;
                        retStr = retStr.Substring(retStr.IndexOf('!') + 1);
                    }
                }
                catch
                {
                }
            }
            // An address containing the tested text is treated as not found and returned as an
            // empty string.
            if (retStr.Contains(q.ci(1369359254)))
            {
                retStr = string.Empty;
            }
            return retStr;
        }
    }
}
