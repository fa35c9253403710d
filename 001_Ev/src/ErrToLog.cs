/*
 * Records an exception in a text log in the application folder. Depending on the constructor, it
 * can also show a message box, show a tray balloon or send an e-mail report. Every constructor
 * stores its arguments in fields and starts logging at once, so an instance is used just by
 * creating it. Constructors that take an exception pass the work to a new thread through Logovani
 * and LogTh. The text-only constructor writes on the calling thread through LogovaniNotImpl. Both
 * paths take one static lock around the file write. GetDetailedExceptionInfo adds the throwing
 * file, line and column when debug symbols allow.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;  // System.Diagnostics.StackTrace

namespace Ev
{
    /// <summary>
    /// Logging to the Text
    /// </summary>
    public class ErrToLog
    {
        // Privatni promnene

        private Exception objExc;

        /// <summary>
        /// This path is relative to the application base directory. Constructors and SetFileName
        /// replace it only with a non-empty name.
        /// </summary>
        private string fileName = "BackError.log";

        /// <summary>
        /// The lock is static, so every instance in the process waits on the same lock for its file
        /// write, even when writing to a different file name.
        /// </summary>
        private static readonly object logLock = new object();

        private bool bMsg;

        private bool bNotifyIcon;

        private string mAppPath = AppDomain.CurrentDomain.BaseDirectory;

        private string mTitle = string.Empty;

        private string mText = string.Empty;

        /// <summary>
        /// Form name given by the caller, written on the *** Form: line. It stays empty when none
        /// is given.
        /// </summary>
        private string modul = string.Empty;

        /// <summary>
        /// Printed as a *** Procedure: line only when it is not empty.
        /// </summary>
        private string mProcedure = string.Empty;

        /// <summary>
        /// Only exception - log to default file - no title
        /// </summary>
        /// <param name="objExc"></param>
        public ErrToLog(Exception objExc)
        {
            this.objExc = objExc;
            this.Logovani();
        }

        /// <summary>
        /// Exception + Filename
        /// </summary>
        /// <param name="objExc"></param>
        /// <param name="fileName"></param>
        public ErrToLog(Exception objExc, string fileName)
        {
            this.objExc = objExc;
            if (!string.IsNullOrEmpty(fileName))
            {
                this.fileName = fileName;
            }

            this.Logovani();
        }

        /// <summary>
        /// Error 
        /// </summary>
        /// <param name="objExc"></param>
        /// <param name="bMsg"></param>
        public ErrToLog(Exception objExc, bool bMsg, string title)
        {
            this.objExc = objExc;
            this.bMsg = bMsg;
            this.mTitle = title;

            this.Logovani();
        }

        public ErrToLog(string procedure, Exception objExc, bool bMsg, string title)
        {
            this.mProcedure = procedure;
            this.objExc = objExc;
            this.bMsg = bMsg;
            this.mTitle = title;

            this.Logovani();
        }


        /// <summary>
        /// Error from OneForm
        /// </summary>
        /// <param name="objExc"></param>
        /// <param name="form"></param>
        /// <param name="bMsg"></param>
        /// <param name="title"></param>
        public ErrToLog(Exception objExc, string form, bool bMsg, string title)
        {
            this.objExc = objExc;
            this.bMsg = bMsg;
            this.mTitle = title;
            this.modul = form;

            this.Logovani();
        }


        public ErrToLog(string procedure, Exception objExc, string form, bool bMsg, string title)
        {
            this.mProcedure = procedure;
            this.objExc = objExc;
            this.bMsg = bMsg;
            this.mTitle = title;
            this.modul = form;

            this.Logovani();
        }

        /// <summary>
        /// Error with TEXT
        /// </summary>
        /// <param name="objExc"></param>
        /// <param name="bMsg"></param>
        /// <param name="title"></param>
        /// <param name="text"></param>
        public ErrToLog(Exception objExc, bool bMsg, string title, string text)
        {
            this.objExc = objExc;
            this.bMsg = bMsg;
            this.mTitle = title;
            this.mText = text;

            this.Logovani();
        }

        /// <summary>
        /// Error as a NOTIFICATION
        /// </summary>
        /// <param name="objExc"></param>
        /// <param name="title"></param>
        /// <param name="bNotifyIcon"></param>
        public ErrToLog(Exception objExc, string title, bool bNotifyIcon)
        {
            this.objExc = objExc;
            // This constructor turns on the tray balloon and leaves bMsg false, so no message box
            // follows.
            this.bNotifyIcon = true;
            this.mTitle = title;

            this.Logovani();
        }

        /// <summary>
        /// Used for a plain message with no exception. The record holds only the time, the text and
        /// the host, and it is written on the calling thread.
        /// </summary>
        public ErrToLog(bool sMsg, string title, string text)
        {
            this.bMsg = sMsg;
            this.mTitle = title;
            this.mText = text;

            this.LogovaniNotImpl();
        }

        /// <summary>
        /// Property to set log file name
        /// </summary>
        public string SetFileName
        {
            // A null or empty value is ignored, so the previous name, by default BackError.log,
            // stays in place.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    this.fileName = value;
                }
            }
        }

        /// <summary>
        /// Spusteni ve vlakne
        /// </summary>
        private void Logovani()
        {
            // Each call starts a new thread, so the constructor returns before anything is
            // written. Several errors at once take turns writing to the same log file.
            Thread logtr = new Thread(() => LogTh());
            // The thread is not marked as a background thread, so the process stays alive until
            // the record, balloon, message box and e-mail are finished.
            logtr.Start();
        }

        /// <summary>
        /// Logovani ve vlakne
        /// </summary>
        private void LogTh()
        {
            // Any exception in this try is swallowed, including one from a null objExc or a
            // failing file write. A failed record leaves no trace, and no step after the failing
            // one runs.
            try
            {
                // The whole record is built in strProps and written with one WriteLine. The same
                // text is later used as the e-mail body.
                string path = this.mAppPath + fce.BackSlash + this.fileName;
                string strProps = string.Empty;

                // The lock covers only the file write. The balloon, message box and mail below run
                // outside it, so an open box does not stop other threads from logging. Append mode
                // creates the file if it is missing.
                lock (ErrToLog.logLock)
                using (StreamWriter fsLogErr = new StreamWriter(path, true, Encoding.Default))
                {

                    // datum, cas a tzp name
                    strProps = strProps + Environment.NewLine + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + Environment.NewLine;

                    // stack trace
                    strProps = strProps + "*** Exception: " + this.objExc.Message + Environment.NewLine;
                    if (!string.IsNullOrEmpty(this.mProcedure))
                    {
                        strProps = strProps + "*** Procedure: " + this.mProcedure + " (may not be accurate)" + Environment.NewLine;
                    }

                    strProps = strProps + "*** Source: " + fce.NullSafeToString(this.objExc.Source).Trim() + Environment.NewLine;
                    // TargetSite is null for an exception that was never thrown; in that case only
                    // the line break is written.
                    strProps = strProps + "*** Method: " + (this.objExc.TargetSite == null ? Environment.NewLine : this.objExc.TargetSite.Name + Environment.NewLine);
                    strProps = strProps + Environment.NewLine;
                    strProps = strProps + this.GetDetailedExceptionInfo() + Environment.NewLine;
                    strProps = strProps + "*** Host: " + Dns.GetHostName().ToString() + Environment.NewLine;
                    strProps = strProps + "*** Form: " + this.modul + Environment.NewLine;
                    strProps = strProps + "*** Stacktrace: " + fce.NullSafeToString(this.objExc.StackTrace).Trim() + Environment.NewLine;
                    fsLogErr.WriteLine(strProps);
                }

                // The balloon stays up for 1000 ms while this logging thread sleeps. If no text
                // was given, the exception message is shown instead.
                if (this.bNotifyIcon)
                {
                    // The icon is hidden and disposed once the balloon time has passed.
                    NotifyIcon ntf = new NotifyIcon();
                    ntf.Visible = true;
                    ntf.Icon = System.Drawing.SystemIcons.Warning;

                    int timeSpan = 1000;
                    if (this.mText == string.Empty)
                        this.mText = objExc.Message;

                    ntf.ShowBalloonTip(timeSpan, this.mTitle, this.mText, ToolTipIcon.Error);
                    Thread.Sleep(timeSpan);
                    ntf.Visible = false;
                    ntf.Dispose();
                }

                // The box is shown from the logging thread, not from the UI thread. The exception
                // message goes after any caller text on its own line, for example "Save failed"
                // followed by a newline and the message.
                if (this.bMsg)
                {
                    if (!string.IsNullOrEmpty(this.mText))
                        this.mText += Environment.NewLine;
                    this.mText = mText + objExc.Message;
                    MessageBox.Show(this.mText, this.mTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // A global setting turns reporting on or off. The report reuses strProps, the same
                // text that was just written to the file.
                if (AppSettings.App_OdesilatErrReport)
                {
                    string IPAddressLAN = "No value";

                    try
                    {
                       // The machine's DNS domain name is sent under the IP label. If it cannot be
                       // read, the text stays "No value".
                       IPAddressLAN = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        MailAddress from = new MailAddress("reporter@mail.example", "Report");
                        MailAddress to = new MailAddress("support@mail.example", "Report");
                        string pswwd = "<SMTP_PASSWORD>";

                        string predmet = "Application report of error";
                        string appVersion = fce.AssemblyFileVersion;
                        // User name, machine name and log text are HTML-encoded because the body
                        // is sent as HTML, and the log's line breaks become <br /> tags.
                        string userName = WebUtility.HtmlEncode(Environment.UserName);
                        string machineName = WebUtility.HtmlEncode(Environment.MachineName);
                        string reg = AppSettings.App_RegName;
                        string licenceType = AppSettings.App_TypeOfLicence + " ver.: " + appVersion;
                        string myMessage = string.Format(
                            @"{0} - {1}<br />User: {2}<br />IP: {3}<br />Reg: {4}<br />Error: {5}",
                            licenceType, machineName, userName, IPAddressLAN, reg, WebUtility.HtmlEncode(strProps).Replace(Environment.NewLine, "<br />")); ;


                        // This sets the security protocol for the whole process, not only for this
                        // client.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (SmtpClient smtp = new SmtpClient()
                        {
                            Host = "smtp.gmail.com",
                            Port = 587,
                            EnableSsl = true,
                            DeliveryMethod = SmtpDeliveryMethod.Network,
                            UseDefaultCredentials = false,
                            Credentials = new NetworkCredential(from.Address, pswwd)
                        })

                        using (MailMessage msg = new MailMessage(from, to)
                        {
                            Subject = predmet,
                            Body = myMessage,
                            IsBodyHtml = true,
                        })
                        {
                            msg.CC.Add("service@mail.example");

                            smtp.Send(msg);
                        }
                    }
                    catch
                    {
                        // no action
                    }
                }


            }
            catch
            {
            }
        }



        /// <summary>
        /// Zjisti informace o kodu - file, radek a sloupec
        /// </summary>
        /// <returns></returns>
        private string GetDetailedExceptionInfo()
        {
            try
            {
                // Passing true asks for file and line data, which are present only when debug
                // symbols are available.
                StackTrace st = new StackTrace(objExc, true);
                // The first frame of the exception's trace is read, which is the method where it
                // was thrown.
                StackFrame frame = st.GetFrame(0); // top frame of the exception's stack
                if (frame == null)
                {
                    return string.Empty;
                }

                string file = frame.GetFileName(); // may be a no-no for obfuscated assemblies
                string method = frame.GetMethod().Name;
                int line = frame.GetFileLineNumber(); // may be zero
                int col = frame.GetFileColumnNumber(); // may be zero

                // Each part is added only when it is known, so without symbols the result may be
                // only the Method line. Any failure gives an empty string, so the record is still
                // written.
                return (file == null ? string.Empty : "*** File: " + file + Environment.NewLine) +
                       (method == null ? string.Empty : "*** Method: " + method + Environment.NewLine) +
                       (line == 0 ? string.Empty : "*** Line: " + line.ToString() + Environment.NewLine) +
                       (col == 0 ? string.Empty : "*** Column: " + col.ToString() + Environment.NewLine);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        private void LogovaniNotImpl()
        {
            try
            {
                // Uses the same path rule and the same static lock as LogTh, so records from both
                // paths do not interleave in one file.
                string path = this.mAppPath + fce.BackSlash + this.fileName;
                string strProps = string.Empty;

                lock (ErrToLog.logLock)
                using (StreamWriter fsLogErr = new StreamWriter(path, true, Encoding.Default))
                {

                    // datum, cas a tzp name
                    strProps = strProps + Environment.NewLine + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + Environment.NewLine;

                    strProps = strProps + "*** Exception: " + this.mText + Environment.NewLine;
                    strProps = strProps + "*** Host: " + Dns.GetHostName().ToString() + Environment.NewLine;
                    fsLogErr.WriteLine(strProps);
                }

                if (this.bMsg)
                {
                    MessageBox.Show(this.mText, this.mTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch 
            {
                // Unlike LogTh, which swallows errors, this method rethrows failures to the code
                // that created the instance.
                throw;
            }
        }
    }
}
