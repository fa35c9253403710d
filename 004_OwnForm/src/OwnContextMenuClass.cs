/*
 * Copies order data from a SQL database named in AppSettings into rows of the local SQLite table
 * tb_b_Kooperace, or clears that data again. TRZ_Aktualizace reads the local row's keys by Id and
 * looks up the matching order line in ST_Ev_Koop_Pobj. On a single match it writes dates, order
 * number, cost, currency, supplier, buyer and note back, then does a second lookup in
 * ST_Ev_Koop_VP for name, weight and drawing. TRZ_Hotovo repeats the first lookup and also sets
 * col_StavKoop2 to 6. TRZ_Nezajisteno saves a history row, then clears those fields and sets
 * status 5 within one transaction.
 */
using System;
using System.Windows.Forms;
using System.Data;
using Ev;

namespace OwnForm
{
    class OwnContextMenuClass
    {
        /// <summary>
        /// Returns true whenever no exception occurs, even if nothing was updated. For example, an
        /// id with no local row gives an empty table, the loop never runs, and the result is true.
        /// Any exception is logged and turns into false.
        /// </summary>
        public bool TRZ_Aktualizace(int id)
        {
            try
            {
                AdoSQLite ado;
                ado = new AdoSQLite();

                // Only the keys needed for the two lookups are read. The loop below handles every
                // row this query returns.
                ado.SetQuery = "SELECT Id, col_POBJ,	col_Radek, col_VykPrikaz, col_Pripona FROM tb_b_Kooperace WHERE Id=@Id;";

                ado.AddParameter("@Id", id);
                DataTable POBJCount;
                POBJCount = ado.ReturnDataTable();

                // One server connection, named by AppSettings' SQL server settings, is reused for
                // every row in the loop. Its query text is set again on each pass.
                Ado ado2 = new Ado(AppSettings.SQL_DataSource, AppSettings.SQL_UID, AppSettings.SQL_PWD, AppSettings.SQL_Database);
                DataTable POBJRow;

                for (int i = 0; i < POBJCount.Rows.Count; i++)
                {
                    // ltrim on the server column lets an order number stored there with leading
                    // spaces still equal the local value.
                    ado2.SetQuery = "SELECT POBJ_radek_plneni, NO_Cislo, No_Radek, Plneni, Celk_Naklady_CZK, mena, dodavatel_jmeno, dodavatel_addr, dodavatel_city, dodavatel_zip, dodavatel_country, NO_Nakupci, Poznamka FROM ST_Ev_Koop_Pobj WHERE ltrim(POBJ_Cislo)= @POBJ AND POBJ_Radek = @Radek ; ";
                    ado2.AddParameter("@POBJ", POBJCount.Rows[i]["col_POBJ"].ToString());
                    // The line number is read from the local row as text and bound as an integer.
                    ado2.AddParameterAsInt("@Radek", POBJCount.Rows[i]["col_Radek"].ToString());

                    POBJRow = ado2.ReturnDataTable();


                    // The row is written only when exactly one order line matches. With zero or
                    // several matches the local row is left as it was, and the method goes on to
                    // the drawing lookup.
                    if (POBJRow.Rows.Count == 1)
                    {
                        // The UPDATE is built on a new AdoSQLite object rather than on the one
                        // that ran the SELECT.
                        ado = new AdoSQLite();
                        ado.SetQuery = "UPDATE tb_b_Kooperace SET col_TermPOBJ=@col_TermPOBJ, col_CisObj=@col_CisObj, col_Radek2=@col_Radek2, col_TermZObj=@col_TermZObj, col_SkutCena=@col_SkutCena, " +
                            "col_Kooperant=@col_Kooperant, col_Mena=@col_Mena, col_DodAddr=@col_DodAddr, col_DodJmeno=@col_DodJmeno, col_DodCity=@col_DodCity, col_DodZip=@col_DodZip, col_DodCountry=@col_DodCountry, col_Nakupci=@col_Nakupci, col_PoznKoop=@col_PoznKoop " +
                            "WHERE Id=@Id;";

                        // Parameters are bound by name, as the command text spells them.
                        ado.AddParameter("@Id", POBJCount.Rows[i]["Id"].ToString());
                        ado.AddParameterAsDate("@col_TermPOBJ", POBJRow.Rows[0]["POBJ_radek_plneni"].ToString());
                        ado.AddParameter("@col_CisObj", POBJRow.Rows[0]["NO_Cislo"].ToString());
                        ado.AddParameterAsInt("@col_Radek2", POBJRow.Rows[0]["NO_Radek"].ToString());
                        ado.AddParameterAsDate("@col_TermZObj", POBJRow.Rows[0]["plneni"].ToString());
                        ado.AddParameterAsDouble("@col_SkutCena", POBJRow.Rows[0]["Celk_Naklady_CZK"].ToString(), "");
                        // dodavatel_jmeno is written twice, to col_Kooperant here and to
                        // col_DodJmeno below.
                        ado.AddParameter("@col_Kooperant", POBJRow.Rows[0]["dodavatel_jmeno"].ToString());
                        ado.AddParameter("@col_Mena", POBJRow.Rows[0]["mena"].ToString());
                        ado.AddParameter("@col_DodAddr", POBJRow.Rows[0]["dodavatel_addr"].ToString());
                        ado.AddParameter("@col_DodJmeno", POBJRow.Rows[0]["dodavatel_jmeno"].ToString());
                        ado.AddParameter("@col_DodCity", POBJRow.Rows[0]["dodavatel_city"].ToString());
                        ado.AddParameter("@col_DodZip", POBJRow.Rows[0]["dodavatel_zip"].ToString());
                        ado.AddParameter("@col_DodCountry", POBJRow.Rows[0]["dodavatel_country"].ToString());
                        ado.AddParameter("@col_Nakupci", POBJRow.Rows[0]["NO_Nakupci"].ToString());
                        // Only the note text is reshaped before storing. The other values are
                        // stored as their ToString text.
                        ado.AddParameter("@col_PoznKoop", fce.WordWrap(fce.RemoveEmptyLines(POBJRow.Rows[0]["Poznamka"].ToString()), 90));

                        ado.ExecuteCommand();
                    }

                    // This second lookup runs whether or not the order-line update happened. It is
                    // keyed by the local row's col_VykPrikaz and col_Pripona.
                    Ado ado3 = new Ado(AppSettings.SQL_DataSource, AppSettings.SQL_UID, AppSettings.SQL_PWD, AppSettings.SQL_Database);
                    string VPquery = "SELECT VP_Popis, VP_Hmotnost, VP_Vykres, vykres_pozice FROM ST_Ev_Koop_VP WHERE VP=@VP AND pripona = @P";

                    ado3.AddParameter("@VP", POBJCount.Rows[i]["col_VykPrikaz"].ToString());
                    ado3.AddParameter("@P", POBJCount.Rows[i]["col_Pripona"].ToString());
                    ado3.SetQuery = VPquery;
                    DataTable dataTable3 = ado3.ReturnDataTable();

                    // As with the order line, only a single match is copied.
                    if (dataTable3.Rows.Count == 1)
                    {
                        ado = new AdoSQLite();
                        // This is a separate ExecuteCommand from the first UPDATE, so an exception
                        // here comes after the order data has already been written, and the method
                        // then returns false.
                        ado.SetQuery = "UPDATE tb_b_Kooperace SET col_Nazev=@col_Nazev, col_Hm=@col_Hm, col_Vykres=@col_Vykres, col_PozVykresu=@col_PozVykresu WHERE id=@id;";
                        ado.AddParameter("@col_Nazev", dataTable3.Rows[0]["VP_Popis"].ToString());
                        ado.AddParameter("@col_Hm", dataTable3.Rows[0]["VP_Hmotnost"].ToString());
                        ado.AddParameter("@col_Vykres", dataTable3.Rows[0]["VP_Vykres"].ToString());
                        ado.AddParameter("@col_PozVykresu", dataTable3.Rows[0]["vykres_pozice"].ToString());
                        ado.AddParameter("@id", POBJCount.Rows[i]["Id"].ToString());

                        ado.ExecuteCommand();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                new ErrToLog(ex, true, Ev.App.AppName);
                return false;
            }
        }

        /// <summary>
        /// Works like the first half of TRZ_Aktualizace, but the same UPDATE also sets
        /// col_StavKoop2 to 6, and the drawing lookup is not done. When the order line has no
        /// single match, the status stays unchanged and the method still returns true.
        /// </summary>
        public bool TRZ_Hotovo(int id)
        {
            try
            {
                AdoSQLite ado;
                ado = new AdoSQLite();

                ado.SetQuery = "SELECT Id, col_POBJ,	col_Radek FROM tb_b_Kooperace WHERE Id=@Id;";

                ado.AddParameter("@Id", id);
                DataTable POBJCount = ado.ReturnDataTable();

                Ado ado2 = new Ado(AppSettings.SQL_DataSource, AppSettings.SQL_UID, AppSettings.SQL_PWD, AppSettings.SQL_Database);
                DataTable POBJRow;

                for (int i = 0; i < POBJCount.Rows.Count; i++)
                {
                    ado2.SetQuery = "SELECT POBJ_radek_plneni, NO_Cislo, No_Radek, Plneni, Celk_Naklady_CZK, dodavatel_jmeno, mena, dodavatel_jmeno, dodavatel_addr, dodavatel_city, dodavatel_zip, dodavatel_country, NO_Nakupci, Poznamka FROM ST_Ev_Koop_Pobj WHERE ltrim(POBJ_Cislo)= @POBJ AND POBJ_Radek = @Radek ; ";
                    ado2.AddParameter("@POBJ", POBJCount.Rows[i]["col_POBJ"].ToString());
                    ado2.AddParameterAsInt("@Radek", POBJCount.Rows[i]["col_Radek"].ToString());

                    POBJRow = ado2.ReturnDataTable();

                    if (POBJRow.Rows.Count == 1)
                    {
                        ado = new AdoSQLite();
                        // The status value 6 is part of the command text, so it is set only in the
                        // same statement that copies the order data.
                        ado.SetQuery =
                            @"UPDATE tb_b_Kooperace SET col_TermPOBJ=@col_TermPOBJ, col_CisObj=@col_CisObj, col_Radek2=@col_Radek2, col_TermZObj=@col_TermZObj, col_SkutCena=@col_SkutCena, 
                                    col_Kooperant=@col_Kooperant, col_Mena=@col_Mena, col_StavKoop2=6, col_DodAddr=@col_DodAddr, col_DodJmeno=@col_DodJmeno, col_DodCity=@col_DodCity, col_DodZip=@col_DodZip, col_DodCountry=@col_DodCountry, col_Nakupci=@col_Nakupci, col_PoznKoop=@col_PoznKoop WHERE Id=@Id;";

                        ado.AddParameter("@Id", POBJCount.Rows[i]["Id"].ToString());
                        ado.AddParameterAsDate("@col_TermPOBJ", POBJRow.Rows[0]["POBJ_radek_plneni"].ToString());
                        ado.AddParameter("@col_CisObj", POBJRow.Rows[0]["NO_Cislo"].ToString());
                        ado.AddParameterAsInt("@col_Radek2", POBJRow.Rows[0]["NO_Radek"].ToString());
                        ado.AddParameterAsDate("@col_TermZObj", POBJRow.Rows[0]["plneni"].ToString());
                        ado.AddParameterAsDouble("@col_SkutCena", POBJRow.Rows[0]["Celk_Naklady_CZK"].ToString(), "");
                        ado.AddParameter("@col_Kooperant", POBJRow.Rows[0]["dodavatel_jmeno"].ToString());
                        ado.AddParameter("@col_Mena", POBJRow.Rows[0]["mena"].ToString());
                        ado.AddParameter("@col_DodAddr", POBJRow.Rows[0]["dodavatel_addr"].ToString());
                        ado.AddParameter("@col_DodJmeno", POBJRow.Rows[0]["dodavatel_jmeno"].ToString());
                        ado.AddParameter("@col_DodCity", POBJRow.Rows[0]["dodavatel_city"].ToString());
                        ado.AddParameter("@col_DodZip", POBJRow.Rows[0]["dodavatel_zip"].ToString());
                        ado.AddParameter("@col_DodCountry", POBJRow.Rows[0]["dodavatel_country"].ToString());
                        ado.AddParameter("@col_Nakupci", POBJRow.Rows[0]["NO_Nakupci"].ToString());
                        ado.AddParameter("@col_PoznKoop", fce.WordWrap(fce.RemoveEmptyLines(POBJRow.Rows[0]["Poznamka"].ToString()), 90));

                        ado.ExecuteCommand();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                new ErrToLog(ex, true, Ev.App.AppName);
                return false;
            }
        }

        /// <summary>
        /// Metoda nastaví platnost zadávky na nezajištěno
        /// </summary>
        public bool TRZ_Nezajisteno(int id, string tbName)
        {
            // One object carries both commands and the transaction calls. It is declared outside
            // the try block so that the catch can roll back through it.
            AdoSQLite ado = new AdoSQLite();

            try
            {
                // The history query is built for the table passed in tbName and runs before the
                // clearing UPDATE, so it sees the row's values before they are wiped.
                ado.SetQuery = fce.GetQueryForSaveHistory(ado, tbName);
                ado.AddParameter("@Id", id);
                ado.ExcecuteCommandTransaction();

                // col_POBJ and col_Radek are cleared as well. After this, the row no longer holds
                // the keys that TRZ_Aktualizace and TRZ_Hotovo use to find its order line.
                ado.SetQuery = "UPDATE tb_b_Kooperace SET col_TermPOBJ=NULL, col_CisObj=NULL, col_Radek2=NULL, col_TermZObj=NULL, col_SkutCena=NULL, col_Kooperant=NULL, " +
                                "col_Mena=NULL, col_StavKoop2=5, col_DodAddr=NULL, col_DodJmeno=NULL, col_DodCity=NULL, col_DodZip=NULL, col_DodCountry=NULL, col_Nakupci=NULL, col_PoznKoop=NULL, col_POBJ=NULL, col_Radek=NULL " +
                            "WHERE Id=@Id";

                ado.AddParameter("@Id", id);

                ado.ExcecuteCommandTransaction();
                // The commit comes only after both the history insert and the clearing UPDATE have
                // run, so the two take effect together.
                ado.ConfirmTransaction();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in either command rolls back both before the error is logged.
                ado.RejectTransaction();
                new ErrToLog(ex, true, Ev.App.AppName);
                return false;
            }
        }
    }
}
