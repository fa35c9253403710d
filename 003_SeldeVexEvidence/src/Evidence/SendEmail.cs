/*
 * Sends email notifications built from database rules, form controls or a grid, using the SMTP
 * settings held in the static AppSettings and the logged-in user data in App. Each of the three
 * Queue methods first checks App_IsUltimate and the sender, password and host settings, then
 * starts a new thread that runs the matching private worker. The workers read their rows through
 * AdoSQLite, collect Bcc recipients, fill the subject and body from templates or by appending
 * name/value lines, and send with a SmtpClient. The public methods PosliEmailToUsers and
 * PosliEmailRole(string, ...) send on the caller's thread. OdesliEmailDleFiltru loops over stored
 * rules, loads matching records and mails them as a table from BuildGridTable, after NactiDatabazi
 * has loaded connection settings into App and AppSettings.
 */
using Ev;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Evidence
{
    /// <summary>
    /// Has no instance fields, so one instance can start several workers at once. Every method
    /// reads the static AppSettings and App, and any change to those settings is seen by threads
    /// that are already running.
    /// </summary>
    public sealed class SendEmail
    {
        public SendEmail()
        {

        }
        /// <summary>
        /// Returns at once in every case. When the gates pass, the mail is built and sent on a new
        /// thread, and the caller neither waits for it nor sees its result.
        /// </summary>
        internal void QueueSendEmails(int ab_th, int as_id, string ztp, int ds_id, string ds_tm, List<ex> ar_ht)
        {
            // The delegate below captures these copies. ar_ht1 is the same list reference as
            // ar_ht, so the worker reads whatever the caller's list holds when it runs, not a
            // snapshot taken here.
            int ab_th1 = ab_th; int as_id1 = as_id; string email = ztp; int ds_id1 = ds_id; string ds_tm1 = ds_tm;
            List<ex> ar_ht1 = ar_ht;
            // Without App_IsUltimate the call does nothing and gives no signal.
            if (!AppSettings.App_IsUltimate)
            {
                return;
            }

            // A SmtpClient needs a sender, a stored password and a host, so a missing value means
            // no thread is started.
            if (string.IsNullOrEmpty(AppSettings.se_from) || string.IsNullOrEmpty(AppSettings.se_psw) || string.IsNullOrEmpty(AppSettings.se_host))
            {
                return;
            }
            // A Thread created this way is a foreground thread, so the process does not end until
            // the send has finished.
            Thread zacni = new Thread(delegate ()
            {
                PosliEmailRole(ab_th1, as_id1, email, ds_id1, ds_tm1, ar_ht1);
            });
            zacni.Start();
        }
        /// <summary>
        /// The worker behind QueueSendEmails. It sends one message per rule row found for as_id.
        /// Each row can add one extra recipient, which is looked up from record ds_id of table
        /// ds_tm. ab_th selects the query fragments and the default subject suffix, and history is
        /// saved after each successful send.
        /// </summary>
        private void PosliEmailRole(int ab_th, int as_id, string ztp, int ds_id, string ds_tm, List<ex> ar_ht)
        {
            AdoSQLite filtry = new AdoSQLite();
            string zdroj = StringDecoder.erd(1399896534);
            string zacatek = StringDecoder.erd(1399896073);
            // ab_th chooses one of three pairs of fragments: one is appended to the rule query
            // zdroj and one to the lookup query zacatek. Any value other than 1, 2 or 3 leaves
            // both at their base fragments.
            if (ab_th == 1)
            {
                zdroj += StringDecoder.erd(1399896212);
                zacatek += StringDecoder.erd(1399896252);
            }
            else if (ab_th == 2)
            {
                zdroj += StringDecoder.erd(1399896229);
                zacatek += StringDecoder.erd(1399896910);
            }
            else if (ab_th == 3)
            {
                zdroj += StringDecoder.erd(1399896944);
                zacatek += StringDecoder.erd(1399896856);
            }

            // Each returned row is one rule. as_id is its only parameter.
            filtry.SetQuery = zdroj + StringDecoder.erd(1399896833);
            filtry.AddParameter(StringDecoder.erd(1400069154), as_id, false, false);
            DataTable dtFiltry = filtry.ReturnDataTable();
            // No rule rows means nothing is sent.
            if (dtFiltry.Rows.Count == 0)
            {
                return;
            }
            for (int j = 0; j < dtFiltry.Rows.Count; j++)
            {
                // Judged by use below, mdo is the subject template, zp is the body template, zp1
                // decides whether an extra recipient is looked up, and mailUz is the stored
                // recipient list.
                string mdo = dtFiltry.Rows[j][StringDecoder.erd(1399897029)].ToString();
                string zp = dtFiltry.Rows[j][StringDecoder.erd(1399897079)].ToString();
                string zp1 = dtFiltry.Rows[j][StringDecoder.erd(1399897062)].ToString();
                string mailUz = dtFiltry.Rows[j][StringDecoder.erd(1400004146)].ToString();
                // The extra-recipient lookup runs only when zp1 is non-empty and differs from one
                // fixed string.
                if (!string.IsNullOrEmpty(zp1) && zp1 != StringDecoder.erd(1400056578))
                {
                    // A new AdoSQLite is used for the lookup. dtFiltry is already loaded, so
                    // replacing filtry does not affect the rows still to be read.
                    filtry = new AdoSQLite();
                    filtry.SetQuery = zacatek;
                    filtry.AddParameter(StringDecoder.erd(1400069154), as_id, false, false);
                    // The value returned here becomes part of the text of the next query, as does
                    // ds_tm, while ds_id is passed as a parameter.
                    string sloupecEmailu = filtry.ReturnOneValue();
                    if (!string.IsNullOrEmpty(sloupecEmailu))
                    {
                        zdroj = StringDecoder.erd(1399896982) + sloupecEmailu + StringDecoder.erd(1400091266) + ds_tm + StringDecoder.erd(1399896669);
                        // The ds_id parameter is added to the object that already holds the as_id
                        // parameter, and the new query text is set after it.
                        filtry.AddParameter(StringDecoder.erd(1400078466), ds_id, false, false);
                        filtry.SetQuery = zdroj;
                        string nazevZacSlo = filtry.ReturnOneValue();
                        // A found value becomes the recipient list when mailUz is empty. Otherwise
                        // the lookup is run again and its result is appended after a separator
                        // string.
                        if (!string.IsNullOrEmpty(nazevZacSlo))
                        {
                            if (string.IsNullOrEmpty(mailUz))
                            {
                                mailUz = nazevZacSlo;
                            }
                            else
                            {
                                mailUz = mailUz + StringDecoder.erd(1400094214) + filtry.ReturnOneValue();
                            }
                        }
                    }
                }
                // A row that ends with no recipient at all sends nothing.
                if (!string.IsNullOrEmpty(mailUz))
                {
                    MailMessage mail = new MailMessage();
                    string eb = mailUz;
                    string[] a = eb.Split(new char[] { ';', ',' });
                    if (a.Length == 1)
                    {
                        for (int i = 0; i < a.Length; i++)
                        {
                            if (fce.IsValidEmail(a[i]))
                            {
                                mail.Bcc.Add(a[i].Trim());
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < a.Length; i++)
                        {
                            if (fce.IsValidEmail(a[i]))
                            {
                                mail.Bcc.Add(a[i].Trim());
                            }
                        }
                    }

                    // Everything from password decryption to the history record sits inside this
                    // try, so a failure for one rule row is logged and the loop moves on to the
                    // next row.
                    try
                    {
                        // The stored password is decrypted with fce.Decrypt, using the same
                        // constant second argument as every other Decrypt call in this file.
                        string se_psw = fce.Decrypt(AppSettings.se_psw, StringDecoder.erd(1400039318), true);
                        // True while the shared sender account is used. It turns false when the
                        // logged-in user's own account sends, and then no Reply-To is added
                        // further down.
                        bool konecMaileTemp = true;
                        string se_from = AppSettings.se_from;
                        string se_displayName = AppSettings.se_displayName;
                        // The user's own account is used only when se_replyToLogUser is set and
                        // both App.UserEmail and App.PswForEmail differ from string.Empty.
                        if (AppSettings.se_replyToLogUser && App.UserEmail != string.Empty && App.PswForEmail != string.Empty)
                        {
                            se_psw = fce.Decrypt(App.PswForEmail, StringDecoder.erd(1400039318), true);
                            se_from = App.UserEmail;
                            konecMaileTemp = false;
                            // The display name becomes first name, separator, last name only when
                            // both parts are non-empty. Otherwise the configured se_displayName
                            // stays.
                            if (App.Jmeno != string.Empty && App.Prijmeni != string.Empty)
                            {
                                se_displayName = App.Jmeno + StringDecoder.erd(1400090645) + App.Prijmeni;
                            }
                        }
                        string[] fromEmailArray = se_from.Split(new char[] { ';', ',' });

                        // MailAddress throws FormatException for a malformed address, and that
                        // exception lands in the catch below.
                        MailAddress p1 = new MailAddress(fromEmailArray[fromEmailArray.Length - 1], se_displayName);
                        string tabulkaMailu = string.Empty;
                        string tabulkaMailu1 = string.Empty;
                        // With no subject template, the subject is ztp plus one of three fixed
                        // suffixes chosen by ab_th. Any other ab_th leaves the subject empty.
                        if (string.IsNullOrEmpty(mdo))
                        {
                            if (ab_th == 1)
                            {
                                tabulkaMailu = ztp + StringDecoder.erd(1399896650);
                            }
                            else if (ab_th == 2)
                            {
                                tabulkaMailu = ztp + StringDecoder.erd(1399896589);
                            }
                            else if (ab_th == 3)
                            {
                                tabulkaMailu = ztp + StringDecoder.erd(1399896630);
                            }
                        }
                        else
                        {
                            tabulkaMailu = mdo;
                        }

                        // With no body template, the body starts empty and is filled line by line
                        // in the loop below.
                        if (!string.IsNullOrEmpty(zp))
                        {
                            tabulkaMailu1 = zp;
                        }

                        // Each item's name comes from edz(), or from eeb() when edz() is empty,
                        // and its value comes from eeh(). Wherever a template exists, the name
                        // enclosed in two fixed delimiter strings is replaced by the value.
                        // Without a body template, a line of name, separator, value and terminator
                        // is appended, in list order. The default subject is never searched for
                        // placeholders.
                        for (int j2 = 0; j2 < ar_ht.Count; j2++)
                        {
                            string nazevSl = ar_ht[j2].edz() != string.Empty ? ar_ht[j2].edz() : ar_ht[j2].eeb();
                            if (!string.IsNullOrEmpty(mdo))
                            {
                                tabulkaMailu = tabulkaMailu.Replace(StringDecoder.erd(1400094710) + nazevSl + StringDecoder.erd(1400094702), ar_ht[j2].eeh());
                            }

                            if (!string.IsNullOrEmpty(zp))
                            {
                                tabulkaMailu1 = tabulkaMailu1.Replace(StringDecoder.erd(1400094710) + nazevSl + StringDecoder.erd(1400094702), ar_ht[j2].eeh());
                            }
                            else
                            {
                                tabulkaMailu1 = tabulkaMailu1 + nazevSl + StringDecoder.erd(1400033015) + ar_ht[j2].eeh() + StringDecoder.erd(1400094270);
                            }
                        }

                        // A fixed footer followed by App.AppName ends every body.
                        tabulkaMailu1 = tabulkaMailu1 + StringDecoder.erd(1399896821) + App.AppName;

                        // SecurityProtocol is process-wide, so this assignment also applies to
                        // every later connection in the AppDomain, including those of
                        // PosliEmailRoleOb, which does not set it.
                        ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // UseDefaultCredentials is set to false before Credentials, so the
                        // explicit login from fromEmailArray[0] and the decrypted password is the
                        // one used.
                        SmtpClient smtp = new SmtpClient()
                        {
                            Host = AppSettings.se_host,
                            Port = AppSettings.se_port,
                            EnableSsl = AppSettings.se_ssl,
                            DeliveryMethod = SmtpDeliveryMethod.Network,
                            UseDefaultCredentials = false,
                            Credentials = new NetworkCredential(fromEmailArray[0], se_psw)
                        };
                        mail.From = p1;
                        mail.Subject = tabulkaMailu;
                        mail.Body = tabulkaMailu1;
                        // Reply-To is added only when the shared sender was used and App.UserEmail
                        // is non-empty, so replies reach the logged-in user rather than the shared
                        // mailbox.
                        if (AppSettings.se_replyToLogUser)
                        {
                            if (konecMaileTemp && !string.IsNullOrEmpty(App.UserEmail))
                            {
                                mail.ReplyToList.Add(App.UserEmail);
                            }
                        }
                        // This is a synchronous send on the worker thread. Any exception,
                        // including an invalid From address, lands in the catch, is written to
                        // the error log, drops this row's message and moves on to the next row.
                        using (smtp)
                        {
                            smtp.Send(mail);
                        }

                        // This step is reached only after Send returned. ce.byg receives ztp, the
                        // From address, mail.To, ab_th, the subject and the body.
                        if (AppSettings.App_SaveEmailHistory)
                        {
                            ce em = new ce();
                            em.byg(ztp, p1.Address, mail.To.ToString(), ab_th, tabulkaMailu, tabulkaMailu1);
                        }
                    }
                    catch (Exception chyba)
                    {
                        new ErrToLog(chyba);
                    }
                    finally
                    {
                        // Runs on success and on failure alike and releases the message together
                        // with its resources.
                        mail.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same gates and threading as QueueSendEmails. dr is a reference to a live form, so the
        /// worker reads that form's controls rather than a copy of them.
        /// </summary>
        internal void QueueTabEmail(int ab_th, int as_id, hf dr, string ds_tm)
        {
            int ab_th1 = ab_th; int as_id1 = as_id; hf fm1 = dr; string ds_tm1 = ds_tm;
            Thread zacni;
            if (!AppSettings.App_IsUltimate)
            {
                return;
            }

            if (string.IsNullOrEmpty(Ev.AppSettings.se_from) || string.IsNullOrEmpty(Ev.AppSettings.se_psw) ||
                string.IsNullOrEmpty(Ev.AppSettings.se_host))
            {
                return;
            }

            zacni = new Thread(delegate ()
            {
                PosliEmailRoleOb(ab_th1, as_id1, fm1, ds_tm1);
            });
            zacni.Start();
        }
        /// <summary>
        /// The worker behind QueueTabEmail. The extra recipient is taken from a combo control on
        /// form dr, and the body is built from the controls on dr's tab pages instead of a list.
        /// The rule rows come from a different base query, but the lookup fragments, the sender
        /// selection and the history record match PosliEmailRole.
        /// </summary>
        private void PosliEmailRoleOb(int ab_th, int as_id, hf dr, string ds_tm)
        {
            AdoSQLite filtry = new AdoSQLite();
            string zdroj2 = StringDecoder.erd(1399896724);
            string zacatek = StringDecoder.erd(1399896073);
            if (ab_th == 1)
            {
                zdroj2 += StringDecoder.erd(1399883256);
                zacatek += StringDecoder.erd(1399896252);
            }
            else if (ab_th == 2)
            {
                zdroj2 += StringDecoder.erd(1399883232);
                zacatek += StringDecoder.erd(1399896910);
            }
            else if (ab_th == 3)
            {
                zdroj2 += StringDecoder.erd(1399883145);
                zacatek += StringDecoder.erd(1399896856);
            }

            filtry.SetQuery = zdroj2 + StringDecoder.erd(1399883185);
            filtry.AddParameter(StringDecoder.erd(1400069154), as_id, false, false);
            DataTable dtFiltry = filtry.ReturnDataTable();
            if (dtFiltry.Rows.Count == 0)
            {
                return;
            }
            for (int j = 0; j < dtFiltry.Rows.Count; j++)
            {
                string mdo = dtFiltry.Rows[j][StringDecoder.erd(1399897029)].ToString();
                string zp = dtFiltry.Rows[j][StringDecoder.erd(1399897079)].ToString();
                string zp1 = dtFiltry.Rows[j][StringDecoder.erd(1399897062)].ToString();
                string mailUz = dtFiltry.Rows[j][StringDecoder.erd(1400004146)].ToString();
                // The lookup additionally needs a form, because the recipient source is a control
                // on dr.
                if (!string.IsNullOrEmpty(zp1) && zp1 != StringDecoder.erd(1400056578) && dr != null)
                {
                    filtry = new AdoSQLite();
                    filtry.SetQuery = zacatek;
                    filtry.AddParameter(StringDecoder.erd(1400069154), as_id, false, false);
                    string zacatekEmailu = filtry.ReturnOneValue();
                    // The returned value is the name of a control. dr.Controls.Find searches all
                    // nested children, the resulting array goes to l.oc, and the outcome is cast
                    // to ip. A null result passes the cast and is stopped by the check below.
                    if (zacatekEmailu != string.Empty)
                    {
                        ip cm = (ip)l.oc<Control>(dr.Controls.Find(zacatekEmailu, true));

                        if (cm != null)
                        {
                            bool konecMaileTemp = true;
                            // When this flag is set, the value stored for record dr.fyg() is read
                            // and compared with the combo's current selection. The extra recipient
                            // is added only when a selection exists and they differ, or when the flag is off.
                            bool filtrCisPanMnoDr = fce.ReturnBoolean(dtFiltry.Rows[j][StringDecoder.erd(1399882870)].ToString(), false, true, false);
                            string dq = string.Empty;
                            if (filtrCisPanMnoDr)
                            {
                                // Two queries run in sequence. The first returns a table name for
                                // as_id, to which a fixed suffix is appended. The second splices
                                // the combo's cm.gxv().colName and that table into its text and
                                // passes dr.fyg() as a parameter, and dq holds its single value.
                                filtry.SetQuery = StringDecoder.erd(1399882850);
                                filtry.AddParameter(StringDecoder.erd(1400046718), as_id, false, false);
                                string tabulkaCiselnikuCmb = filtry.ReturnOneValue() + StringDecoder.erd(1400047828);
                                filtry.SetQuery = StringDecoder.erd(1400092957) + cm.gxv().colName + StringDecoder.erd(1400091266) + tabulkaCiselnikuCmb + StringDecoder.erd(1399882788);
                                filtry.AddParameter(StringDecoder.erd(1399882998), dr.fyg(), false, false);
                                dq = filtry.ReturnOneValue();
                            }
                            if (filtrCisPanMnoDr)
                            {
                                if (cm.SelectedValue == null || dq == cm.SelectedValue.ToString())
                                {
                                    konecMaileTemp = false;
                                }
                            }
                            if (konecMaileTemp)
                            {
                                zdroj2 = StringDecoder.erd(1399882985);
                                // The combo's current selection is the key for the address lookup.
                                // The found value is merged into mailUz by the same rule as in
                                // PosliEmailRole.
                                filtry.AddParameter(StringDecoder.erd(1400078466), cm.SelectedValue, false, false);
                                filtry.SetQuery = zdroj2;
                                string nazevZacSlo = filtry.ReturnOneValue();
                                if (!string.IsNullOrEmpty(nazevZacSlo))
                                {
                                    if (string.IsNullOrEmpty(mailUz))
                                    {
                                        mailUz = nazevZacSlo;
                                    }
                                    else
                                    {
                                        mailUz = mailUz + StringDecoder.erd(1400094214) + filtry.ReturnOneValue();
                                    }
                                }
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(mailUz))
                {
                    MailMessage mail = new MailMessage();
                    string eb = mailUz;
                    string[] a = eb.Split(new char[] { ';', ',' });
                    if (a.Length == 1)
                    {
                        for (int i = 0; i < a.Length; i++)
                        {
                            if (fce.IsValidEmail(a[i]))
                            {
                                mail.Bcc.Add(a[i].Trim());
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < a.Length; i++)
                        {
                            if (fce.IsValidEmail(a[i]))
                            {
                                mail.Bcc.Add(a[i].Trim());
                            }
                        }
                    }

                    try
                    {
                        // Sender, login and display name are chosen exactly as in PosliEmailRole,
                        // and konecMaileTemp has the same meaning for Reply-To.
                        bool konecMaileTemp = true;
                        string se_from = AppSettings.se_from;
                        string se_displayName = AppSettings.se_displayName;
                        string se_psw = fce.Decrypt(AppSettings.se_psw, StringDecoder.erd(1400039318), true);
                        if (AppSettings.se_replyToLogUser && App.UserEmail != string.Empty && App.PswForEmail != string.Empty)
                        {
                            se_psw = fce.Decrypt(App.PswForEmail, StringDecoder.erd(1400039318), true);
                            se_from = App.UserEmail;
                            konecMaileTemp = false;
                            if (App.Jmeno != string.Empty && App.Prijmeni != string.Empty)
                            {
                                se_displayName = App.Jmeno + StringDecoder.erd(1400090645) + App.Prijmeni;
                            }
                        }
                        string[] fromEmailArray = se_from.Split(new char[] { ';', ',' });

                        MailAddress p1 = new MailAddress(fromEmailArray[fromEmailArray.Length - 1], se_displayName);

                        string tabulkaMailu = string.Empty;
                        string tabulkaMailu1 = string.Empty;
                        // The default subject uses ds_tm with the same three ab_th suffixes,
                        // because this method has no ztp value.
                        if (string.IsNullOrEmpty(mdo))
                        {
                            if (ab_th == 1)
                            {
                                tabulkaMailu = ds_tm + StringDecoder.erd(1399896650);
                            }
                            else if (ab_th == 2)
                            {
                                tabulkaMailu = ds_tm + StringDecoder.erd(1399896589);
                            }
                            else if (ab_th == 3)
                            {
                                tabulkaMailu = ds_tm + StringDecoder.erd(1399896630);
                            }
                        }
                        else
                        {
                            tabulkaMailu = mdo;
                        }

                        if (!string.IsNullOrEmpty(zp))
                        {
                            tabulkaMailu1 = zp;
                        }
                        // The form's TabControl is found by a fixed name. If it is absent, the
                        // body holds only the template or nothing, plus the footer. Pages with
                        // either of two fixed names are skipped.
                        TabControl dp = (TabControl)l.oc<Control>(dr.Controls.Find(StringDecoder.erd(1400040948), true));
                        if (dp != null)
                        {
                            foreach (Control item in dp.Controls)
                            {
                                if (item is TabPage)
                                {
                                    TabPage tb = (TabPage)item;
                                    if (tb.Name != StringDecoder.erd(1400084311) && tb.Name != StringDecoder.erd(1400084299))
                                    {
                                        // Without a body template, each page adds a heading made
                                        // of its Text in upper case and a fixed string, followed
                                        // by that page's name/value lines.
                                        if (string.IsNullOrEmpty(zp))
                                        {
                                            tabulkaMailu1 = tabulkaMailu1 + tb.Text.ToUpper() + StringDecoder.erd(1399882937);
                                        }

                                        // Only direct children of each page are visited, so fields
                                        // inside nested containers are not included. The four
                                        // recognised control types each expose a column
                                        // description through their own method. colName builds the
                                        // placeholder, ColDisplName labels the appended line, and
                                        // the control's Text is the value. For example, if colName
                                        // is Price and Text is 120, every Price enclosed in the
                                        // two delimiters becomes 120.
                                        foreach (Control item1 in tb.Controls)
                                        {
                                            if (item1 is x)
                                            {
                                                x cm = (x)item1;
                                                if (!string.IsNullOrEmpty(mdo))
                                                {
                                                    tabulkaMailu = tabulkaMailu.Replace(StringDecoder.erd(1400094710) + cm.uz().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }

                                                if (!string.IsNullOrEmpty(zp))
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1.Replace(StringDecoder.erd(1400094710) + cm.uz().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }
                                                else
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1 + cm.uz().ColDisplName + StringDecoder.erd(1400033015) + cm.Text + StringDecoder.erd(1400094270);
                                                }
                                            }
                                            else if (item1 is ip)
                                            {
                                                ip cm = (ip)item1;

                                                if (!string.IsNullOrEmpty(mdo))
                                                {
                                                    tabulkaMailu = tabulkaMailu.Replace(StringDecoder.erd(1400094710) + cm.gxv().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }


                                                if (!string.IsNullOrEmpty(zp))
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1.Replace(StringDecoder.erd(1400094710) + cm.gxv().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }
                                                else
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1 + cm.gxv().ColDisplName + StringDecoder.erd(1400033015) + cm.Text + StringDecoder.erd(1400094270);
                                                }
                                            }
                                            else if (item1 is ap)
                                            {
                                                ap cm = (ap)item1;

                                                if (!string.IsNullOrEmpty(mdo))
                                                {
                                                    tabulkaMailu = tabulkaMailu.Replace(StringDecoder.erd(1400094710) + cm.asx().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }

                                                if (!string.IsNullOrEmpty(zp))
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1.Replace(StringDecoder.erd(1400094710) + cm.asx().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }
                                                else
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1 + cm.asx().ColDisplName + StringDecoder.erd(1400033015) + cm.Text + StringDecoder.erd(1400094270);
                                                }
                                            }
                                            else if (item1 is ht)
                                            {
                                                ht cm = (ht)item1;

                                                if (!string.IsNullOrEmpty(mdo))
                                                {
                                                    tabulkaMailu = tabulkaMailu.Replace(StringDecoder.erd(1400094710) + cm.gfr().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }


                                                if (!string.IsNullOrEmpty(zp))
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1.Replace(StringDecoder.erd(1400094710) + cm.gfr().colName + StringDecoder.erd(1400094702), cm.Text);
                                                }
                                                else
                                                {
                                                    tabulkaMailu1 = tabulkaMailu1 + cm.gfr().ColDisplName + StringDecoder.erd(1400033015) + cm.Text + StringDecoder.erd(1400094270);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Same footer as in PosliEmailRole.
                        tabulkaMailu1 = tabulkaMailu1 + StringDecoder.erd(1399896821) + Ev.App.AppName;

                        SmtpClient smtp = new SmtpClient()
                        {
                            Host = AppSettings.se_host,
                            Port = AppSettings.se_port,
                            EnableSsl = AppSettings.se_ssl,
                            DeliveryMethod = SmtpDeliveryMethod.Network,
                            UseDefaultCredentials = false,
                            Credentials = new NetworkCredential(fromEmailArray[0], se_psw)
                        };
                        mail.From = p1;
                        mail.Subject = tabulkaMailu;
                        mail.Body = tabulkaMailu1;
                        if (Ev.AppSettings.se_replyToLogUser)
                        {
                            if (konecMaileTemp)
                            {
                                if (!string.IsNullOrEmpty(App.UserEmail))
                                {
                                    mail.ReplyToList.Add(App.UserEmail);
                                }
                            }
                        }
                        // As above, a failed send skips the history record and lands in the catch.
                        using (smtp)
                        {
                            smtp.Send(mail);
                        }

                        // The history record gets ds_tm in the position where PosliEmailRole
                        // passes ztp.
                        if (AppSettings.App_SaveEmailHistory)
                        {
                            ce em = new ce();
                            em.byg(ds_tm, p1.Address, mail.To.ToString(), ab_th, tabulkaMailu, tabulkaMailu1);
                        }
                    }
                    catch (Exception chyba)
                    {
                        new ErrToLog(chyba);
                    }
                    finally
                    {
                        mail.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same gates as the other Queue methods. fm is captured directly and is reached from the
        /// worker through Invoke for the address grid and the subject and body fields.
        /// </summary>
        internal void QueueGridEmail(bk fm, bool ulozitSouborDoDb, bool ponechatSoubor, int idTabulky, int cisloRadku, string nazev, string cesta, string nazevSouboru)
        {
            int idTabulky1 = idTabulky; int cisloRadku1 = cisloRadku; bool ulozitSouborDoDb1 = ulozitSouborDoDb; bool ponechatSoubor1 = ponechatSoubor; string nazev1 = nazev; string cesta1 = cesta; string nazevSouboru1 = nazevSouboru;
            Thread zacni;
            if (!AppSettings.App_IsUltimate)
            {
                return;
            }

            if (string.IsNullOrEmpty(Ev.AppSettings.se_from) || string.IsNullOrEmpty(Ev.AppSettings.se_psw) ||
                string.IsNullOrEmpty(Ev.AppSettings.se_host))
            {
                return;
            }
            zacni = new Thread(delegate ()
            {
                PosliEmailRoleMany(fm, ulozitSouborDoDb1, ponechatSoubor1, idTabulky1, cisloRadku1, nazev1, cesta1, nazevSouboru1);
            });
            zacni.Start();
        }

        /// <summary>
        /// The worker behind QueueGridEmail. It collects addresses from the checked rows of fm.bef,
        /// attaches files from two grids, and sends one message or one per address depending on
        /// se_separate. It then reports through message boxes, optionally saves the message to a
        /// file and to the database, and records history with type 4.
        /// </summary>
        private void PosliEmailRoleMany(bk fm, bool ulozitSouborDoDb, bool ponechatSoubor, int idTabulky, int cisloRadku, string nazev, string cesta, string nazevSouboru)
        {
            MailMessage mail = new MailMessage();
            // When se_separate is true, each address later gets its own send in To. Otherwise all
            // addresses share one message in Bcc.
            bool zMailuVelky = Ev.AppSettings.se_separate;
            ArrayList emails = new ArrayList();
            // stažení všech maili
            string chybneMaily = string.Empty;
            // Invoke runs the grid loop on fm's UI thread and blocks this worker until it
            // finishes, so emails, mail.Bcc and chybneMaily are complete before the code below
            // reads them.
            fm.Invoke((MethodInvoker)delegate
            {
            for (int i = 0; i < fm.bef.Rows.Count; i++)
            {
                // Column 0 holds the checkbox value that is converted with fce.ReturnBoolean.
                // Column 3 holds the address text, which is trimmed as a whole and then split on
                // ';' and ','.
                object ds = fm.bef[0, i].Value;
                bool check = fce.ReturnBoolean(fce.NullSafeToString(ds), false, true, false);
                if (check)
                {
                    string ax = fm.bef[3, i].FormattedValue.ToString().Trim();
                    string[] parts = ax.Split(new char[] { ';', ',' });
                    for (int j = 0; j < parts.Length; j++)
                    {
                        // An invalid part is reported only when fm.bfn is checked, the part is the
                        // first one in its cell, and it contains '@'. Reported parts are joined
                        // with no separator. Valid parts are added without trimming.
                        if (!fce.IsValidEmail(parts[j]))
                        {
                            if (fm.bfn.Checked)
                            {
                                if (j == 0)
                                {
                                    if (parts[j].Contains('@'))
                                    {
                                        chybneMaily = chybneMaily + parts[j];
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (zMailuVelky)
                            {
                                emails.Add(parts[j]);
                            }
                            else
                            {
                                mail.Bcc.Add(parts[j]);
                            }
                        }
                    }
                }
            }
            });

            // odesílání mailu
            try
            {
                bool konecMaileTemp = true;
                string se_from = AppSettings.se_from;
                string se_displayName = AppSettings.se_displayName;
                string se_psw = fce.Decrypt(AppSettings.se_psw, StringDecoder.erd(1400039318), true);
                if (AppSettings.se_replyToLogUser && App.UserEmail != string.Empty && App.PswForEmail != string.Empty)
                {
                    se_psw = fce.Decrypt(App.PswForEmail, StringDecoder.erd(1400039318), true);
                    se_from = App.UserEmail;
                    konecMaileTemp = false;

                    if (App.Jmeno != string.Empty && App.Prijmeni != string.Empty)
                    {
                        se_displayName = App.Jmeno + StringDecoder.erd(1400090645) + App.Prijmeni;
                    }
                }
                string[] fromEmailArray = se_from.Split(new char[] { ';', ',' });

                MailAddress p1 = new MailAddress(fromEmailArray[fromEmailArray.Length - 1], se_displayName);

                ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The subject and body are read from fm.beg and fm.beh on the UI thread, and the
                // values are returned through Invoke.
                string predmet = (string)fm.Invoke((Func<string>)(() => fm.beg.Text));
                string zprava = (string)fm.Invoke((Func<string>)(() => fm.beh.Text));
                SmtpClient smtp = new SmtpClient()
                {
                    Host = AppSettings.se_host,
                    Port = AppSettings.se_port,
                    EnableSsl = AppSettings.se_ssl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(fromEmailArray[0], se_psw)
                };
                // Each row of the attachment grid whose flag column equals a fixed string is
                // attached. A non-empty id column means a stored file: depending on another flag,
                // either its path is looked up and the file attached if it exists, or its bytes
                // are read into a MemoryStream. Otherwise the row's path column is used directly.
                // Missing files are skipped without notice.
                r prilohy = (r)l.oc<Control>(fm.Controls.Find(StringDecoder.erd(1400026874), true));
                for (int i = 0; i < prilohy.rh.Rows.Count; i++)
                {
                    string ax = prilohy.rh[StringDecoder.erd(1400002997), i].FormattedValue.ToString();
                    if (ax == StringDecoder.erd(1400096948))
                    {
                        string f = prilohy.rh[StringDecoder.erd(1400003516), i].FormattedValue.ToString();
                        if (!string.IsNullOrEmpty(f))
                        {
                            string fi = prilohy.rh[StringDecoder.erd(1400003497), i].FormattedValue.ToString();
                            if (fi == StringDecoder.erd(1400096948))
                            {
                                AdoSQLite filtry = new AdoSQLite();
                                filtry.SetQuery = StringDecoder.erd(1400003161);
                                filtry.AddParameter(StringDecoder.erd(1400081621), f, false, false);
                                string cesta1 = filtry.ReturnOneValue();

                                if (File.Exists(cesta1))
                                {
                                    System.Net.Mail.Attachment attachment;
                                    attachment = new System.Net.Mail.Attachment(cesta1);
                                    // The attached file gets the name from the grid's name column,
                                    // not the name on disk.
                                    attachment.ContentDisposition.FileName = prilohy.rh[StringDecoder.erd(1400003179), i].FormattedValue.ToString();
                                    mail.Attachments.Add(attachment);
                                }
                            }
                            else
                            {
                                AdoSQLite filtry = new AdoSQLite();
                                filtry.SetQuery = StringDecoder.erd(1399938475);
                                filtry.AddParameter(StringDecoder.erd(1400081621), f, false, false);
                                byte[] cesta1 = filtry.ReturnByteOneValue();

                                // The attachment reads this stream, and mail.Dispose in the
                                // finally disposes it together with the attachment. Attachments
                                // made from a path keep their file open until then.
                                MemoryStream streamZPole = new MemoryStream(cesta1);
                                streamZPole.Position = 0;
                                ContentType contentType = new ContentType(StringDecoder.erd(1399882931));
                                var attachment = new System.Net.Mail.Attachment(streamZPole, contentType);
                                attachment.ContentDisposition.FileName = prilohy.rh[StringDecoder.erd(1400003179), i].FormattedValue.ToString();
                                mail.Attachments.Add(attachment);
                            }
                        }
                        else
                        {
                            string cesta1 = prilohy.rh[StringDecoder.erd(1399938406), i].FormattedValue.ToString();
                            if (File.Exists(cesta1))
                            {
                                System.Net.Mail.Attachment attachment;
                                attachment = new System.Net.Mail.Attachment(cesta1);
                                mail.Attachments.Add(attachment);
                            }
                        }
                    }
                }

                TabControl tabu = (TabControl)l.oc<Control>(fm.Controls.Find(StringDecoder.erd(1400040948), true));
                // A second attachment source is read only when the tab control has exactly three
                // tabs. Its grid's flagged rows supply file paths, which are attached when the
                // files exist.
                if (tabu.TabCount == 3)
                {
                    hi zm = (hi)l.oc<Control>(fm.Controls.Find(StringDecoder.erd(1400040883), true));

                    for (int i = 0; i < zm.gcx.Rows.Count; i++)
                    {
                        string ax = zm.gcx[StringDecoder.erd(1400002631), i].FormattedValue.ToString();
                        if (ax == StringDecoder.erd(1400096948))
                        {
                            string f = zm.gcx[StringDecoder.erd(1399938406), i].FormattedValue.ToString();
                            if (File.Exists(f))
                            {
                                System.Net.Mail.Attachment attachment;
                                attachment = new System.Net.Mail.Attachment(f);
                                mail.Attachments.Add(attachment);
                            }
                        }
                    }
                }

                mail.From = p1;
                mail.Subject = predmet;
                mail.Body = zprava;
                if (Ev.AppSettings.se_replyToLogUser)
                {
                    if (konecMaileTemp & !string.IsNullOrEmpty(Ev.App.UserEmail))
                    {
                        mail.ReplyToList.Add(Ev.App.UserEmail);
                    }
                }
                using (smtp)
                if (zMailuVelky)
                {
                    foreach (string s in emails)
                    {
                        mail.To.Clear();
                        // With se_sendByImap set, each message goes through er.dyd with the
                        // client, host, port 993, the login entry and the password instead of
                        // smtp.Send.
                        mail.To.Add(s); if (Ev.AppSettings.se_sendByImap)
                        {
                            er.dyd(smtp, mail, AppSettings.se_host, 993, fromEmailArray[0], se_psw, StringDecoder.erd(1399947772));
                        }
                        else
                        {
                            smtp.Send(mail);
                        }
                    }
                }
                else
                {
                    if (Ev.AppSettings.se_sendByImap)
                    {
                        er.dyd(smtp, mail, AppSettings.se_host, 993, fromEmailArray[0], se_psw, StringDecoder.erd(1399947772));
                    }
                    else
                    {
                        smtp.Send(mail);
                    }
                }

                // The box lists the invalid addresses collected from the grid if there are any;
                // otherwise it reports success. Both boxes are shown from this worker thread with
                // no owner window.
                if (chybneMaily != string.Empty)
                {
                    MessageBox.Show(string.Format(StringDecoder.erd(1399883609), chybneMaily), Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    MessageBox.Show(StringDecoder.erd(1399883625), Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // ulozit do dms
                if (ponechatSoubor || ulozitSouborDoDb)
                {
                    SaveMailMessage.SaveMailMessageToFile(mail, cesta);
                }

                if (ulozitSouborDoDb)
                {
                    fceDb.SaveFileToDb(cesta, nazevSouboru, idTabulky, cisloRadku, nazev);
                    // The file is deleted only when it was stored in the database and not meant to
                    // be kept. A failed delete is ignored.
                    if (!ponechatSoubor)
                    {
                        try
                        {
                            File.Delete(cesta);
                        }
                        catch { }
                    }
                }

                // History uses fm.bds as the source and the fixed type 4. mail.To is empty in Bcc
                // mode and holds the last address in separate mode.
                if (Ev.AppSettings.App_SaveEmailHistory)
                {
                    ce em = new ce();
                    em.byg(fm.bds, p1.Address, mail.To.ToString(), 4, predmet, zprava);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringDecoder.erd(1399947702) + ex.Message, Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                mail.Dispose();
            }
        }
        public void PosliEmailToUsers(string[] adresa, string predmet, string zprava, bool jeHtml = false)
        {

            MailMessage mail = new MailMessage();
            if (Ev.fce.NullSafeToString(AppSettings.se_from) == string.Empty)
            {
                Ev.AppSettings.LoadSettings();
            }

            // Still no sender after reloading: nothing is sent and the caller gets an exception.
            if (Ev.fce.NullSafeToString(AppSettings.se_from) == string.Empty)
            {
                throw new Exception(StringDecoder.erd(1399883566));
            }

            string se_from = AppSettings.se_from;
            string[] fromEmailArray = se_from.Split(new char[] { ';', ',' });

            // This constructor runs before the try, so a malformed sender address throws straight
            // to the caller.
            MailAddress p1 = new MailAddress(fromEmailArray[fromEmailArray.Length - 1], AppSettings.se_displayName);
            string se_psw = fce.Decrypt(AppSettings.se_psw, StringDecoder.erd(1400039318), true);
            string zpravaTemp = zprava;
            // An empty array sends nothing and the caller gets an exception.
            if (adresa.Length == 0)
            {
                throw new Exception(StringDecoder.erd(1399883679));
            }
            else
            {
                if (adresa[0].ToUpper() == StringDecoder.erd(1399883690))
                {
                    mail.Bcc.Add(StringDecoder.erd(1400097847));
                }
                else if (fce.IsValidEmail(adresa[0]))
                {
                    mail.Bcc.Add(adresa[0]);
                }
                else
                {
                    AdoSQLite filtry = new AdoSQLite();
                    string commands = StringDecoder.erd(1399883358);
                    filtry.AddParameter(StringDecoder.erd(1399925202), adresa[0], false, false);
                    filtry.SetQuery = commands;
                    DataTable dtVytvorEmail = filtry.ReturnDataTable();
                    for (int i = 0; i < dtVytvorEmail.Rows.Count; i++)
                    {
                        string ax = dtVytvorEmail.Rows[i][0].ToString();
                        string[] parts = ax.Split(new char[] { ';', ',' });
                        for (int j = 0; j < parts.Length; j++)
                        {
                            if (fce.IsValidEmail(parts[j]))
                            {
                                mail.Bcc.Add(parts[j].Trim());
                            }
                        }
                    }
                }
            }

            // Without a single valid recipient nothing is sent and nothing is logged.
            if (mail.Bcc.Count > 0)
            {
                try
                {
                    SmtpClient smtp = new SmtpClient()
                    {
                        Host = AppSettings.se_host,
                        Port = AppSettings.se_port,
                        EnableSsl = AppSettings.se_ssl,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(fromEmailArray[0], se_psw)
                    };
                    mail.From = p1;
                    mail.Subject = predmet;
                    mail.Body = zpravaTemp;
                    // jeHtml defaults to false, so plain text is sent unless the caller asks for
                    // HTML.
                    mail.IsBodyHtml = jeHtml;
                    using (smtp)
                    {
                        smtp.Send(mail);
                    }

                    // The note is written only after Send returned. It records adresa[0] as given,
                    // so a keyword or lookup value appears rather than the expanded addresses.
                    SaveNoteToFile(predmet, p1.Address, adresa[0]);
                }
                catch (Exception ex)
                {
                    // SMTP failures are logged through ErrToLog and not rethrown, so callers
                    // cannot tell a failed send from a successful one.
                    new ErrToLog(ex, StringDecoder.erd(1399947702) + ex.Message , true);
                }
                finally
                {
                    mail.Dispose();
                }
            }
        }

        /// <summary>
        /// Appends one line per sent message to a file in the application's base directory and
        /// creates the file if it is absent. The line holds the date and time, the sender, the
        /// recipient value and the subject. Encoding.Default writes it in the system's ANSI code
        /// page, and any failure is logged through ErrToLog and swallowed.
        /// </summary>
        private void SaveNoteToFile(string predmet, string odkoho, string prijemce)
        {
            try
            {
                string path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringDecoder.erd(1399883301));
                using (StreamWriter w = new StreamWriter(path1, true, System.Text.Encoding.Default))
                {
                    string hlaska = string.Empty;

                    hlaska = hlaska + StringDecoder.erd(1399883473) + DateTime.Now.ToShortDateString() + StringDecoder.erd(1400090645) + DateTime.Now.ToShortTimeString() + StringDecoder.erd(1400060784);
                    hlaska = hlaska + StringDecoder.erd(1399883462) + odkoho + StringDecoder.erd(1400094214);
                    hlaska = hlaska + StringDecoder.erd(1399883515) + prijemce + StringDecoder.erd(1400094214);
                    hlaska = hlaska + StringDecoder.erd(1399883502) + predmet + StringDecoder.erd(1400060784);
                    w.WriteLine(hlaska);
                }
            }
            catch (Exception ex)
            {
                new ErrToLog(StringDecoder.erd(1399883422), ex, false, Ev.App.AppName);
            }
        }

        /// <summary>
        /// Public overload used for role-based mail, sent on the caller's thread. Each row's first
        /// column from filtry.ReturnDataTable, with role as the parameter, is split and validated
        /// like the other lists. Unlike PosliEmailToUsers it neither reloads settings nor writes a
        /// note, and the MailAddress constructor can throw to the caller before the try.
        /// </summary>
        public void PosliEmailRole(string role, string zprava, string predmet)
        {

            MailMessage mail = new MailMessage();
            string se_from = AppSettings.se_from;
            string[] fromEmailArray = se_from.Split(new char[] { ';', ',' });

            MailAddress p1 = new MailAddress(fromEmailArray[fromEmailArray.Length - 1], AppSettings.se_displayName);
            string se_psw = fce.Decrypt(AppSettings.se_psw, StringDecoder.erd(1400039318), true);
            string zpravaTemp = zprava;

            AdoSQLite filtry = new AdoSQLite();
            filtry.AddParameter(StringDecoder.erd(1399883399), role, false, false);
            DataTable dtVytvorEmail = filtry.ReturnDataTable();
            for (int i = 0; i < dtVytvorEmail.Rows.Count; i++)
            {
                string ax = dtVytvorEmail.Rows[i][0].ToString();
                string[] parts = ax.Split(new char[] { ';', ',' });
                for (int j = 0; j < parts.Length; j++)
                {
                    if (fce.IsValidEmail(parts[j]))
                    {
                        mail.Bcc.Add(parts[j].Trim());
                    }
                }
            }

            // As in PosliEmailToUsers, an empty Bcc list means no send, and SMTP errors are logged
            // through ErrToLog and not rethrown.
            if (mail.Bcc.Count > 0)
            {
                try
                {
                    SmtpClient smtp = new SmtpClient()
                    {
                        Host = AppSettings.se_host,
                        Port = AppSettings.se_port,
                        EnableSsl = AppSettings.se_ssl,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(fromEmailArray[0], se_psw)
                    };
                    mail.From = p1;
                    mail.Subject = predmet;
                    mail.Body = zpravaTemp;
                    using (smtp)
                    {
                        smtp.Send(mail);
                    }
                }
                catch (Exception ex)
                {
                    new ErrToLog(ex, StringDecoder.erd(1399947702) + ex.Message, true);
                }
                finally
                {
                    mail.Dispose();
                }
            }
        }
        /// <summary>
        /// Selects the connection for typSpojeni through NactiDatabazi, then runs the query text
        /// zdroj exactly as given and returns its single integer result.
        /// </summary>
        public int VratPocet(string zdroj, string typSpojeni = "")
        {
            NactiDatabazi(typSpojeni);
            AdoSQLite filtry = new AdoSQLite();
            filtry.SetQuery = zdroj;
            return filtry.ReturnIntOneValue();
        }
        /// <summary>
        /// Runs every stored email rule for the connection chosen by typSpojeni. For each rule it
        /// applies the rule's filter to its table and, if records match and a recipient is set,
        /// mails them as an HTML table and appends a line to the note file. A failing rule is
        /// logged to ErrToLog and to the note file, and the loop continues. The method always
        /// returns 0.
        /// </summary>
        public int OdesliEmailDleFiltru(string typSpojeni)
        {
            NactiDatabazi(typSpojeni);
            List<ColumnsDescription> cols = new List<ColumnsDescription>();
            AdoSQLite filtry = new AdoSQLite();
            filtry.SetQuery = StringDecoder.erd(1399883451);
            DataTable dt = filtry.ReturnDataTable();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    // ct must parse as an integer, because int.Parse below throws for anything
                    // else, and that exception ends only this rule through the catch.
                    string ct = dt.Rows[i][StringDecoder.erd(1400105571)].ToString();
                    string cr = dt.Rows[i][StringDecoder.erd(1399969918)].ToString();
                    string nazevFirmy = dt.Rows[i][StringDecoder.erd(1400105432)].ToString();
                    string ea = dt.Rows[i][StringDecoder.erd(1400030469)].ToString();
                    string eg = dt.Rows[i][StringDecoder.erd(1400030469)].ToString();
                    string je = dt.Rows[i][StringDecoder.erd(1399969902)].ToString();
                    string ef = dt.Rows[i][StringDecoder.erd(1400102825)].ToString();
                    string ex = dt.Rows[i][StringDecoder.erd(1400102595)].ToString();
                    // predmet and v8 come from the same column. predmet is replaced by a formatted
                    // default containing je when empty, while v8 stays as read and opens the body.
                    string predmet = dt.Rows[i][StringDecoder.erd(1399897029)].ToString();
                    string v8 = dt.Rows[i][StringDecoder.erd(1399897029)].ToString();
                    string v9 = dt.Rows[i][StringDecoder.erd(1400004146)].ToString();
                    string zprava = dt.Rows[i][StringDecoder.erd(1399897062)].ToString();
                    if (predmet == string.Empty)
                    {
                        predmet = string.Format(StringDecoder.erd(1399881733), je);
                    }
                    // cols is declared outside the loop and is reset here, so a row with an
                    // empty eg uses an empty list.
                    cols = new List<ColumnsDescription>();
                    if (eg.Length > 0)
                    {
                        // The column is JSON deserialised into a list of ColumnsDescription.
                        // fce.PridejFiltr combines that list with cr and ex on filtry, and the
                        // same list is handed to the data object through dcf before loading.
                        cols = new JavaScriptSerializer().Deserialize<List<ColumnsDescription>>(eg);
                        string dj = fce.PridejFiltr(filtry, cols, cr, ex, new Dictionary<string, string>());
                        eg = dj;
                    }
                    fceDb.ReturnTableDescription(int.Parse(ct), true, string.Empty);
                    // The table description is loaded first, then dp is created for table ct. The
                    // calls dda, setting dcf and ddd run in that order, and the matching rows are
                    // read from sd.cyz afterwards.
                    dp sd = new dp(int.Parse(ct));

                    sd.dda();
                    sd.dcf = cols;
                    sd.ddd(false, false);
                    int pl = sd.cyz.Rows.Count;
                    if (pl > 0)
                    {

                        int pocet = pl;
                        if (pocet > 0 && !string.IsNullOrEmpty(v9))
                        {
                            string[] adrPrij = new string[] { v9 };

                            // v9 is passed as a single element, so a value holding several
                            // addresses is handled as a whole by whichever of PosliEmailToUsers's
                            // three rules matches. An exception from PosliEmailToUsers, such as a
                            // missing sender, ends this rule through the catch and skips the note
                            // line.
                            PosliEmailToUsers(adrPrij, predmet, v8 + StringDecoder.erd(1399881762) + BuildGridTable(sd.cyz, je), true);

                            // PosliEmailToUsers logs SMTP failures itself and does not rethrow them,
                            // so this line is written whether or not the mail actually left.
                            try
                            {
                                string path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringDecoder.erd(1399883301));
                                using (StreamWriter w = new StreamWriter(path1, true, System.Text.Encoding.Default))
                                {
                                    string hlaska = string.Empty;
                                    hlaska = hlaska + StringDecoder.erd(1399881941) + DateTime.Now.ToShortDateString() + StringDecoder.erd(1400090645) + DateTime.Now.ToShortTimeString() + StringDecoder.erd(1400060784);
                                    hlaska = hlaska + StringDecoder.erd(1399881931) + string.Join(StringDecoder.erd(1400108201), adrPrij) + StringDecoder.erd(1400060784);
                                    hlaska = hlaska + StringDecoder.erd(1399881960) + je + StringDecoder.erd(1400060784);
                                    // pocet is the number of rows in sd.cyz, formatted with a
                                    // fixed format string.
                                    hlaska = hlaska + StringDecoder.erd(1399881877) + pocet.ToString(StringDecoder.erd(1400093802));
                                    w.WriteLine(hlaska);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error goes to ErrToLog and also to the note file, so the file shows
                    // failed rules next to sent ones. A failure while writing that file is
                    // ignored.
                    new ErrToLog(ex);
                    try
                    {
                        string path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringDecoder.erd(1399883301));
                        using (StreamWriter w = new StreamWriter(path1, true, System.Text.Encoding.Default))
                        {
                            string hlaska = string.Empty;
                            hlaska = hlaska + StringDecoder.erd(1399881941) + DateTime.Now.ToShortDateString() + StringDecoder.erd(1400090645) + DateTime.Now.ToShortTimeString() + StringDecoder.erd(1400060784);
                            hlaska = hlaska + StringDecoder.erd(1399881906) + ex.Message;
                            w.WriteLine(hlaska);
                        }
                    }
                    catch { }
                }
            }
            return 0;
        }
        /// <summary>
        /// Builds the text of a table from the grid's visible cells, used as the HTML body by
        /// OdesliEmailDleFiltru. A heading is made from zdroj and the row count, and with zero rows
        /// only that heading is returned. Any exception returns an empty string, so the mail then
        /// carries v8 and the separator alone.
        /// </summary>
        public string BuildGridTable(BrisalioControls.MyDataGridView tb, string zdroj)
        {

            try
            {
                string s = string.Format(StringDecoder.erd(1399882565), zdroj, tb.RowCount);
                if (tb.RowCount == 0)
                {
                    return s;
                }
                s = s + StringDecoder.erd(1399882664);
                s = s + StringDecoder.erd(1399882267);
                string dv = StringDecoder.erd(1399882463);
                string ep = StringDecoder.erd(1399882451);
                string eq = StringDecoder.erd(1399882463);
                string eu = StringDecoder.erd(1399882477);
                string ew = StringDecoder.erd(1399885132);
                // A column appears only when it is visible and its DataPropertyName matches none
                // of five fixed names. The row loop applies the same test, so the cells line up
                // with the headers. With four visible columns, one of them excluded, and two rows,
                // the result has three header cells and two rows of three cells each.
                for (int j = 0; j < tb.ColumnCount; j++)
                {
                    if (tb.Columns[j].Visible == true)
                    {
                        if (tb.Columns[j].DataPropertyName != StringDecoder.erd(1400091542))
                        {
                            if (tb.Columns[j].DataPropertyName != StringDecoder.erd(1400091531))
                            {
                                if (tb.Columns[j].DataPropertyName != StringDecoder.erd(1400055766))
                                {
                                    if (tb.Columns[j].DataPropertyName != StringDecoder.erd(1400055588))
                                    {
                                        if (tb.Columns[j].DataPropertyName != StringDecoder.erd(1400055604))
                                        {
                                            s = s + eu + tb.Columns[j].HeaderText + ew;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                s += dv;
                for (int j = 0; j <= tb.RowCount - 1; j++)
                {
                    s += ep;
                    for (int i = 0; i < tb.ColumnCount; i++)
                    {
                        if (tb.Columns[i].Visible == true)
                        {
                            if (tb.Columns[i].DataPropertyName != StringDecoder.erd(1400091542))
                            {
                                if (tb.Columns[i].DataPropertyName != StringDecoder.erd(1400091531))
                                {
                                    if (tb.Columns[i].DataPropertyName != StringDecoder.erd(1400055766))
                                    {
                                        if (tb.Columns[i].DataPropertyName != StringDecoder.erd(1400055588))
                                        {
                                            if (tb.Columns[i].DataPropertyName != StringDecoder.erd(1400055604))
                                            {
                                                // FormattedValue passes through NullSafeToString, so
                                                // an empty cell gives an empty table cell instead of
                                                // an exception.
                                                s = s + eu + Ev.fce.NullSafeToString(tb.Rows[j].Cells[i].FormattedValue) + ew;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    s += eq;
                }
                s += StringDecoder.erd(1399882340);
                return s;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads connection settings into App and AppSettings only when App_PathToDb is empty. An
        /// empty typSpojeni uses one fixed query; otherwise a second query takes typSpojeni as its
        /// parameter. Only the first returned row is used, and with no rows nothing changes.
        /// </summary>
        public void NactiDatabazi(string typSpojeni)
        {
            if (string.IsNullOrEmpty(Ev.AppSettings.App_PathToDb))
            {
                string dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.DbName);
                AdoSQLiteDb filtry = new AdoSQLiteDb(true);
                string zdroj = StringDecoder.erd(1399885120);
                if (typSpojeni != string.Empty)
                {
                    zdroj = StringDecoder.erd(1399884882);
                    filtry.AddParameter(StringDecoder.erd(1399950388), typSpojeni, false, false);
                }
                filtry.SetQuery = zdroj;
                DataTable dt = filtry.ReturnDataTable();
                if (dt.Rows.Count >= 1)
                {
                    App.AppName = dt.Rows[0][StringDecoder.erd(1400029368)].ToString();
                    App.DbName = dt.Rows[0][StringDecoder.erd(1400062969)].ToString();
                    // int.Parse throws for a non-integer DefaultDb, and nothing in this method
                    // catches it.
                    App.DefaultDb = int.Parse(dt.Rows[0][StringDecoder.erd(1400087492)].ToString());
                    AppSettings.SQL_DataSource = dt.Rows[0][StringDecoder.erd(1400029346)].ToString();
                    AppSettings.SQL_Database = dt.Rows[0][StringDecoder.erd(1400030031)].ToString();
                    AppSettings.SQL_UID = dt.Rows[0][StringDecoder.erd(1400030074)].ToString();
                    AppSettings.SQL_PWD = fce.Decrypt(dt.Rows[0][StringDecoder.erd(1400030056)].ToString(), StringDecoder.erd(1400039318), true);
                    // fce.IsInteger2 receives 3307 for the port and 1 for the type code as its
                    // second argument.
                    AppSettings.SQL_Port = fce.IsInteger2(dt.Rows[0][StringDecoder.erd(1400029982)].ToString(), 3307);
                    int intL = fce.IsInteger2(dt.Rows[0][StringDecoder.erd(1400029358)].ToString(), 1);
                    // Code 3 selects MySQL and code 2 selects SQL, each clearing the other flag.
                    // Any other code leaves both App.MySQL and App.SQL as they were.
                    if (intL == 3)
                    {
                        App.MySQL = true;
                        App.SQL = false;
                    }
                    else if (intL == 2)
                    {
                        App.SQL = true;
                        App.MySQL = false;
                    }
                }
            }
        }
    }

}
