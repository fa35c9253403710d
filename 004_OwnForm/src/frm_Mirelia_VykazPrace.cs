/*
 * A dialog that imports work-report rows pasted from a spreadsheet on the clipboard into the
 * SQLite tables behind AdoSQLite. readClipBoard turns tab-separated clipboard text into a
 * DataTable with generic column names. btnNahled shows that table for checking, and btnOK maps its
 * columns by caption and writes new tb_b_VykazPrace records. For each row, btnOK resolves or
 * creates the worker, then resolves the job, department, section and subphase. It inserts a record
 * only when none exists yet for that date, worker and job. On load, the date picker is set to the
 * day after the newest stored record, and only rows dated on or after it are imported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Ev;
using BrisalioControls;
namespace OwnForm
{
    public partial class frm_Mirelia_VykazPrace : Form
    {
        public frm_Mirelia_VykazPrace()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole import on one AdoSQLite instance through its ...Transaction methods. The
        /// run ends with ConfirmTransaction when at least one record was inserted, or with
        /// RejectTransaction when none was or an exception occurs. Answering No to the confirmation
        /// leaves before anything is read.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Opravdu chcete načíst data?", App.AppName,MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) { return; }
            AdoSQLite ado = new AdoSQLite();

            try
            {
                DataTable dt = null;
                Int32 Ok = 0;
                //Lze načíst data jak z exelu, tak přímo z google docs var kopírováním
                // tab, pokud nemá dané pole text, tak je prázdné
                // nová řádka je na značce|enter|NEW LINE|/r/n  (\n je na googledocs a tak se nemusí zobrazit),
                // znak pro desetiné místo je ,  (čárka)


                dt = readClipBoard(false);
                // The table must have at least 17 columns and at least two rows, otherwise the
                // user is sent to the preview. The column count comes from the first clipboard
                // line only, because readClipBoard creates columns from that line.
                if (dt.Columns.Count < 17 || dt.Rows.Count <= 1)
                {
                    MessageBox.Show("Neprávně načtená data ve schránce\r\nZkontrolujte v náhledu dat!", App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                //nastavení indexu sloupečky
                Int32 colJMENO = 1;
                // -1 means the sheet has no department column. OddClen then stays empty for every
                // row.
                Int32 colODDELENI = -1;//speciálně nastavit, pokud je sloupec pro oddělení  = -1
                Int32 colNAZEV_ZAKAZKY = 4;
                Int32 colDILCI_CAST = 5;
                Int32 colCINNOST= 6;
                Int32 colCINNOST_1 = colCINNOST+1;
                Int32 colCINNOST_2 = colCINNOST+2;
                Int32 colDELKA_PRACE = 17;
                Int32 colCISLO_ZAKAZKY = 18;
                Int32 colDILCI_CAST_PD = 16;
                Int32 colProjektovaDok = 20;

                // The indices above are defaults. Row index 2, the third clipboard line, is read
                // as the caption row and can replace them before that row and all later rows are
                // used. Rows 0 and 1 are handled with the defaults, but only if their column 2
                // holds a date.
                for (Int32 i = 0; i < dt.Rows.Count; i++)
                {
                    if (i == 2) //načtení názvů sloupečku v deklarovaném na indexu
                    {
                        for (Int32 j = 0; j < dt.Columns.Count; j++)
                        {
                            // Captions are matched trimmed and upper-cased, so "  název zakázky "
                            // matches. Only the first "Oddělení" caption is taken. A "Činnost"
                            // caption also moves the two following columns, which are read as
                            // polTxt and cinnost2.
                            if (dt.Rows[i][j].ToString().ToUpper().Trim() == "JMÉNO") { colJMENO = j; }
                            else if (colODDELENI == -1 && dt.Rows[i][j].ToString().ToUpper().Trim() == "Oddělení".ToUpper()) { colODDELENI = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Název zakázky".ToUpper()) { colNAZEV_ZAKAZKY = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Dílčí část".ToUpper()) { colDILCI_CAST = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Činnost".ToUpper()) { colCINNOST = j; colCINNOST_1 = colCINNOST + 1; colCINNOST_2 = colCINNOST + 2; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Délka práce (hod)".ToUpper()) { colDELKA_PRACE = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Číslo zakázky".ToUpper()) { colCISLO_ZAKAZKY = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Dílčí část PD".ToUpper()) { colDILCI_CAST_PD   = j; }
                            else if (dt.Rows[i][j].ToString().ToUpper().Trim() == "Projektová dokumentace".ToUpper()) { colProjektovaDok = j; }
                        }

                    }
                    // Column 2 is always the date column. A row is imported only when it parses as
                    // a date, which skips caption and blank rows, and only when that date is not
                    // earlier than the picker value.
                    String ss = dt.Rows[i][2].ToString();
                    if (fce.IsDate(ss) == true)
                    {
                        DateTime dtm = fce.IsDate2(ss);
                        //pouze větší datumy od datumu  dtpDatum.Value vyberu
                        if (dtm >= dtpDatum.Value)
                        {
                            // Every cell is trimmed. Cells missing from a short clipboard line
                            // hold DBNull and read as empty strings.
                            string jmeno = dt.Rows[i][colJMENO].ToString().Trim();
                            string zak = dt.Rows[i][colNAZEV_ZAKAZKY].ToString().Trim();
                            string cisZak = dt.Rows[i][colCISLO_ZAKAZKY].ToString().Trim();
                            string dil = dt.Rows[i][colDILCI_CAST].ToString().Trim();
                            string cinnost = dt.Rows[i][colCINNOST].ToString().Trim();
                            string polTxt = dt.Rows[i][colCINNOST_1].ToString().Trim();
                            string cinnost2 = dt.Rows[i][colCINNOST_2].ToString().Trim();
                            string DelkaPrace = dt.Rows[i][colDELKA_PRACE].ToString().Trim();
                            string DilCast = dt.Rows[i][colDILCI_CAST_PD].ToString().Trim();
                            string ProjDok = dt.Rows[i][colProjektovaDok].ToString().Trim();
                            string OddClen = colODDELENI == -1 ? "" : dt.Rows[i][colODDELENI].ToString().Trim();

                            // A dot in the work length becomes a comma, so "7.5" is passed on as
                            // "7,5". The value is then handed to AddParameterAsDouble.
                            if (DelkaPrace.Contains('.') || DelkaPrace.Contains(','))
                            {
                                DelkaPrace = DelkaPrace.Replace(".", ",");
                            }

                            // vyhledání pracovníka-přidání do tabulek pracovníci
                            ado.SetQuery = "SELECT tb_b_Pracovnici.Id FROM tb_b_Pracovnici WHERE tb_b_Pracovnici.col_Jmeno=@jm COLLATE MYNOCASE  ;";
                            // The worker is looked up by name with the MYNOCASE collation. A name
                            // found nowhere is inserted into tb_b_Pracovnici first, so the later
                            // subqueries on col_Jmeno return an Id.
                            ado.AddParameter("@jm", jmeno);
                            DataTable pracov = ado.ReturnDataTableTransaction();
                            if (pracov.Rows.Count == 0)
                            {
                                // Id_Table is resolved from tb_a_tabulky by table name. Datum, the
                                // machine, the user and the logon name record who ran the import.
                                ado.SetQuery = @"INSERT INTO tb_b_Pracovnici
		                                            (Id_Table
		                                            ,col_Jmeno
		                                            ,Datum
		                                            ,MachineName
		                                            ,UserName
		                                            ,LogonName		                                            )
	                                            VALUES
		                                            ((SELECT Id FROM tb_a_tabulky WHERE tbName = 'tb_b_Pracovnici')
		                                            ,@jm
		                                            ,@Datum
		                                            ,@MachineName
		                                            ,@UserName
		                                            ,@LogonName )";
                                ado.AddParameter("@jm", jmeno);
                                ado.AddParameter("@MachineName", Environment.MachineName);
                                ado.AddParameter("@UserName", Environment.UserName);
                                ado.AddParameter("@LogonName", App.LogonName);
                                ado.AddParameter("@Datum", DateTime.Now);
                                ado.ExcecuteCommandTransaction();
                            }
                            //vyhledání zakázky-pokud není přidej do tabulek zakázky
                            Int32 idZak = -1;
                           
                            // The job is searched among non-cancelled rows. It is matched first by
                            // job number, col_CisZakV. If that finds nothing and a job name is
                            // given, it is matched by subject, col_Predmet. With no number, only
                            // the name is used. With both empty, dtZak stays an empty table and
                            // idZak stays -1.
                            DataTable dtZak = new DataTable();
                            if (cisZak != "") {
                                ado.SetQuery = "SELECT tb_b_Zakazky.Id, tb_b_Zakazky.col_OddZak FROM tb_b_Zakazky WHERE tb_b_Zakazky.col_CisZakV=@cz COLLATE MYNOCASE AND tb_b_Zakazky.Storno=0";
                                ado.AddParameter("@cz", cisZak);
                                dtZak = ado.ReturnDataTableTransaction();
                                if (dtZak.Rows.Count == 0 && zak != "")
                                {
                                    ado.SetQuery = "SELECT tb_b_Zakazky.Id, tb_b_Zakazky.col_OddZak FROM tb_b_Zakazky WHERE tb_b_Zakazky.col_Predmet=@cz COLLATE MYNOCASE AND tb_b_Zakazky.Storno=0";
                                    ado.AddParameter("@cz", zak);
                                    dtZak = ado.ReturnDataTableTransaction();
                                }
                            }else if ( zak != "")
                            {
                                ado.SetQuery = "SELECT tb_b_Zakazky.Id, tb_b_Zakazky.col_OddZak FROM tb_b_Zakazky WHERE tb_b_Zakazky.col_Predmet=@cz COLLATE MYNOCASE AND tb_b_Zakazky.Storno=0";
                                ado.AddParameter("@cz", zak);
                                dtZak = ado.ReturnDataTableTransaction();
                            }

                            
                            //vyhledám doklad podle
                            if (dtZak.Rows.Count == 0)//chybí záznamy v tabulkách, to ho spíše nalezne
                            {
                                // Without a job, an existing record means the same date and worker
                                // with no job stored, where col_CisloZak is NULL or -1.
                                ado.SetQuery = @"SELECT Id FROM tb_b_VykazPrace WHERE col_DatumV=@d  
                                                    AND (col_CisloZak IS NULL OR col_CisloZak = -1) 
                                                    AND  col_Prijmeni = (SELECT tb_b_Pracovnici.Id FROM tb_b_Pracovnici WHERE tb_b_Pracovnici.col_Jmeno=@jm COLLATE MYNOCASE );";
                            } else
                            {
                                // The first matching job is used. The existing-record check then
                                // requires that job's Id together with the same date and worker.
                                idZak = Int32.Parse(dtZak.Rows[0][0].ToString());
                                ado.SetQuery = @"SELECT Id FROM tb_b_VykazPrace WHERE col_DatumV=@d   
                                                    AND col_CisloZak=(SELECT tb_b_Zakazky.Id FROM tb_b_Zakazky WHERE tb_b_Zakazky.Id=@IdZak AND tb_b_Zakazky.Storno=0) 
                                                    AND  col_Prijmeni = (SELECT tb_b_Pracovnici.Id FROM tb_b_Pracovnici WHERE tb_b_Pracovnici.col_Jmeno=@jm COLLATE MYNOCASE );";
                                
                                ado.AddParameter("@IdZak", dtZak.Rows[0][0].ToString());

                            }
                            ado.AddParameter("@d", dtm);
                            ado.AddParameter("@cz", zak);
                            ado.AddParameter("@jm", jmeno);
                            DataTable  dtDoklad = ado.ReturnDataTableTransaction();

                            //vyhledání oddělení - ostatní ----------------------------------------------------
                            Int32 oddC_ = -1;

                            // The department comes from the job's col_OddZak when that is an
                            // integer. When no job was found, it comes instead from the sheet's
                            // department column, looked up by name. Either way, the department's
                            // sections from tb_b_CastZak are loaded for the matching below, and
                            // oddC_ stays -1 when neither applies.
                            DataTable dtOddC_ = new DataTable();
                            if (dtZak.Rows.Count > 0 && fce.IsInteger(dtZak.Rows[0][1].ToString()))
                            {
                                oddC_ = Int32.Parse(dtZak.Rows[0][1].ToString());
                                ado.SetQuery = @"SELECT id, col_Cast FROM tb_b_CastZak WHERE col_Odd IN (SELECT O.Id FROM tb_b_Odd AS O WHERE O.Id = @col_Oddeleni)";
                                ado.AddParameter("@col_Oddeleni", dtZak.Rows[0][1].ToString());
                                dtOddC_ = ado.ReturnDataTableTransaction();
                            }
                            else if (dtZak.Rows.Count == 0 && OddClen != "")
                            {
                                ado.SetQuery = @"SELECT Id, col_Odd FROM tb_b_Odd WHERE col_Odd = @odd COLLATE MYNOCASE AND Storno = 0;";
                                ado.AddParameter("@odd", OddClen);
                                DataTable dtOddKopie = ado.ReturnDataTableTransaction();
                                if (dtOddKopie.Rows.Count > 0)
                                {
                                    oddC_ = Int32.Parse(dtOddKopie.Rows[0][0].ToString());
                                    ado.SetQuery = @"SELECT id, col_Cast FROM tb_b_CastZak WHERE col_Odd IN (SELECT O.Id FROM tb_b_Odd AS O WHERE O.Id = @col_Oddeleni)";
                                    ado.AddParameter("@col_Oddeleni", dtOddKopie.Rows[0][0].ToString());
                                    dtOddC_ = ado.ReturnDataTableTransaction();
                                }
                            }

                            Int32 pol = -1;
                            // pol is the Id of the first section whose caption matches the sheet's
                            // "Dílčí část PD" cell. It stays -1 when the cell is empty or no
                            // sections were loaded.
                            if (DilCast != "" && dtOddC_.Rows.Count > 0)
                            {
                                for (Int32 k = 0; k < dtOddC_.Rows.Count; k++)
                                {
                                    // The section caption is compared only up to its first "(",
                                    // e.g. "Statika (S1)" compares as "STATIKA"; a caption without
                                    // "(" is compared whole.
                                    string tx = dtOddC_.Rows[k][1].ToString().ToUpper().Split('(')[0].Trim();
                                    // The comparison ignores case. For example, a cell "statika"
                                    // matches the caption "Statika (S1)".
                                    if (DilCast.ToUpper() == tx.ToUpper())
                                    {
                                        pol = Int32.Parse(dtOddC_.Rows[k][0].ToString());
                                        break;
                                    }
                                }
                            }
                            Int32 PE = -1;
                            // A subphase is looked for only after a section was matched. It must
                            // be non-cancelled, linked to that section through tb_a_SpojTab rows
                            // with Id_Tabulky 61, and named exactly as the "Projektová
                            // dokumentace" cell. Otherwise PE stays -1.
                            if (pol != -1 && ProjDok != "")
                            {
                                ado.SetQuery = @"SELECT Id, col_PodEtapa FROM tb_b_Podetapa WHERE tb_b_Podetapa.Storno=0 AND tb_b_Podetapa.Id IN 
                                            (SELECT tb_a_SpojTab.Id_ZaznamuP FROM tb_a_SpojTab WHERE tb_a_SpojTab.Id_ZaznamuT = @col_Pol  AND tb_a_SpojTab.Id_Tabulky=61) AND col_PodEtapa=@PE";
                                ado.AddParameter("@col_Pol", pol);
                                ado.AddParameter("@PE", ProjDok);
                                DataTable dtPodetapa = ado.ReturnDataTableTransaction();
                                if (dtPodetapa.Rows.Count > 0) {
                                    PE = Int32.Parse(dtPodetapa.Rows[0][0].ToString());
                                }
                            }
                            //vložení v podhledu
                            if (dtDoklad.Rows.Count == 0)//chybí záznamy v tabulce, možná, že je někde jinde
                            {
                                //vložení dokladu
                                ado.SetQuery = @"INSERT INTO tb_b_VykazPrace
		                                        (Id_Table
		                                        ,col_Prijmeni
		                                        ,col_DatumV
		                                        ,Datum
		                                        ,MachineName
		                                        ,UserName
		                                        ,LogonName		                                        
		                                        ,col_CisloZak		                                       
		                                        ,col_DelkaPrace
		                                        ,col_Poznamka, col_Oddeleni, col_Pol, col_PodE, col_Sazba )
	                                        VALUES
		                                        ((SELECT Id FROM tb_a_tabulky WHERE tbName = 'tb_b_VykazPrace')
		                                        ,(SELECT tb_b_Pracovnici.Id FROM tb_b_Pracovnici WHERE tb_b_Pracovnici.col_Jmeno=@jm COLLATE MYNOCASE)
		                                        ,@col_DatumV
		                                        ,@Datum
		                                        ,@MachineName
		                                        ,@UserName
		                                        ,@LogonName		                                        
		                                        ,@idZak	                                        
		                                        ,@col_DelkaPrace
		                                        ,@col_Poznamka, @col_Oddeleni, @col_Pol, @col_PodE, (SELECT PR.col_Sazba FROM tb_b_Pracovnici AS PR WHERE PR.col_Jmeno=@jm COLLATE MYNOCASE))";

                                // This insert runs only when the existing-record search returned
                                // nothing. A row already imported for the same date, worker and
                                // job is skipped, and the stored record is not changed. The rate
                                // col_Sazba is copied from the worker's own col_Sazba.
                                ado.AddParameter("@col_DatumV", dtm);
                                ado.AddParameter("@idZak", idZak);
                                ado.AddParameter("@jm", jmeno);
                                ado.AddParameter("@MachineName", Environment.MachineName);
                                ado.AddParameter("@UserName", Environment.UserName);
                                ado.AddParameter("@LogonName", App.LogonName);
                                ado.AddParameter("@Datum", DateTime.Now);
                                ado.AddParameterAsDouble("@col_DelkaPrace", DelkaPrace, "");
                                // The note keeps the raw name and job text, which also covers a
                                // job that could not be resolved.
                                ado.AddParameter("@col_Poznamka", "Jméno: " + jmeno + ", zak: " + zak);
                                ado.AddParameter("@col_Oddeleni", oddC_);
                                ado.AddParameter("@col_Pol", pol);
                                ado.AddParameter("@col_PodE", PE);
                                ado.ExcecuteCommandTransaction();
                                Ok++;
                            }
                        }
                    }
                }
                // The transaction is committed only when at least one record was inserted;
                // otherwise it is rolled back.
                if (Ok > 0)
                {
                    ado.ConfirmTransaction();
                    MessageBox.Show(String.Format("Počet vložených zázanmů {0}",Ok), App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else { ado.RejectTransaction(); MessageBox.Show("Žádné záznamy pro přidání", App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
            catch (Exception ex)
            {
                // Any exception rolls back everything done in this run, including workers already
                // added, and is logged with the form caption.
                ado.RejectTransaction();
                new ErrToLog(ex, this.Text, true, App.AppName);
            }
        }

        private void btnZavrit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

      

        /// <summary>
        /// Parses the clipboard exactly as btnOK does and shows the resulting table in a modal
        /// frmNahled, so the column layout can be checked before importing.
        /// </summary>
        private void btnNahled_Click(object sender, EventArgs e)
        {
            try
            {
                DataTable dt = null;
                dt = readClipBoard(false);
                Form new_nahled = new frmNahled("", dt, true);
                new_nahled.StartPosition = FormStartPosition.CenterParent;
                new_nahled.ShowDialog();


            }
            catch (Exception ex)
            {
                new ErrToLog(ex, this.Text, true, App.AppName);
            }
        }
        /// <summary>
        /// Reads tab-delimited text from the clipboard into a DataTable.
        /// </summary>
        /// <param name="firstForHasHeader">indicates if this method should parse the first row for column headers</param>
        public System.Data.DataTable readClipBoard(bool firstForHasHeader)
        {
            //https://stackoverflow.com/questions/3954468/paste-tab-delimited-text-from-clipboard-into-datatable
            DataTable ret = new DataTable();
            ret.TableName = "ImportedTable";
            String txt   = Clipboard.GetText();
            txt.Replace("\n", "");
            List<string> lines = null;

            // Every "\n" becomes a space and the text is split on "\r" only. Line breaks inside a
            // cell, which arrive as bare "\n", therefore stay in one row. For example,
            // "a\tb\r\nc\td\r\n" gives ["a\tb", " c\td", " "], so later lines keep a leading space
            // that btnOK trims away.
            lines = new List<string>(Clipboard.GetText().Replace("\n", " ").Split('\r'));

            bool colNamesToInsert = true;
            // The piece after the final line break is whitespace only and is dropped, so it does
            // not become an empty row.
            if (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
            {
                lines.RemoveAt(lines.Count - 1);
            }
            foreach (string line in lines)
            {
                string localLine = line;
                if (localLine.EndsWith("\r"))
                {
                    localLine = localLine.Substring(0, localLine.Length - "\r".Length);
                }
                // Cells are split on tabs. An empty cell yields an empty string, so column
                // positions are kept.
                string[] parts = localLine.Split(new[] { '\r', '\t' });
                DataRow aRow = ret.NewRow();

                // In header mode, the first line only names the columns. Blank captions become
                // "[BLANKn]" and repeated captions become "Column n", and that line is not added
                // as data.
                if (colNamesToInsert && firstForHasHeader != false)
                {
                    int colIndex = 0;
                    foreach (string part in parts)
                    {
                        if (string.IsNullOrWhiteSpace(part))
                        {
                            ret.Columns.Add(string.Format("[BLANK{0}]", colIndex));
                            colIndex++;
                        }
                        else
                        {
                            if (ret.Columns.Contains(part) == false)
                            {
                                ret.Columns.Add(part);
                            }
                            else
                            {
                                ret.Columns.Add(string.Format("Column {0}", colIndex));
                                
                            }
                            colIndex++;
                        }
                    }
                    colNamesToInsert = false;
                }
                else if (colNamesToInsert)
                {
                    // Without headers, the first line sets the column count as "Sloupec
                    // 1".."Sloupec n", and it is also stored as the first data row.
                    int colIndex = 0;
                    foreach (string part in parts)
                    {
                        ret.Columns.Add(string.Format("Sloupec {0}", colIndex + 1));
                        colIndex++;
                    }
                    for (int j = 0; j < parts.Length; j++)
                    {
                        if (j >= ret.Columns.Count)
                        {
                            break;
                        }
                        aRow[j] = parts[j];
                    }
                    ret.Rows.Add(aRow);
                    colNamesToInsert = false;

                }
                else
                {
                    // Later lines are cut to the column count set by the first line. Cells beyond
                    // it are dropped, and missing cells stay DBNull.
                    for (int j = 0; j < parts.Length; j++)
                    {
                        if (j >= ret.Columns.Count)
                        {
                            break;
                        }
                        aRow[j] = parts[j];
                    }
                    ret.Rows.Add(aRow);
                }
            }
            return ret;

        }

        /// <summary>
        /// Suggests the start date for the import: the newest non-cancelled col_DatumV plus one
        /// day.
        /// </summary>
        private void frm_Mirelia_VykazPrace_Load(object sender, EventArgs e)
        {
            AdoSQLite ado = new AdoSQLite();
            //datum poslední změny a nastavení posledniho +1
            ado.SetQuery = "SELECT MAX(col_DatumV) FROM tb_b_VykazPrace WHERE Storno=0;";
            DataTable dt = ado.ReturnDataTable();
            dtpDatum.Enabled = true;
            // When the table has no such records, MAX returns NULL, the value is not a date, and
            // the picker keeps its default value.
            if (fce.IsDate(dt.Rows[0][0].ToString()))
            {
                DateTime dmt = fce.IsDate2(dt.Rows[0][0].ToString());
                dmt = dmt.AddDays(1);
                dtpDatum.Value = dmt;
            }
        }

        
    }
}
