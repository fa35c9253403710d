/*
 * Periodically counts the database rows that match the active alert rules and shows the totals in
 * a tray balloon. SpusteniNotifikaci runs one check at once and then starts a System.Timers.Timer
 * whose interval comes from AppSettings in minutes. Each check, whether from start-up or a tick,
 * spawns a new thread that runs VyhodnotUpozorneni. That method reads the active rows of the
 * upozorneni table, builds a COUNT query for each rule, and joins the non-zero counts into one
 * balloon text. UkonceniNotifikaci stops and releases the timer so that checks can be started
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace Ev
{
    public class Notification
    {
        private System.Timers.Timer timer;
        /// <summary>
        /// True between a successful start and UkonceniNotifikaci; while it is true, a second start
        /// does nothing.
        /// </summary>
        public bool Spusteno;
        int cas;
        /// <summary>
        /// Makes the first evaluation return at once without querying, so the check run at start-up
        /// shows nothing.
        /// </summary>
        private bool play = true;

        public Notification()
        {
        }

        public void SpusteniNotifikaci()
        {
            if (Spusteno)
                return;
            // The setting is in minutes: 5 gives 300000 ms. Zero disables notifications and leaves
            // Spusteno false.
            cas = AppSettings.App_CheckAlerts * 60 * 1000;
            if (cas == 0)
                return;
            Spusteno = true;
            ProzkoumejUpozorneni();
            // Elapsed is raised on a thread-pool thread, not on the UI thread.
            timer = new System.Timers.Timer(cas);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerTick);
            timer.Enabled = true;            
        }

        public int Cas
        {
            get
            {
                return cas;
            }
        }

        void TimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            ProzkoumejUpozorneni();
        }

        private void ProzkoumejUpozorneni()
        {
            // Without App_IsUltimate, the ticks keep firing but no check is made.
            if (!AppSettings.App_IsUltimate)
                return;
            // Each check runs on its own new thread, so the queries and the 4-second balloon wait
            // do not hold the timer thread.
            Thread vypocetThread = new Thread(ProzkoumejUpozorneniThread);
            vypocetThread.Start();
        }

        private void VyhodnotUpozorneni()
        {
            try
            {
                //Upozornuje přihlášená uživatele pomocí Baloonovické zprávičky nad notifikační oblastí.

                if (play == true)
                {
                    play = false;
                    return;
                }

                List<ColumnsDescription> l = new List<ColumnsDescription>();
                string text = string.Empty;

                AdoSQLite a = new AdoSQLite();


                a.SetQuery = "SELECT upozorneni.id AS r1, upozorneni.nazev AS r2, "
                    + "upozorneni.aktivni AS r3, upozorneni.tabulaId AS r4, upozorneni.filtr AS r5, "
                    + "upozorneni.sekce AS r6, upozorneni.filtrovani AS r7 FROM upozorneni "
                    + "WHERE (upozorneni.aktivni = 1);";


                DataTable dtUpozorneni = a.ReturnDataTable();
                for (int i2 = 0; i2 < dtUpozorneni.Rows.Count; i2++)
                {
                    // A failure in one rule skips only that rule; the remaining rules are still
                    // counted.
                    try
                    {
                        string id = dtUpozorneni.Rows[i2]["r1"].ToString();
                        string nazev = dtUpozorneni.Rows[i2]["r2"].ToString();
                        string tabulaid = dtUpozorneni.Rows[i2]["r4"].ToString();

                        string r = dtUpozorneni.Rows[i2]["r5"].ToString();
                        string sekce = dtUpozorneni.Rows[i2]["r6"].ToString();

                        string nazev_kategorie = dtUpozorneni.Rows[i2]["r7"].ToString();
                        string filtr = dtUpozorneni.Rows[i2]["r7"].ToString();
                        // r5 holds a JSON list of column descriptions. When it is present,
                        // fce.PridejFiltr turns it into the condition text that replaces it;
                        // otherwise the empty condition is used as is.
                        if (r.Length > 0)
                        {
                            System.Web.Script.Serialization.JavaScriptSerializer ser2 = new System.Web.Script.Serialization.JavaScriptSerializer();

                            l = ser2.Deserialize<List<ColumnsDescription>>(r);

                            string filtr2 = fce.PridejFiltr(a, l, nazev, filtr, new System.Collections.Generic.Dictionary<string, string>());
                            r = filtr2;

                        }

                        // r2 serves as the table name and r7 is appended after the condition. For
                        // example, table t, condition a = 1 and an empty r7 give SELECT COUNT(*)
                        // AS pocet FROM t WHERE a = 1 followed by a space.
                        var filterQuery = "SELECT COUNT(*) AS pocet FROM " + nazev + " WHERE " + r + " " + nazev_kategorie;

                        // A user parameter is added only when the query text mentions it, matched
                        // without regard to case, and the AdoSQLite object does not already define
                        // it.
                        if (filterQuery.ToUpper().Contains("@LogonName".ToUpper()) && !a.IsExistsParameter("@LogonName"))
                            a.AddParameter("@LogonName", App.LogonName, false, false);
                        if (filterQuery.ToUpper().Contains("@Role".ToUpper()) && !a.IsExistsParameter("@Role"))
                            a.AddParameter("@Role", App.Role, false, false);
                        if (filterQuery.ToUpper().Contains("@IdRole".ToUpper()) && !a.IsExistsParameter("@IdRole"))
                            a.AddParameter("@IdRole", App.IdRole, false, false);

                        a.SetQuery = filterQuery;
                        DateTime z = DateTime.Now;
                        // @datum holds today's date as zero-padded year-month-day text and @id
                        // holds the rule's id, for conditions that refer to them.
                        a.AddParameter("@datum", z.Year.ToString() + "-" + z.Month.ToString("00") + "-" + z.Day.ToString("00"), false, false);
                        a.AddParameter("@id", id, false, false);
                        DataTable dtRs = a.ReturnDataTable();



                        if (dtRs.Rows.Count > 0)
                        {
                            int pocet = fce.IsInteger2(dtRs.Rows[0]["pocet"].ToString(), 0);

                            if (pocet > 0)
                            {
                                
                                // Each rule with matches adds a block of the form "tabulaid: sekce
                                // (count)" followed by a dashed separator line.
                                text += "\n" + tabulaid + ": " + sekce + " (" + pocet + ")\n---------------------\n";
                                    
                            }
                        }
                    }
                    catch
                    {

                    }
                }



                if (text != string.Empty)
                {

                    // A temporary tray icon is created only to carry this balloon.
                    System.Windows.Forms.NotifyIcon Notice = new System.Windows.Forms.NotifyIcon();

                    Notice.Visible = true;

                    Notice.Icon = System.Drawing.SystemIcons.Information;
                    Notice.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;

                    Notice.BalloonTipTitle = App.AppName + " - upozorn\x011bn\x00ed:";
                    Notice.BalloonTipText = text;
                    Notice.ShowBalloonTip(4000);
                    // The worker thread waits the same 4000 ms requested for the balloon, keeping
                    // the icon in the tray while the balloon shows, and then removes it.
                    Thread.Sleep(4000);
                    Notice.Dispose();


                }            
            }
            catch (Exception ex)
            {
                new ErrToLog(ex, "Notifikace", false, App.AppName);
            }
        }

        private void ProzkoumejUpozorneniThread()
        {
            VyhodnotUpozorneni();
            return;
        }

        public void UkonceniNotifikaci()
        {
            try
            {
                // Afterwards Spusteno is false and SpusteniNotifikaci can start a new timer; a
                // check thread that is already running is not stopped.
                if (timer != null)
                {
                    timer.Elapsed -= new System.Timers.ElapsedEventHandler(TimerTick);
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                    Spusteno = false;
                }
            }
            catch (Exception ex)
            {
                new ErrToLog(ex, "UkonceniNotifikaci", false, App.AppName);
            }
        }
    }
}
