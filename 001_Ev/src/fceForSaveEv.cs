/*
 * Builds the next document number for a table from a pattern string. It reads the most recent
 * stored number, limited to the chosen day when the pattern names a date column, and rebuilds the
 * number piece by piece from the pattern's last segment. It then keeps incrementing the counter
 * until no stored row matches. The day comes from a MyDateTimePicker found by name inside the
 * given TabControl, or from the clock when there is none. Queries run on a caller-supplied
 * AdoSQLite inside its transaction, or on new AdoSQLite objects otherwise. Any exception is logged
 * and yields an empty string.
 */
using System;
using System.Data;
using System.Windows.Forms;
using BrisalioControls;
namespace Ev
{
    public static class fceForSaveEv
    {        
        /// <summary>
        /// Turns a piece made only of D, M and Y letters into a .NET date format. A longer piece is
        /// upper-cased and then has D and Y lowered, so "yymmdd" becomes "yyMMdd" and M always
        /// means month, never minute.
        /// </summary>
        private static string DatumVzor(string piece)
        {
            // One letter keeps the standard pattern that stored numbers already carry; longer
            // pieces are date parts (YY, MM, DD, YYYY).
            if (piece.Length == 1)
                return piece.ToLower();
            return piece.ToUpper().Replace('D', 'd').Replace('Y', 'y');
        }

        /// <summary>
        /// vrati cislo dokladu podle vzoru u mysql nebo sql
        /// </summary>
        /// <param name="colFceForSave">vzor cisla dokladu, casti oddelene znakem %</param>        
        /// <param name="tc">TabControl nebo null, pokud je TabControl parametr null je pouzito DateTime.Now</param>
        /// <param name="colName">SET colName</param>
        /// <param name="tblName">table name</param>
        /// <param name="byId">false meni podminku dotazu na posledni cislo</param>
        /// <param name="a">transakce, pokud je null tak neni transakce</param>
        /// <returns>vrati podle vzoru cislo dokladu</returns>
        public static string VratHotnoduAuto(string colFceForSave, TabControl tc, string colName = "", string tblName = "", bool byId = true, int idTableTZ = -1, AdoSQLite a = null)
        {
            // Stays empty until a free number is found, so every failure path returns an empty
            // string.
            string vratit = string.Empty;            

            try
            {
                // Segments are separated by '%'. Index 1 names both the date column and the date
                // control, and is empty for no date limit; the last segment holds the number
                // layout. A pattern without '%' makes reading index 1 throw, and the catch then
                // returns an empty string.
                string[] castiVzoru = colFceForSave.Split(new char[] { '%' });

                // A passed-in AdoSQLite means the caller owns a transaction, so every query below
                // uses the Transaction variants on that same object; otherwise each query gets its
                // own new object.
                bool jeTransakce = (a != null);
                if (a == null)
                    a = new AdoSQLite();

                MyDateTimePicker mdtpDatum = null;

                DataSet ds;
                // With a date column, the last number is taken only from rows of the same day, so
                // the counter effectively starts over for each date; without one it comes from the
                // newest row of the table.
                if (castiVzoru[1].Length > 0)
                {
                    if (!jeTransakce)
                        a = new AdoSQLite();

                    // Both variants read the row with the highest [0ID] among rows of that day;
                    // byId false also requires the number column to be non-null on that row.
                    // Backends other than SQL Server and MySQL use DateValue instead of CAST to
                    // drop the time part.
                    if (byId)
                    {
                        if (App.SQL)
                            a.SetQuery =
                                "" +
                                "SELECT TOP 1 [1" + colName + "] FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + " AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + ")";
                        else if (App.MySQL)
                            a.SetQuery =
                                "" +
                                "SELECT [1" + colName + "] FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + " AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + ")";
                        else
                            a.SetQuery =
                                "" +
                                "SELECT [1" + colName + "] FROM [1" + tblName + "] WHERE DateValue([1" + castiVzoru[1] + "]) = @1" + castiVzoru[1] + " AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE DateValue([1" + castiVzoru[1] + "]) = @1" + castiVzoru[1] + ")";
                    }
                    else
                    {
                        if (App.SQL)
                            a.SetQuery =
                                "" +
                                "SELECT TOP 1 [1" + colName + "] FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + " AND [1" + colName + "] IS NOT NULL AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + ")";
                        else if (App.MySQL)
                            a.SetQuery =
                                "" +
                                "SELECT DISTINCT [1" + colName + "] FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + " AND [1" + colName + "] IS NOT NULL AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + ")";
                        else
                            a.SetQuery =
                                "" +
                                "SELECT [1" + colName + "] FROM [1" + tblName + "] WHERE DateValue([1" + castiVzoru[1] + "]) = @1" + castiVzoru[1] + " AND [1" + colName + "] IS NOT NULL AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "] WHERE DateValue([1" + castiVzoru[1] + "]) = @1" + castiVzoru[1] + ")";
                    }


                    // The day compared is the picker's date with its time cut off, or today when
                    // there is no TabControl or no matching control. The same lookup is repeated
                    // for date pieces and in the uniqueness loop.
                    if (tc == null)
                    {
                        a.AddParameterAsDate("@1" + castiVzoru[1],
                            System.DateTime.Now.ToString("yyyy-MM-dd")
                            );
                    }
                    else
                    {
                        // Controls.Find also searches nested controls; a found control that is not
                        // a MyDateTimePicker makes the cast throw, which ends in the catch.
                        mdtpDatum = (MyDateTimePicker)tc.Controls.Find(castiVzoru[1], true).FirstOrNull();
                        if (mdtpDatum == null)
                        {
                            a.AddParameterAsDate("@1" + castiVzoru[1],
                                System.DateTime.Now.ToString("yyyy-MM-dd")
                                );

                        }
                        else
                        {
                            a.AddParameterAsDate("@1" + castiVzoru[1],
                                mdtpDatum.Value.Date.ToString("yyyy-MM-dd")
                                );
                        }
                    }
                    a.AddParameter("@0ID", 0, false, false);

                    if (jeTransakce)
                        ds = a.ReturnDataSetTransaction();
                    else
                        ds = a.ReturnDataSet();
                }
                else
                {
                    if (!jeTransakce)
                        a = new AdoSQLite();

                    if (App.SQL)
                        a.SetQuery =
                            "" +
                            "SELECT TOP 1 [1" + colName + "] FROM [1" + tblName + "] WHERE [1" + colName + "] IS NOT NULL AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "]) ORDER BY [0ID] DESC";
                    else
                        a.SetQuery =
                            "" +
                            "SELECT [1" + colName + "] FROM [1" + tblName + "] WHERE [1" + colName + "] IS NOT NULL AND [0ID] = (SELECT MAX([0ID]) FROM [1" + tblName + "]) ORDER BY [0ID] DESC";

                    a.AddParameter("@0ID", 0, false, false);

                    if (jeTransakce)
                        ds = a.ReturnDataSetTransaction();
                    else
                        ds = a.ReturnDataSet();
                }

                string posledniCislo = string.Empty;

                // An empty result leaves posledniCislo empty, and the counter then starts from the
                // pattern's own digits below.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    posledniCislo = ds.Tables[0].Rows[0][0].ToString();
                }

                string[] vzorec = colFceForSave.Split(new char[] { '%' });
                string cislododoklVzor = vzorec[vzorec.Length - 1];
                // Turning ']' into '[' and splitting on '[' breaks a layout such as "FA[MM][0000]"
                // into "FA", "MM", "", "0000", "". Empty pieces are skipped.
                string cislododoklVzor2 = cislododoklVzor.Replace(']', '[').Replace("@GGO", "Q");
                string[] cislododoklVzorPole = cislododoklVzor2.Split(new char[] { '[' });

                string cislododoklVzorFin = string.Empty;
                string cislododoklVzorFinCislo = string.Empty;
                int oddelPocCislo = 0;
                int oddelKonCislo = 0;

                for (int i = 0; i < cislododoklVzorPole.Length; i++)
                {
                    string cislododoklVzor1 = cislododoklVzorPole[i];

                    if (!string.IsNullOrEmpty(cislododoklVzor1))
                    {
                        // A purely numeric piece is the counter: its length sets the zero-padded
                        // width, and its start and end offsets in the result are kept for the
                        // uniqueness loop. If a layout has several such pieces, only the last
                        // one's offsets remain.
                        if (cislododoklVzor1.IsInteger())
                        {
                            oddelPocCislo = cislododoklVzorFin.Length;
                            cislododoklVzorFinCislo = string.Empty.PadRight(cislododoklVzor1.Length, '0');
                            if (posledniCislo == string.Empty)
                            {
                                // With no stored number the counter is the piece's own value plus
                                // one, so "0000" gives "0001" and "0100" gives "0101".
                                int novyCitac = cislododoklVzor1.IsInteger2(0);
                                novyCitac++;
                                cislododoklVzorFin += novyCitac.ToString(cislododoklVzorFinCislo);
                            }
                            else
                            {
                                // The old counter is read at the same offset as in the new number,
                                // with the piece's width, and is cut short when the stored number
                                // is shorter. Example: layout "FA[MM][0000]" with month 03 first
                                // builds "FA03", so from stored "FA030041" the slice at offset 4
                                // with length 4 is "0041", giving "FA030042". A stored number no
                                // longer than the prefix yields an empty slice.
                                string ulozenyCitac = posledniCislo.Length <= cislododoklVzorFin.Length ? string.Empty : posledniCislo.
                                    Substring(cislododoklVzorFin.Length, Math.Min(cislododoklVzor1.Length, posledniCislo.Length - cislododoklVzorFin.Length));
                                int novyCitac = ulozenyCitac.IsInteger2(0);
                                novyCitac++;

                                cislododoklVzorFin += novyCitac.ToString(cislododoklVzorFinCislo);
                            }
                            oddelKonCislo = cislododoklVzorFin.Length;
                        }
                        else if (cislododoklVzor1.ToUpper().Trim('D', 'M', 'Y').Length == 0)
                        {
                            // Without a date column, date parts always use the current clock, even
                            // when a TabControl is given.
                            if (castiVzoru[1].Length > 0)
                            {
                                if (tc == null)
                                {
                                    cislododoklVzorFin += System.DateTime.Now.ToString(DatumVzor(cislododoklVzor1));
                                }
                                else
                                {
                                    mdtpDatum = (MyDateTimePicker)tc.Controls.Find(castiVzoru[1], true).FirstOrNull();
                                    if (mdtpDatum == null)
                                    {
                                        cislododoklVzorFin += System.DateTime.Now.ToString(DatumVzor(cislododoklVzor1));
                                    }
                                    else
                                    {
                                        cislododoklVzorFin += mdtpDatum.Value.Date.ToString(DatumVzor(cislododoklVzor1));
                                    }
                                }
                            }
                            else
                                cislododoklVzorFin += System.DateTime.Now.ToString(DatumVzor(cislododoklVzor1));
                        }
                        else
                            cislododoklVzorFin += cislododoklVzor1;
                    }
                }

                // Each clash bumps the counter inside the candidate and checks again, so the
                // result is the first free number at or after the computed one.
                while (true)
                {
                    if (!jeTransakce)
                        a = new AdoSQLite();

                    // The count is limited to the same day, as in the lookup above, so equal
                    // numbers on other days are not treated as clashes.
                    if (castiVzoru[1].Length > 0)
                    {

                        if (!jeTransakce)
                            a = new AdoSQLite();

                        if (App.SQL || App.MySQL)
                            a.SetQuery =
                                "" +
                                "SELECT COUNT(*) FROM [1" + tblName + "] WHERE [1" + colName + "] LIKE @1cislo AND (CAST([1" + castiVzoru[1] + "] AS DATE) = @1" + castiVzoru[1] + ")";
                        else
                            a.SetQuery =
                                "" +
                                "SELECT COUNT(*) FROM [1" + tblName + "] WHERE [1" + colName + "] LIKE @1cislo AND (DateValue([1" + castiVzoru[1] + "]) = @1" + castiVzoru[1] + ")";

                        if (tc == null)
                        {
                            a.AddParameterAsDate("@1" + castiVzoru[1],
                                System.DateTime.Now.ToString("yyyy-MM-dd")
                                );
                        }
                        else
                        {
                            mdtpDatum = (MyDateTimePicker)tc.Controls.Find(castiVzoru[1], true).FirstOrNull();
                            if (mdtpDatum == null)
                            {
                                a.AddParameterAsDate("@1" + castiVzoru[1],
                                    System.DateTime.Now.ToString("yyyy-MM-dd")
                                    );
                            }
                            else
                            {
                                a.AddParameterAsDate("@1" + castiVzoru[1],
                                    mdtpDatum.Value.Date.ToString("yyyy-MM-dd")
                                    );
                            }
                        }
                    }
                    else
                    {
                        a.SetQuery =
                            "" +
                            "SELECT COUNT(*) FROM [1" + tblName + "] WHERE [1" + colName + "] LIKE @1cislo";
                    }

                    // The candidate is matched with LIKE, so an underscore in it matches any
                    // single character.
                    a.AddParameter("@1cislo", cislododoklVzorFin, false, false);

                    int pocetShod = 0;

                    if (jeTransakce)
                        pocetShod = a.ReturnIntOneValueTransaction();
                    else
                        pocetShod = a.ReturnIntOneValue();

                    if (pocetShod == 0)
                    {
                        vratit = cislododoklVzorFin;
                        break;
                    }
                    // The counter slice is parsed again, incremented and padded back to the
                    // original width. When it outgrows that width, for example 9999 to 10000, the
                    // text gets longer. oddelKonCislo is therefore moved to the new end, so the
                    // next pass slices the whole counter and the suffix after it stays intact.
                    int dalsiCitac = cislododoklVzorFin.Substring(oddelPocCislo, oddelKonCislo - oddelPocCislo).IsInteger2(1);
                    dalsiCitac++;

                    string dalsiCitacText = dalsiCitac.ToString(cislododoklVzorFinCislo);
                    cislododoklVzorFin =
                        cislododoklVzorFin.Substring(0, oddelPocCislo)
                        + dalsiCitacText
                        + cislododoklVzorFin.Substring(oddelKonCislo)
                        ;
                    oddelKonCislo = oddelPocCislo + dalsiCitacText.Length;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the method name with App.AppName, and an empty string
                // comes back, meaning no number was produced.
                new ErrToLog("VratHotnoduAuto", ex, false, App.AppName);
                return vratit;
            }
            
            return vratit;
        }    
    }
}
