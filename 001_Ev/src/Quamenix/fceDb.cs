/*
 * Builds and runs SQL from table description rows, where each description row describes one column
 * with its type code, header, formula and foreign-key text. ReturnQuery turns those rows into two
 * parallel select lists: one for the table itself, and a Historie one whose table names carry the
 * FN.Aai / Qry.Aai suffix. ReturnDataTableFolCbo loads a description, asks ReturnQuery for the
 * list, and wraps it in a full SELECT with an optional foreign-key filter, WHERE clause and ORDER
 * BY. Table references arrive as "name" or "name;id", and TableName, table_id, Id_Table and
 * Id_Table_UmistenivCis split or resolve them. The other methods create and fill a table from a
 * grid, check tables and columns per engine, and store a file with its attachment record in one
 * transaction. The static dt_TbDescription field is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using Ev;

namespace Quamenix
{
    /// <summary>
    /// Holds only static members. Every query method creates its own AdoSQLite, except
    /// InsertDataFromDataGridView, which works on the instance the caller passes in.
    /// </summary>
    public static class fceDb
    {
        /// <summary>
        /// Description rows loaded by the most recent ReturnDataTableFolCbo call; each call
        /// overwrites it, so a reader sees whichever table was described last. ReturnQuery's
        /// parameter of the same name hides this field inside that method.
        /// </summary>
        public static DataTable dt_TbDescription;

        static fceDb()
        {
        }

        /// <summary>
        /// Loads the description rows for table id_Table. The query text is joined from Qry
        /// fragments in a fixed order: base select, the optional bezStorno filter,
        /// Orderby_ColPoradi, an optional And bound to colName through FN.NAZEV, then OrdBy. FN.ID
        /// is bound last; with colName null or empty no FN.NAZEV parameter is added.
        /// </summary>
        public static DataTable ReturnTableDescription(int id_Table, bool bezStorno = true, string colName = "")
        {
            AdoSQLite a = new AdoSQLite();
            string q = Qry.CommonTblDescrSelect;
            if (bezStorno)
                q += Qry.WhereWithNoAufsn;
            
            q += Qry.Orderby_ColPoradi;
            
            if (!string.IsNullOrEmpty(colName))
            {
                q += Qry.And;
                a.AddParameter(FN.NAZEV, colName);
            }
            q += Qry.OrdBy;
            a.SetQuery = q;
            a.AddParameter(FN.ID, id_Table);
            return a.ReturnDataTable();
        }

        /// <summary>
        /// Returns the rows of a described table: loads its description, builds the column list
        /// with ReturnQuery, then runs SELECT from that table with an optional fk_col filter, a
        /// WHERE from the where argument or from the stored table setting, and the description's
        /// ORDER BY. where must not be null, since it is upper-cased unconditionally. Returns null
        /// when the column list is empty or when the final query throws; the error is logged first.
        /// </summary>
        public static DataTable ReturnDataTableFolCbo(string tbName, string where, string fk_col = "", string columns = "", string sId = "")
        {
            string tbName2 = tbName;
            // Example: "Orders;7" gives tbName "Orders" and id_Tbl "7", while "Orders" leaves
            // id_Tbl empty. Three or more parts keep only the first as the name and set no id,
            // because Split always returns at least one element.
            string[] arrId = tbName2.Split(';');
            string id_Tbl = string.Empty;
            if (arrId.Length == 2)
            {
                tbName = arrId[0];
                id_Tbl = arrId[1];
            }
            else if (arrId.Length > 0)
                    tbName = arrId[0];
        
            /* STD description */
            AdoSQLite adoPopis = new AdoSQLite();
            string sqlTbdStd = Qry.CommonTblDescrSelectSTDCols;
            string fk_colDesc = string.Empty;
            // Both fk_col and columns are needed to narrow the description; if either one is
            // empty, fk_colDesc stays empty and all description rows of the table are loaded.
            if (!string.IsNullOrEmpty(fk_col) && !string.IsNullOrEmpty(columns))
            {   /* CBO */
                // Each comma-separated name is wrapped as A_NAZEV_NOT + name + ZZaY. The last
                // character of the joined text is then dropped, and the result is prefixed with
                // AndSp + upper-cased fk_col and closed with Ptrn_With; for "A,B" both wrapped
                // names are joined before that trim.
                string[] sCols = columns.Split(',');
                string c = string.Empty;
                for (int i = 0; i < sCols.Length; i++)
                    c += Qry.A_NAZEV_NOT + sCols[i] + Qry.ZZaY;
                if (c.Length > 0)
                {
                    c = c.Substring(0, c.Length - 1);
                    fk_colDesc = Qry.AndSp + fk_col.ToUpper() + Qry.ZZaY + c + Qry.Ptrn_With;
                }
            }
            string sql = string.Empty;
            // An id suffix that passes fce.IsInteger selects the description by FN.ID. Otherwise
            // it is selected by table name, using the TableNameUpper fragment when App.SQL is set
            // and TableName on other engines.
            if (fce.IsInteger(id_Tbl))
            {
                sql = sqlTbdStd + Qry.Where_ID + fk_colDesc + Qry.OrdBy;
                adoPopis.AddParameter(FN.ID, id_Tbl);
            }
            else
            {
                if (App.SQL)
                    sql = sqlTbdStd + Qry.TableNameUpper + fk_colDesc + Qry.OrdBy;
                else
                    sql = sqlTbdStd + Qry.TableName + fk_colDesc + Qry.OrdBy;
                adoPopis.AddParameter(FN.TABLENAME, tbName);
            }
            adoPopis.SetQuery = sql;

            // The loaded rows go both into the static field and into TableDescription, whose
            // tbName then becomes the FROM target.
            dt_TbDescription = adoPopis.ReturnDataTable();
            TableDescription td = new TableDescription();
            td.FillDescription(dt_TbDescription);
            // The SELECT targets the table named by the description rows, not the tbName argument
            // as passed.
            string TableNameLoc_ = td.tbName;
            List<string> HideColForRole = new List<string>();
            List<string> HideColDefaultNO = new List<string>();
            bool bHideColDefault = false;
            Dictionary<string, string> subQueries = new Dictionary<string, string>();
            // colNameAsDisplay is false here, so result columns are aliased by FN.NAZEVSLOUPCE
            // rather than by header text. The hide lists and the subquery map filled by
            // ReturnQuery are not read again in this method.
            string[] arrQuery = Quamenix.fceDb.ReturnQuery(TableNameLoc_, dt_TbDescription, HideColForRole, HideColDefaultNO, subQueries, bHideColDefault, false);
            string sQuery = arrQuery[0];
            string sQueryHistorie = arrQuery[1];

            // This early return also covers a description with no rows, before Rows[0] is read
            // below.
            if(sQuery.Length == 0)
                return null;

            // Every fragment ReturnQuery appends ends with Qry.LitTrN; dropping one character
            // removes the tail of the last fragment's terminator from each list.
            sQuery = sQuery.Substring(0, sQuery.Length - 1);
            sQueryHistorie = sQueryHistorie.Substring(0, sQueryHistorie.Length - 1);
            AdoSQLite a = new AdoSQLite();

            string select = Qry.Select + sQuery +
                          Qry.Ptrn_From + TableNameLoc_ + FN.Aa;

            // With fk_col set, the SELECT filters fk_col against the FN.ID parameter. FN.ID is
            // bound in every case: to sId when it is given, else to the first description row's
            // ID.
            if (!string.IsNullOrEmpty(fk_col))
                select += Qry.Ptrn_Where + fk_col + Qry.Equal;
            
            if (sId != string.Empty)
                a.AddParameter(FN.ID, sId);
            else
                a.AddParameter(FN.ID, dt_TbDescription.Rows[0][FN.ID].ToString());
             
            string t = string.Empty;
            // A where argument equal to the bare Ptrn_Where token asks for the WHERE text stored
            // for this table. The lookup runs on the same AdoSQLite instance that later runs the
            // final SELECT, after FN.ID has already been bound to it.
            if (where.ToUpper() == Qry.Ptrn_Where.Trim()) 
            {   
                //  WHERE je aktuální tabulka
                //      přepíše se na SELECT  whers z [POPIS] table_name
                //  a doplní se id z [POPIS] v sloupci fk_Tabulka
                //  a provedou se exist parameters
                string[] arrTableName = tbName.Split(';');
                string id_where = string.Empty;
                // A plain name is looked up with TableNameWhere; a two-part "name;id" reference
                // goes through the IdTableNameWhere query instead.
                if (arrTableName.Length == 1)
                {
                    a.SetQuery = Qry.TableNameWhere;
                    a.AddParameter(FN.TABLENAME, arrTableName[0]);
                    id_where = a.ReturnOneValue(); 
                }
                else if (arrTableName.Length == 2)
                {
                    a.SetQuery = Qry.IdTableNameWhere;
                    a.AddParameter(FN.TABLENAME, arrTableName[2]);
                    id_where = a.ReturnOneValue();
                }
                // A stored clause is appended after Where_fkTabule. Session values are bound only
                // when the clause text names them, compared in upper case, and no parameter of
                // that name exists yet, so a binding already present is kept. An empty lookup
                // leaves t empty, and only SQLexp1 and the ORDER BY follow.
                if (id_where != string.Empty)
                {
                    t = Qry.Where_fkTabule + id_where;
                    if (t.ToUpper().Contains(FN.VAR_LOGONNAME.ToUpper()) && !a.IsExistsParameter(FN.VAR_LOGONNAME))
                        a.AddParameter(FN.VAR_LOGONNAME, App.LogonName);
                    if (t.ToUpper().Contains(FN.VAR_U_ROLE.ToUpper()) && !a.IsExistsParameter(FN.VAR_U_ROLE))
                        a.AddParameter(FN.VAR_U_ROLE, App.Role);
                    if (t.ToUpper().Contains(FN.VAR_IDUSER.ToUpper()) && !a.IsExistsParameter(FN.VAR_IDUSER))
                        a.AddParameter(FN.VAR_IDUSER, App.IdUser);
                }
                select = select + SQLexp.SQLexp1 + t + Qry.Ptrn_OrderBy + dt_TbDescription.Rows[0][FN.ORDERBY].ToString() + Qry.Ptrn_Order;
            }
            else if (where.ToUpper().Contains(Qry.WhereFk_wildc))
            {
                where = ReplaceFirst(where, Qry.WhereFk_wildc, Qry.WhereFk_plnLong);  //nahrazení (*table*) v podmínce WHERE z tabulky do SQL ID_tabule
                where = where.Replace(Qry.Ptrn_SMyTB, tbName);
                where = where.Replace(Qry.Ptrn_MyTable, string.Empty);
                // Only the first wildcard is swapped, through ReplaceFirst, so later occurrences
                // stay as written. Every Ptrn_SMyTB placeholder became tbName and every
                // Ptrn_MyTable marker was removed before the clause is appended.
                select = select + SQLexp.SQLexp1 + where + Qry.Ptrn_OrderBy + dt_TbDescription.Rows[0][FN.ORDERBY].ToString() + Qry.Ptrn_Order;
            }
            else
            {
                // Any other where text, including an empty string, is dropped; only the
                // description's ORDER BY is added.
                select = select + Qry.Ptrn_OrderBy + dt_TbDescription.Rows[0][FN.ORDERBY].ToString() + Qry.Ptrn_Order;
            }

            a.SetQuery = select;
            DataTable dt;
            // Only the final query is inside this try; it is logged with the table reference and
            // turned into a null result. Exceptions from the description load and the WHERE lookup
            // above reach the caller.
            try
            {
                dt = a.ReturnDataTable();
            }
            catch (Exception ex)
            {
                new ErrToLog(tbName + "  fceDb.ReturnDataTableFolCbo", ex, true, App.AppName);
                dt = null;
            }
            return dt;
        }

        /// <summary>
        /// Builds one fragment per description row, in row order, for two lists: sQuery over
        /// sTableName and sQueryHistorie over sTableName + FN.Aai, with Ptrn_MyTable markers
        /// removed in the first and turned into Qry.Aai in the second. The fragment is chosen by
        /// role hiding, by a SELECT text, or by the type code. The caller's collections also
        /// receive the role-hidden names, the default-hidden names when bHideColDefault is set, and
        /// lookup subqueries keyed by column name. Returns {sQuery, sQueryHistorie}.
        /// </summary>
        public static string[] ReturnQuery(string sTableName, DataTable dt_TbDescription, List<string> HideColForRole, List<string> HideColForDefault, Dictionary<string, string> subQueries, bool bHideColDefault = false, bool colNameAsDisplay = true)
        {
            string sQuery = string.Empty;
            string sQueryHistorie = string.Empty;
            string sTableNameHistorie = sTableName + FN.Aai;
            string sQuery_Sub = string.Empty;
            string displayCol = string.Empty;

            // The row index i is built into the subquery aliases (FN.ARR_Ltr + i, FN.ARR_ML + i,
            // Qry._a + i), which keeps aliases of different columns apart in one statement.
            for (int i = 0; i < dt_TbDescription.Rows.Count; i++)
            {
                string colN = dt_TbDescription.Rows[i][FN.NAZEV].ToString();
                
                // colNameAsDisplay picks the alias source: header text (NAZEVHLAVICKA) or column
                // name (NAZEVSLOUPCE). Some R and RP forms below alias by NAZEVHLAVICKA whatever
                // this flag says.
                if(colNameAsDisplay)
                    displayCol = dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString();
                else 
                    displayCol = dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString();

                string typeCol = fce.NullToString(dt_TbDescription.Rows[i][FN.TYP].ToString());
                
                // A role-hidden column still takes its slot in both lists, filled with a literal
                // instead of data (LitRCZ for type B, Lit_0 otherwise), so positions and aliases
                // stay the same. The rest of the loop body is skipped for it.
                if (fce.HideForRole(colN))
                {
                    if (typeCol == TypPole.B.ToString())
                    {
                        sQuery += Qry.LitRCZ + displayCol + Qry.LitTrN;
                        sQueryHistorie += Qry.LitRCZ + displayCol + Qry.LitTrN;
                    }
                    else
                    {
                        sQuery += Qry.Lit_0 + displayCol + Qry.LitTrN;
                        sQueryHistorie += Qry.Lit_0 + displayCol + Qry.LitTrN;
                    }
                    HideColForRole.Add(displayCol);
                    continue;
                }

                // Default-hidden columns are only recorded, and they still get their real fragment
                // below. A row is recorded only when bHideColDefault is true and its FN.ZOBRAZ
                // equals Storno.No.
                if (bHideColDefault)
                    if (dt_TbDescription.Rows[i][FN.ZOBRAZ].ToString() == Storno.No.ToString())
                    {
                        HideColForDefault.Add(displayCol);
                    }
                    
                // A non-empty SELECT text takes precedence over the type code entirely.
                if (!string.IsNullOrEmpty(dt_TbDescription.Rows[i][FN.SELECTStr].ToString()))
                {   //SELECT z SQL
                    // A SELECT text that starts with SQLexp.SQLexp1 uses a '%'-separated form:
                    // segment 2 holds "table" or "table;column", and segments 3 onward form the
                    // selected expression, joined back with Qry.Between. Segments 0 and 1 are not
                    // read. Example: "a%b%T;C%X%Y" gives SELECT_5 = X + Between + Y and Podminka =
                    // {T, C}, so the two-part branch runs.
                    if (dt_TbDescription.Rows[i][FN.SELECTStr].ToString().Substring(0, 3) == SQLexp.SQLexp1)
                    {
                        string[] SELECT_PrN = dt_TbDescription.Rows[i][FN.SELECTStr].ToString().Split('%');
                        string subSelect = string.Empty;
                        string subSelectHistorie = string.Empty;

                        string SELECT_5 = SELECT_PrN[3];
                        for (int l3 = 4; l3 < SELECT_PrN.Length; l3++)
                            SELECT_5 += Qry.Between + SELECT_PrN[l3];

                        subSelect   += Qry.SQLa + SELECT_5.Replace(Qry.Ptrn_MyTable, string.Empty);
                        subSelectHistorie += Qry.SQLa + SELECT_5.Replace(Qry.Ptrn_MyTable, Qry.Aai);

                        // Podminka[0] serves as the FROM table and as the alias seed. The live
                        // copy drops Ptrn_MyTable markers, while the Historie copy turns them into
                        // Qry.Aai.
                        string[] Podminka = SELECT_PrN[2].Replace(Qry.Ptrn_MyTable, string.Empty).Split(';');
                        string[] PodminkaHistorie = SELECT_PrN[2].Replace(Qry.Ptrn_MyTable, Qry.Aai).Split(';');
                        subSelect += Qry.Ptrn_From + Podminka[0] + Qry.SubSel_Alias + Podminka[0] + Qry.SubSel_Where;
                        subSelectHistorie += Qry.Ptrn_From + PodminkaHistorie[0] + Qry.SubSel_AliasAai + PodminkaHistorie[0] + Qry.SubSel_WhereAai;
                        // A one-part condition adds a SubSel_IdEq test against the outer table,
                        // then compares Podminka[0] with sTableName's column of the same name. A
                        // two-part condition compares Podminka[1] with the outer table's
                        // Podminka[0] instead.
                        if (Podminka.Length == 1)
                        {
                            subSelect += Qry.SubSel_And + sTableName + Qry.SubSel_IdEq;
                            subSelectHistorie += Qry.SubSel_And + sTableNameHistorie + Qry.SubSel_IdEqAai;
                            subSelect += Qry.SubSel_And + Podminka[0] + Qry.SubSel_Eq + sTableName + Qry.SubSel_Dot + Podminka[0] + Qry.SubSel_End;
                            subSelectHistorie += Qry.SubSel_And + Podminka[0] + Qry.SubSel_EqAai + sTableNameHistorie + Qry.SubSel_Dot + PodminkaHistorie[0] + Qry.SubSel_End;
                        }
                        else
                        {
                            subSelect += Qry.SubSel_And + sTableName + Qry.SubSel_IdEq2;
                            subSelectHistorie += Qry.SubSel_And + sTableNameHistorie + Qry.SubSel_IdEq2Aai;
                            subSelect += Podminka[1] + Qry.SubSel_Eq2 + sTableName + Qry.SubSel_Dot + Podminka[0] + Qry.SubSel_End;
                            subSelectHistorie += PodminkaHistorie[1] + Qry.SubSel_Eq2Aai + sTableNameHistorie + Qry.SubSel_Dot + PodminkaHistorie[0] + Qry.SubSel_End;
                        }

                        subSelect += Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        subSelectHistorie += Qry.Ptrn_As + displayCol + Qry.LitTrN;

                        sQuery += subSelect;
                        sQueryHistorie += subSelectHistorie;
                    }
                    else
                    {
                        // Any other SELECT text is used as an expression: Ptrn_MyTable markers are
                        // dropped (Qry.Aai in the Historie copy) and Ptrn_SMyTB becomes the outer
                        // table name (the FN.Aai name in the Historie copy).
                        string SQLSelect = dt_TbDescription.Rows[i][FN.SELECTStr].ToString().Replace(Qry.Ptrn_MyTable, string.Empty).Replace(Qry.Ptrn_SMyTB, sTableName)
                            .Replace(Convert.ToChar(160).ToString(), SQLexp.SQLexp1);  /* č. 160 jako mezera */
                        string SQLSelectHistorie = dt_TbDescription.Rows[i][FN.SELECTStr].ToString().Replace(Qry.Ptrn_MyTable, Qry.Aai).Replace(Qry.Ptrn_SMyTB, sTableNameHistorie)
                            .Replace(Convert.ToChar(160).ToString(), SQLexp.SQLexp1);

                        sQuery += Qry.Ptrn_ZZaY + SQLSelect + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                        sQueryHistorie += Qry.Ptrn_ZZaY + SQLSelectHistorie + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                    }
                }
                else if (typeCol == TypPole.R.ToString())
                {
                    // Type R builds a correlated subquery over the referenced table (TableName of
                    // FN.TABLENAME) with alias suffix i, matched on sTableName's NAZEVSLOUPCE
                    // column. FKTABULKA picks the selected part: with WhereFk_wildc, its
                    // Ptrn_SMyTB placeholders become the alias; when it names the referenced
                    // table, that name becomes the alias; otherwise it is a bare column (RC).
                    if (dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Contains(Qry.WhereFk_wildc))
                    {
                        // fkSelect is shared by both lists in this form, so its Ptrn_MyTable
                        // markers are left as written in both. The alias is the header text even
                        // when colNameAsDisplay is false.
                        string fkSelect = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_SMyTB, FN.ARR_Ltr+ i.ToString());
                        sQuery_Sub = Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_With;
                        // subQueries is keyed by NAZEVSLOUPCE, and Dictionary.Add throws
                        // ArgumentException on a repeated key. Two R or RP rows with the same
                        // column name, or a passed dictionary already holding that key, therefore
                        // end the build with an exception.
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;

                        sQueryHistorie += Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString()
                                     + Qry.Ptrn_EndAs + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;
                    }
                    else if (dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Contains(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString())))
                    {
                        // Only the referenced table's name is replaced by the alias, so other
                        // names inside FKTABULKA stay; the Historie copy also turns Ptrn_MyTable
                        // into Qry.Aai.
                        string fkSelect = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_MyTable, string.Empty)
                                       .Replace(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()), FN.ARR_Ltr + i.ToString());
                        string fkSelectHistorie = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_MyTable, Qry.Aai)
                                       .Replace(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()), FN.ARR_Ltr + i.ToString());
                        
                        sQuery_Sub = Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_With;
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;

                        sQueryHistorie += Qry.SQLa + fkSelectHistorie + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString()
                                     + Qry.Ptrn_EndAs + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;
                    }
                    else
                    {   /* RC */
                        // In the RC form, FKTABULKA is a plain column placed after QryBegin + i +
                        // ConditionOD, the same alias-and-connector pattern the WHERE uses for the
                        // outer column. Unlike the other two forms, it is aliased by displayCol.
                        sQuery_Sub = Qry.QryBegin + i.ToString() + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.FKTABULKA].ToString() + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) +
                                   FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_With;
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        
                        sQueryHistorie += Qry.QryBegin + i.ToString() + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.FKTABULKA].ToString() + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) +
                                     FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString()
                                     + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                    }
                }
                else if (typeCol == TypPole.RP.ToString())
                {
                    // Type RP repeats the three R forms. The only difference is the bare-column
                    // form, which matches the outer table on its VZOREC text instead of
                    // NAZEVSLOUPCE; the dictionary key stays NAZEVSLOUPCE.
                    if (dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Contains(Qry.WhereFk_wildc))
                    {
                        string fkSelect = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_SMyTB, FN.ARR_Ltr + i.ToString());
                        sQuery_Sub = Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_With;
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;
                        
                        sQueryHistorie += Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString()
                                     + Qry.Ptrn_EndAs + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;
                    }
                    else if (dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Contains(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString())))
                    {
                        string fkSelect = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_MyTable, string.Empty)
                                       .Replace(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()), FN.ARR_Ltr + i.ToString());
                        string fkSelectHistorie = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Replace(Qry.Ptrn_MyTable, Qry.Aai)
                                       .Replace(TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()), FN.ARR_Ltr + i.ToString());

                        sQuery_Sub = Qry.SQLa + fkSelect + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_With;
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;

                        sQueryHistorie += Qry.SQLa + fkSelectHistorie + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) + FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString()
                                     + Qry.Ptrn_EndAs + dt_TbDescription.Rows[i][FN.NAZEVHLAVICKA].ToString() + Qry.LitTrN;
                    }
                    else
                    {
                        sQuery_Sub = Qry.QryBegin + i.ToString() + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.FKTABULKA].ToString() + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) +
                                      FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                      Qry.Where + sTableName + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.VZOREC].ToString() + Qry.Ptrn_With;
                        subQueries.Add(dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString(), sQuery_Sub);
                        sQuery += sQuery_Sub + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        
                        sQueryHistorie += Qry.QryBegin + i.ToString() + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.FKTABULKA].ToString() + Qry.Ptrn_From + TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString()) +
                                     FN.ARR_ML + i.ToString() + Qry._a + i.ToString() +
                                     Qry.Where + sTableNameHistorie + Qry.ConditionOD + dt_TbDescription.Rows[i][FN.VZOREC].ToString()
                                     + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                    }
                }
                else if (typeCol == TypPole.RT.ToString())
                {   //FkTabulky se specifickým ID table  ...a přidá se podmínka "ID;" + tableid kde fk_Tabulka obsahuje XXX;id_tabulky
                    // Type RT reads a reference "table;id". With an integer id, the join condition
                    // ends with RtIdEq + id; otherwise it ends with RtTbl + the table name.
                    // Example: "Items;4" gives sTableN "Items" and id_tb "4", while "Items" gives
                    // an empty id_tb and the name form. RT rows are not added to subQueries.
                    string id_tb = table_id(dt_TbDescription.Rows[i][FN.TABLENAME].ToString());
                    string sTableN = TableName(dt_TbDescription.Rows[i][FN.TABLENAME].ToString());
                    if (fce.IsInteger(id_tb))
                    {
                        sQuery += Qry.RtBegin + i.ToString() + Qry.RtFrom + sTableN + Qry.RtAlias + i.ToString() + Qry.RtJoin + i.ToString()
                             + Qry.RtOn + i.ToString() + Qry.RtEq + i.ToString() + Qry.RtWhere + sTableName + Qry.RtAnd + i.ToString()
                             + Qry.RtCond + sTableName + Qry.RtId + i.ToString() + Qry.RtIdEq + id_tb + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;

                        // The Historie copy uses its own Aai-suffixed begin, alias, WHERE and
                        // table fragments, and it has no RtAnd step after its WHERE.
                        sQueryHistorie += Qry.RtBeginAai + i.ToString() + Qry.RtFrom + sTableN + Qry.RtAliasAai + i.ToString() + Qry.RtJoin + i.ToString()
                             + Qry.RtOn + i.ToString() + Qry.RtEq + i.ToString() + Qry.RtWhereAai + i.ToString()
                             + Qry.RtCond + sTableNameHistorie + Qry.RtId + i.ToString() + Qry.RtIdEq + id_tb + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                    }
                    else
                    {   // bez vazby do jake tabulky se hodnota dotazuje
                        sQuery += Qry.RtBegin + i.ToString() + Qry.RtFrom + sTableN + Qry.RtAlias + i.ToString() + Qry.RtJoin + i.ToString()
                             + Qry.RtOn + i.ToString() + Qry.RtEq + i.ToString() + Qry.RtWhere + sTableName + Qry.RtAnd + i.ToString()
                             + Qry.RtCond + sTableName + Qry.RtId + i.ToString() + Qry.RtTbl + sTableN + Qry.RtEndAs + displayCol + Qry.LitTrN;

                        sQueryHistorie += Qry.RtBeginAai + i.ToString() + Qry.RtFrom + sTableN + Qry.RtAliasAai + i.ToString() + Qry.RtJoin + i.ToString()
                             + Qry.RtOn + i.ToString() + Qry.RtEq + i.ToString() + Qry.RtWhereAai + i.ToString()
                             + Qry.RtCond + sTableNameHistorie + Qry.RtId + i.ToString() + Qry.RtTblAai + sTableN + Qry.RtEndAs + displayCol + Qry.LitTrN;
                    }
                }
                else if (typeCol == TypPole.FD.ToString())
                {
                    // Type FD reads VZOREC as a two-operand expression: SQLexp1, Ptrn_ZZaY and
                    // QryEnd are removed, and '+', '*' and '/' become '-', so splitting on '-'
                    // yields the operands. Example: "D1/D2", with none of the removed tokens in
                    // it, becomes "D1-D2" and gives {D1, D2}. Any other operand count falls back
                    // to the formula as a table-qualified expression.
                    string fkTabulky = dt_TbDescription.Rows[i][FN.VZOREC].ToString();
                    string[] sCols = fkTabulky.Replace(SQLexp.SQLexp1, string.Empty).Replace('+', '-').Replace('*', '-').
                                   Replace('/', '-').Replace(Qry.Ptrn_ZZaY, string.Empty).Replace(Qry.QryEnd, string.Empty).Split('-');

                    // cast stays "X" unless the formula contains FN.vsMkty1; in that case
                    // FN.vsMkty1 is the value passed into the date-difference fragments.
                    string cast = "X";
                    if (fkTabulky.Contains(FN.vsMkty1))
                        cast = FN.vsMkty1;
                    if (sCols.Length == 2)
                    {
                        // The date-difference form depends on the engine: MySQL and SQL each have
                        // their own fragments. The default branch applies only when the formula
                        // contains "X" or FN.vsMkty1; otherwise this column adds nothing to either
                        // list, and the result has one column fewer.
                        if (App.MySQL)
                        {
                            sQuery += Qry.Ptrn_ToDays + sCols[0] + Qry.Ptrn_DiffCast + cast + SQLexp.SQLexp1 + sCols[1] + Qry.Ptrn_DaysAs
                            + displayCol + Qry.LitTrN;
                            sQueryHistorie += Qry.Ptrn_ToDays + sCols[0] + Qry.Ptrn_DiffCast + cast + SQLexp.SQLexp1 + sCols[1] + Qry.Ptrn_DaysAs
                            + displayCol + Qry.LitTrN;
                        }
                        else if (App.SQL)
                        {
                            // The SQL form puts sCols[1] first and sCols[0] after DateDifCon, the
                            // reverse order of the MySQL form.
                            sQuery += Qry.Ptrn_DfCast + cast + SQLexp.SQLexp1 + sCols[1] + Qry.DateDifCon + sCols[0] + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                            sQueryHistorie += Qry.Ptrn_DfCast + cast + SQLexp.SQLexp1 + sCols[1] + Qry.DateDifCon + sCols[0] + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                        }
                        else if (fkTabulky.Contains("X") || fkTabulky.Contains(FN.vsMkty1))
                        {
                            sQuery += Qry.Ptrn_DtDif + sCols[0] + Qry.CastDateDif + cast + Qry.Ptrn_DtCast + sCols[1] + Qry.Ptrn_DtDifAs + displayCol + Qry.LitTrN;
                            sQueryHistorie += Qry.Ptrn_DtDif + sCols[0] + Qry.CastDateDif + cast + Qry.Ptrn_DtCast + sCols[1] + Qry.Ptrn_DtDifAs + displayCol + Qry.LitTrN;
                        }
                    }
                    else
                    {
                        sQuery += Qry.Ptrn_ZZaY + sTableName + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.VZOREC].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        sQueryHistorie += Qry.Ptrn_ZZaY + sTableNameHistorie + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.VZOREC].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                    }
                }
                else if (typeCol == TypPole.F.ToString())
                {
                    // Type F: a DATATYP equal to FN.datadruh_C (compared in lower case) takes
                    // VZOREC as written. Otherwise, an empty VZOREC falls back to the plain
                    // column, one containing FN.FCp2 is expanded item by item, and any other is
                    // used as is, with Ptrn_MyTable handled per list.
                    if (dt_TbDescription.Rows[i][FN.DATATYP].ToString().ToLower() == FN.datadruh_C)
                    {
                        sQuery += Qry.Litr + dt_TbDescription.Rows[i][FN.VZOREC].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        sQueryHistorie += Qry.Litr + dt_TbDescription.Rows[i][FN.VZOREC].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                    }
                    else
                    {
                        string priponaFC = dt_TbDescription.Rows[i][FN.VZOREC].ToString().Replace(Qry.Ptrn_MyTable, string.Empty);
                        string priponaFCHistorie = dt_TbDescription.Rows[i][FN.VZOREC].ToString().Replace(Qry.Ptrn_MyTable, Qry.Aai);
                        if (string.IsNullOrEmpty(priponaFC))
                        {
                            // Empty after marker removal means the row has no formula, so the
                            // stored column itself is selected.
                            sQuery += Qry.Litr + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                            sQueryHistorie += Qry.Litr + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                        }
                        else
                        {
                            if (priponaFC.Contains(FN.FCp2))
                            {
                                // Items are split from the raw VZOREC, not from priponaFC, so
                                // Ptrn_MyTable markers carry into priponaFCFinal and are resolved
                                // per list at the end. FCp2 is replaced by FCp3 before the text is
                                // cut at '#'.
                                string[] listFC = dt_TbDescription.Rows[i][FN.VZOREC].ToString().Replace(FN.FCp2, FN.FCp3).Split('#');
                                string priponaFCFinal = string.Empty;

                                for (int li = 0; li < listFC.Length; li++)
                                {
                                    // Items containing A_NAZEV_NOT are copied through with A_Param
                                    // appended; all other items are resolved as a column or a
                                    // lookup.
                                    if (!listFC[li].Contains(Qry.A_NAZEV_NOT))
                                    {
                                        string polozkaFC = listFC[li].Trim();
                                        int index_po_odebrani = -1;

                                        string regP_pred = string.Empty;
                                        string regPFinal_pred = string.Empty;
                                        // Only items longer than two characters are checked for a
                                        // two-character marker (vs_FCINT, vs_FCSTR, vs_FCdate). A
                                        // match is stripped and sets a conversion prefix and
                                        // suffix; on App.SQL every marker uses FN.vs_CINT as the
                                        // prefix, while other engines replace the suffix with
                                        // Ptrn_With. index_po_odebrani only records whether a
                                        // marker matched.
                                        if (polozkaFC.Length > 2)
                                        {
                                            if (polozkaFC.Substring(0, 2) == FN.vs_FCINT)
                                            {
                                                index_po_odebrani = 0;
                                                regP_pred = FN.vs_INT;
                                                if (App.SQL)
                                                    regP_pred = FN.vs_CINT;

                                                polozkaFC = polozkaFC.Substring(2);
                                                regPFinal_pred = FN.vsP_1;
                                            }
                                            else if (polozkaFC.Substring(0, 2) == FN.vs_FCSTR)
                                            {
                                                index_po_odebrani = 1;
                                                regP_pred = FN.vs_STR;
                                                if (App.SQL)
                                                    regP_pred = FN.vs_CINT;

                                                polozkaFC = polozkaFC.Substring(2);
                                                regPFinal_pred = FN.vs_Prp;
                                            }
                                            else if (polozkaFC.Substring(0, 2) == FN.vs_FCdate)
                                            {
                                                index_po_odebrani = 2;
                                                regP_pred = FN.vs_DT;
                                                if (App.SQL)
                                                    regP_pred = FN.vs_CINT;

                                                polozkaFC = polozkaFC.Substring(2);
                                                regPFinal_pred = FN.vs_datum1;
                                            }

                                            if (index_po_odebrani != -1 && !App.SQL)
                                                regPFinal_pred = Qry.Ptrn_With;
                                        }

                                        
                                        // The item is looked up among the description rows by
                                        // name. A match with both TABLENAME and FKTABULKA becomes
                                        // a lookup subquery built like the R form and placed
                                        // twice, between Fc_Open, Fc_Mid and Fc_Close. A match
                                        // without them uses the item name itself, and an item with
                                        // no match is used directly.
                                        int index = index_FC(polozkaFC, dt_TbDescription);
                                        if (index != -1)
                                        {
                                            string FCNAZEV = dt_TbDescription.Rows[index][FN.TABLENAME].ToString();
                                            string FCFK = dt_TbDescription.Rows[index][FN.FKTABULKA].ToString();
                                            string FCNAZEVSLOUPCE = dt_TbDescription.Rows[index][FN.VZOREC].ToString();
                                            string FCDATATYP = dt_TbDescription.Rows[index][FN.DATATYP].ToString();

                                            if (!string.IsNullOrEmpty(FCNAZEV) && !string.IsNullOrEmpty(FCFK))
                                            {
                                                // The subquery matches the outer table on the found
                                                // row's VZOREC, or on the item name when that VZOREC
                                                // is empty.
                                                string popisSub = Qry.FcBegin + FCNAZEV + Qry.ConditionOD + FCFK + Qry.Ptrn_From + FCNAZEV + Qry.FcAlias + FCNAZEV
                                                   + Qry.Where + sTableName + Qry.ConditionOD + (FCNAZEVSLOUPCE == string.Empty ? polozkaFC : FCNAZEVSLOUPCE) + Qry.Ptrn_With;

                                                // Without a marker the piece ends in A_Param; with a
                                                // marker, the prefix and suffix are wrapped in
                                                // Fc_Conv and Fc_ConvEnd.
                                                if (regP_pred == string.Empty)
                                                    priponaFCFinal += regP_pred + Qry.Fc_Open + popisSub + Qry.Fc_Mid + popisSub + Qry.Fc_Close
                                                        + regPFinal_pred + Qry.A_Param;
                                                else
                                                    priponaFCFinal += Qry.Fc_Conv + regP_pred + Qry.Fc_Open + popisSub + Qry.Fc_Mid + popisSub + Qry.Fc_Close
                                                        + regPFinal_pred + Qry.Fc_ConvEnd;

                                            }
                                            else if (FCDATATYP != ColType.Numeric.ToString())
                                            {   //datove typy texty a cislice
                                                // For non-numeric types the piece is never wrapped
                                                // in Fc_Conv, even when a marker matched; a marker
                                                // prefix is then placed bare.
                                                priponaFCFinal += regP_pred + Qry.Fc_Open + polozkaFC + Qry.Fc_Mid + polozkaFC + Qry.Fc_Close
                                                    + regPFinal_pred + Qry.A_Param;
                                            }
                                            else
                                            {   //datove typy čislice
                                                // Numeric columns are always wrapped in Fc_Conv,
                                                // with an empty prefix when no marker matched.
                                                priponaFCFinal += Qry.Fc_Conv + regP_pred + Qry.Fc_Open + polozkaFC + Qry.Fc_Mid + polozkaFC + Qry.Fc_Close
                                                    + regPFinal_pred + Qry.Fc_ConvEnd;
                                            }
                                        }
                                        else if (regP_pred == string.Empty)
                                            priponaFCFinal += regP_pred + Qry.Fc_Open + polozkaFC + Qry.Fc_Mid + polozkaFC + Qry.Fc_Close
                                                + regPFinal_pred + Qry.A_Param;
                                        else
                                            priponaFCFinal += Qry.Fc_Conv + regP_pred + Qry.Fc_Open + polozkaFC + Qry.Fc_Mid + polozkaFC + Qry.Fc_Close
                                                + regPFinal_pred + Qry.Fc_ConvEnd;
                                    }
                                    else
                                        priponaFCFinal += listFC[li] + Qry.A_Param;
                                }
                                // Removes the last three characters, cutting into the closing
                                // suffix added after the final item, before the whole expression
                                // is opened with Ptrn_ZZaY and aliased.
                                priponaFCFinal = priponaFCFinal.Substring(0, priponaFCFinal.Length - 3);
                                sQuery += Qry.Ptrn_ZZaY + priponaFCFinal.Replace(Qry.Ptrn_MyTable, string.Empty) + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;
                                sQueryHistorie += Qry.Ptrn_ZZaY + priponaFCFinal.Replace(Qry.Ptrn_MyTable, Qry.Aai) + Qry.Ptrn_EndAs + displayCol + Qry.LitTrN;

                            }
                            else
                            {
                                // Without FCp2 the formula is used as written; the two lists
                                // differ only in how Ptrn_MyTable was replaced.
                                sQuery += priponaFC + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                                sQueryHistorie += priponaFCHistorie + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                            }
                        }
                    }
                }
                else if (typeCol == TypPole.S.ToString())
                {
                    // Type S maps a stored index to text: FKTABULKA holds options separated by
                    // SymbE.semicol, and each option's position is compared with the column value.
                    // Example: "Low;Mid;High" yields three branches for the values 0, 1 and 2,
                    // each option trimmed. The column is not table-qualified, so the same fragment
                    // goes into both lists.
                    string[] SELECT_PrN = dt_TbDescription.Rows[i][FN.FKTABULKA].ToString().Split(SymbE.semicol);
                    string CASE_vnitru = Qry.Ptrn_CSWH;
                    for (int l3 = 0; l3 < SELECT_PrN.Length; l3++)
                    {
                        CASE_vnitru += Qry.Ptrn_WH + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_Equal + l3.ToString() +
                            Qry.Ptrn_TH + SELECT_PrN[l3].Trim() + Qry.Pltn;
                    }
                    CASE_vnitru += Qry.Ptrn_Endas + displayCol + Qry.LitTrN;
                    sQuery += CASE_vnitru;
                    sQueryHistorie += CASE_vnitru;
                }
                else if (typeCol == TypPole.BL.ToString())
                {
                    // Type BL selects the stored column qualified by the table name, using the
                    // FN.Aai name in the Historie list.
                    sQuery += Qry.Ptrn_ZZaY + sTableName + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                    sQueryHistorie += Qry.Ptrn_ZZaY + sTableNameHistorie + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                }
                else
                {
                    // Fallback for every other type code, including B rows that are not
                    // role-hidden; it produces the same fragment as BL.
                    sQuery += Qry.Ptrn_ZZaY + sTableName + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                    sQueryHistorie += Qry.Ptrn_ZZaY + sTableNameHistorie + Qry.A_ParamFolSLCBO + dt_TbDescription.Rows[i][FN.NAZEVSLOUPCE].ToString() + Qry.Ptrn_As + displayCol + Qry.LitTrN;
                }
            } //for

            // Index 0 holds the live list and index 1 the Historie list; both still end with their
            // last Qry.LitTrN.
            string[] arrQr = new string[2];
            arrQr[0] = sQuery;
            arrQr[1] = sQueryHistorie;
            return arrQr;
        }

        /// <summary>
        /// Replaces only the first occurrence of search, and text without it is returned unchanged.
        /// Example: ("aXbX", "X", "Y") finds index 1 and returns "aYbX". IndexOf(string) without a
        /// StringComparison compares using the current culture.
        /// </summary>
        private static string ReplaceFirst(string text, string search, string replacement)
        {
            int index = text.IndexOf(search);
            if (index < 0)
            {
                return text;
            }
            return text.Substring(0, index) + replacement + text.Substring(index + search.Length);
        }

        /// <summary>
        /// Builds a CREATE statement from a DataTable's columns. Without tempTblName, the name is
        /// table.TableName + Qry.t_ + a new Guid, so repeated calls yield distinct names. Each
        /// column gets its name and a type from its upper-cased .NET type name. It then gets a
        /// seed/step clause when autoincrementing, NOTNULL when it is the FN.ID column, and
        /// Lit.Comma last.
        /// </summary>
        public static string GetCreateTableSql(DataTable table, string tempTblName = "")
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder data = new StringBuilder();

            sb.AppendFormat(Qry.CreateTempTable, (tempTblName == string.Empty ? table.TableName + Qry.t_ + Guid.NewGuid() : tempTblName));
            for (var i = 0; i < table.Columns.Count; ++i)
            {
                sb.AppendFormat(Qry.ColumnName, table.Columns[i].ColumnName);
                // Type names not in the FN list fall back to NVARCHAR sized by MaxLength, which is
                // -1 on a DataColumn whose length was never set. FN.BOOLEAN maps to DECIMAL just
                // as FN.DECIMAL does.
                switch (table.Columns[i].DataType.ToString().ToUpper())
                {
                    case FN.INT1:
                        sb.Append(Qry.INT);
                        break;
                    case FN.INT2:
                        sb.Append(Qry.INT);
                        break;
                    case FN.INT3:
                        sb.Append(Qry.INT);
                        break;
                    case FN.INT4:
                        sb.AppendFormat(Qry.BIGINT);
                        break;
                    case FN.STRING:
                        sb.AppendFormat(Qry.NVARCHAR, table.Columns[i].MaxLength);
                        break;
                    case FN.BYTES:
                        sb.Append(Qry.VARBINARY);
                        break;
                    case FN.DECIMAL:
                        sb.AppendFormat(Qry.DECIMAL);
                        break;
                    case FN.BOOLEAN:
                        sb.AppendFormat(Qry.DECIMAL);
                        break;
                    default:
                        sb.AppendFormat(Qry.NVARCHAR, table.Columns[i].MaxLength);
                        break;
                }

                // The AutoIncrement test comes first, so an autoincrement ID column gets the
                // seed/step clause but no NOTNULL.
                if (table.Columns[i].AutoIncrement)
                {
                    sb.AppendFormat(Qry.Autoincrement, table.Columns[i].AutoIncrementSeed,
                    table.Columns[i].AutoIncrementStep);
                }
                else if(table.Columns[i].ColumnName == FN.ID)
                {
                    sb.Append(Qry.NOTNULL);
                }
                sb.Append(Lit.Comma);
            }
            // With a primary key, the comma after the last column stays as the separator before
            // the key clause. That clause is formatted per key column with Qry.ORDER, loses its
            // last character and is closed with SymbE.otvz. Without a key, the last character of
            // sb, the tail of the final Lit.Comma, is removed instead.
            if (table.PrimaryKey.Length > 0)
            {
                StringBuilder pks = new StringBuilder();
                pks.AppendFormat(Qry.PrimaryKey, table.TableName);
                for (var i = 0; i < table.PrimaryKey.Length; ++i)
                {
                    pks.AppendFormat(Qry.ORDER, table.PrimaryKey[i].ColumnName);
                }
                pks.Remove(pks.Length - 1, 1);
                pks.Append(SymbE.otvz);
                sb.Append(pks);
            }
            else
            {
                sb.Remove(sb.Length - 1, 1);
            }
            sb.AppendFormat(Qry.Close, data.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Creates table tblName from the grid's DataSource, which must be a DataTable, then
        /// inserts the grid rows and reads results, all through the caller's AdoSQLite. query runs
        /// with FN.ID bound to id_Table via ReturnDataTableTransaction, then queryTZ runs via
        /// ReturnDataTable. The transaction is neither confirmed nor rejected here; the caller does
        /// that. Returns a DataSet with those two tables in that order.
        /// </summary>
        public static DataSet InsertDataFromDataGridView(AdoSQLite a, DataGridView dgv, string tblName, string query, string queryTZ, int id_Table)
        {
            string sqlDelete = GetCreateTableSql((DataTable)dgv.DataSource, tblName);

            a.SetQuery = sqlDelete;
            a.ExcecuteCommandTransaction();

            // Column names come from the grid columns, not from the DataTable, and each value
            // placeholder is Qry._col + the column name; the trailing SymbE.comma is cut from both
            // lists.
            string sqlInsert = Qry.InsertInto + tblName + Qry.columns;
            string colMarks = string.Empty;
            for (int i = 0; i < dgv.Columns.Count; ++i)
            {
                sqlInsert += dgv.Columns[i].Name + SymbE.comma;
                colMarks += Qry._col + dgv.Columns[i].Name + SymbE.comma;
            }
            sqlInsert = sqlInsert.Substring(0, sqlInsert.Length - 1);
            colMarks = colMarks.Substring(0, colMarks.Length - 1);

            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                for (int j = 0; j < dgv.Columns.Count; j++)
                {
                    // Each cell is bound by its ValueType, checked in this order: DateTime, then
                    // int, Int16 or Int64, then double. Any other type, including decimal and
                    // float, is bound as text, and every value first passes through
                    // fce.NullToString.
                    if (dgv[j, i].ValueType == typeof(DateTime))
                    {
                        a.AddParameterAsDateTime(Qry._col + dgv.Columns[j].Name, fce.NullToString(dgv[j, i].Value));
                        continue;
                    }
                    if (dgv[j, i].ValueType == typeof(int) || dgv[j, i].ValueType == typeof(Int16) || dgv[j, i].ValueType == typeof(Int64))
                    {
                        a.AddParameterAsInt(Qry._col + dgv.Columns[j].Name, fce.NullToString(dgv[j, i].Value));
                        continue;
                    }
                    if (dgv[j, i].ValueType == typeof(double))
                    {
                        a.AddParameterAsDouble(Qry._col + dgv.Columns[j].Name, fce.NullToString(dgv[j, i].Value), string.Empty);
                        continue;
                    }
                    a.AddParameter(Qry._col + dgv.Columns[j].Name, fce.NullToString(dgv[j, i].Value));
                }
                // The same INSERT text is set and executed once per grid row, with that row's
                // bindings.
                a.SetQuery = sqlInsert + Qry.values + colMarks + Qry.QryEnd;
                a.ExcecuteCommandTransaction();
            }
            // Only query gets the FN.ID binding; queryTZ runs afterwards on the same object.
            a.SetQuery = query;
            a.AddParameter(FN.ID, id_Table);

            DataSet ds = new DataSet();
            DataTable dt = a.ReturnDataTableTransaction();
            ds.Tables.Add(dt);

            a.SetQuery = queryTZ;
            DataTable dtTZ = a.ReturnDataTable();
            ds.Tables.Add(dtTZ);

            return ds;
        }

        /// <summary>
        /// Picks an existence query per engine (App.SQL, App.MySQL, else the default) and treats
        /// any non-zero count as the table being present.
        /// </summary>
        public static bool TableExists(string tableName)
        {
            AdoSQLite a = new AdoSQLite();
            if (App.SQL)
                a.SetQuery = Qry.TBexistSQL;
            else if (App.MySQL)
                a.SetQuery = Qry.TBexistMySQL;
            else
                a.SetQuery = Qry.TBexist;

            a.AddParameter(FN.TABLENAME, tableName);
            int pocetTB = a.ReturnIntOneValue();
            if (pocetTB != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Lists the columns of tableName with a statement per engine: the name is appended for SQL
        /// and MySQL and formatted into Qry.TBcolumnexist otherwise. Each row's FN.NAZEV is
        /// compared with columnName after ToUpper on both, and the method returns at the first
        /// match.
        /// </summary>
        public static bool ColumnExists(string tableName, string columnName)
        {
            AdoSQLite a = new AdoSQLite();
            if (App.SQL)
                a.SetQuery = Qry.TBcolumnexistSQL + tableName + Qry.A_NAZEV_NOT;
            else if (App.MySQL)
                a.SetQuery = Qry.TBcolumnexistMySQL + tableName + Qry.A_NAZEV_NOT;
            else
                a.SetQuery = string.Format(Qry.TBcolumnexist, tableName);

            DataTable dt = a.ReturnDataTable();
            for (int i = 0; i < dt.Rows.Count; i++)
                if (dt.Rows[i][FN.NAZEV].ToString().ToUpper() == columnName.ToUpper())
                    return true;
            return false;
        }

        /// <summary>
        /// Resolves "name;id" or "name" to a table id. An integer suffix is returned without a
        /// query; otherwise IdTableNameWhere runs with the whole argument as FN.TABLENAME.
        /// Examples: "Orders;12" gives 12, "Orders" gives the looked-up value, and "" gives -1 with
        /// no query.
        /// </summary>
        public static int Id_Table(string tableName)
        {
            if (tableName.Length == 0)
                return -1;
            string[] arrId = tableName.Split(';');
            int id_Td = -1;
            if (arrId.Length == 2 && fce.IsInteger(arrId[1]))
                id_Td = int.Parse(arrId[1]);
            
            AdoSQLite adoTabulky = new AdoSQLite();
            if (id_Td ==-1)   
            {
                adoTabulky.SetQuery = Qry.IdTableNameWhere;
                adoTabulky.AddParameter(FN.TABLENAME, tableName);
                id_Td = adoTabulky.ReturnIntOneValue();
            }
            return id_Td;
        }

        /// <summary>
        /// Returns the part after ';' only when the reference has exactly two parts: "Items;4"
        /// gives "4", while "Items" and "Items;4;5" give an empty string. It does not check that
        /// the part is an integer.
        /// </summary>
        private static string table_id(string tableName)
        {
            if (tableName.Length == 0)
                return string.Empty;
            string[] splited = tableName.Split(';');
            if (splited.Length == 2)
                return splited[1];
            else
                return string.Empty;
        }

        /// <summary>
        /// Finds the first description row whose FN.NAZEV, upper-cased, equals script trimmed and
        /// upper-cased. The row value is not trimmed, and -1 means no row matched.
        /// </summary>
        private static int index_FC(string script, DataTable dtDescription)
        {
            script = script.ToUpper().Trim();
            int i = -1;
            for (int j = 0; j < dtDescription.Rows.Count; j++)
            {
                if (dtDescription.Rows[j][FN.NAZEV].ToString().ToUpper() == script)
                {
                    i = j;
                    break;
                }
            }
            return i;
        }

        /// <summary>
        /// Returns a one-entry map from table id to whether the table's storno value is positive.
        /// Empty input yields {-1: true}. A reference without an integer id is looked up by name
        /// with IdTableStorno, and one with an id by that id with IdTableNameStorno. Column 0 of
        /// the first row becomes the key; column 1 goes through fce.IsInteger2 and is compared with
        /// zero. No matching row leaves the dictionary empty.
        /// </summary>
        public static Dictionary<int, bool> Id_Table_UmistenivCis(string tableName)
        {
            Dictionary<int, bool> StorTable = new Dictionary<int, bool>();
            if (tableName.Length == 0)
            {
                StorTable.Add(-1,true);
                return StorTable;
            }
            string[] arrId = tableName.Split(';');
            int id_Td = -1;
            bool storno_Td = true;
            if (arrId.Length == 2 && fce.IsInteger(arrId[1]))
                id_Td = int.Parse(arrId[1]);

            AdoSQLite adoTabulky = new AdoSQLite();
            if (id_Td == -1)
            {
                adoTabulky.SetQuery = Qry.IdTableStorno;
                adoTabulky.AddParameter(FN.TABLENAME, tableName);
                DataTable dtId = adoTabulky.ReturnDataTable();
                if(dtId.Rows.Count > 0)
                {
                    id_Td = int.Parse(dtId.Rows[0][0].ToString());
                    int storno = fce.IsInteger2(dtId.Rows[0][1].ToString());
                    storno_Td = (storno > 0) ? true: false;
                    StorTable.Add(id_Td, storno_Td);
                }
            }
            else
            {
                adoTabulky.SetQuery = Qry.IdTableNameStorno;
                adoTabulky.AddParameter(FN.ID, id_Td);
                DataTable dtId = adoTabulky.ReturnDataTable();
                if (dtId.Rows.Count > 0)
                {
                    id_Td = int.Parse(dtId.Rows[0][0].ToString());
                    int storno = fce.IsInteger2(dtId.Rows[0][1].ToString());
                    storno_Td = (storno > 0) ? true : false;
                    StorTable.Add(id_Td, storno_Td);
                }

            }
            return StorTable;
        }
        /// <summary>
        /// Returns the part before the first ';': "Orders;12" gives "Orders", a name without ';'
        /// comes back whole, and an empty string is returned as is.
        /// </summary>
        public static string TableName(string tableName)
        {
            if (tableName.Length == 0)
                return tableName;
            string[] splited = tableName.Split(';');
            return splited[0];
        }

        /// <summary>
        /// Stores a file and links it to record id_Z of table id_Table in one transaction.
        /// Qry.InsertFiles writes the file bytes and metadata, then Qry.AttachFirst writes the
        /// attachment record with CISLO_ZALOHA 0 and empty KATALOG and POPIS. Both commit together
        /// through ConfirmTransaction; any exception inside the try rolls both back and is logged
        /// under the tabulka name, without being rethrown.
        /// </summary>
        public static void SaveFileToDb(string sFilePath, string nazev, int id_Z, int id_Table, string tabulka)
        {
            FileInfo fi = new FileInfo(sFilePath);
            AdoSQLite adoSoubor = new AdoSQLite();

            try
            {
                adoSoubor.AddParameter(ATTACH.FILESTREAM, fce.ReadFile(sFilePath));
                adoSoubor.AddParameter(ATTACH.NAZEV, nazev);
                adoSoubor.AddParameter(ATTACH.POPIS, string.Empty);
                adoSoubor.AddParameter(ATTACH.EXT, fi.Extension);
                // SIZE takes the value from fce.fileSize, while BITE takes the raw byte count from
                // FileInfo.Length.
                adoSoubor.AddParameter(ATTACH.SIZE , fce.fileSize(sFilePath));
                adoSoubor.AddParameter(ATTACH.BITE, fi.Length);
                adoSoubor.AddParameter(ATTACH.FILEDATE, fi.LastWriteTime);
                adoSoubor.AddParameter (FN.VAR_DPL_MACHINENAME, System.Environment.MachineName);
                adoSoubor.AddParameter (FN.VAR_DPL_USERNAME, System.Environment.UserName);
                adoSoubor.AddParameter (FN.VAR_LOGONNAME, App.LogonName);
                // DateTime.Now is read separately for each statement, so the two records can carry
                // slightly different times.
                adoSoubor.AddParameter (FN.VAR_DPL_DATETIME3, DateTime.Now);

                adoSoubor.SetQuery = Qry.InsertFiles;
                adoSoubor.ExcecuteCommandTransaction();

                // The second statement's parameters are added to the same AdoSQLite after the
                // first statement has run; NAZEV, POPIS, EXT, SIZE and the audit values are added
                // again for it.
                adoSoubor.AddParameter(FN.ID_Tbl, id_Table);
                adoSoubor.AddParameter(FN.ID_zaznam, id_Z);
                adoSoubor.AddParameter(ATTACH.CISLO_ZALOHA, 0);
                adoSoubor.AddParameter(ATTACH.NAZEV, nazev);
                adoSoubor.AddParameter(ATTACH.KATALOG, string.Empty);
                adoSoubor.AddParameter(ATTACH.POPIS, string.Empty);
                adoSoubor.AddParameter(ATTACH.EXT, fi.Extension);
                adoSoubor.AddParameter(ATTACH.SIZE , fce.fileSize(sFilePath));

                adoSoubor.AddParameter(FN.VAR_DPL_MACHINENAME, System.Environment.MachineName);
                adoSoubor.AddParameter(FN.VAR_DPL_USERNAME, System.Environment.UserName);
                adoSoubor.AddParameter(FN.VAR_LOGONNAME, App.LogonName);
                adoSoubor.AddParameter(FN.VAR_DPL_DATETIME3, DateTime.Now);

                adoSoubor.SetQuery = Qry.AttachFirst;
                adoSoubor.ExcecuteCommandTransaction();
                adoSoubor.ConfirmTransaction();
            }
            catch (Exception ex)
            {
                adoSoubor.RejectTransaction();
                new ErrToLog(tabulka + "  fceDb.SaveFileToDb", ex, true, App.AppName);
            }
        }
    }

}
