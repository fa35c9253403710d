/*
 * Logs a user in and fills the static App state that the rest of the program reads. The Load
 * handler runs first. It fills the domain box from the machine's IP properties and the login box
 * from the stored logon name or the Windows user name. The OK handler checks that both fields are
 * filled and checks the schema. It then authenticates either against the domain through
 * PrincipalContext or against the OSOBA table with a password hash. On success it copies the role
 * flags of the joined ROLE row into App, stamps POSLEDNI_LOGIN, stores the logon name and closes
 * with DialogResult.OK.
 */
using System;
using Quamenix;
using System.Windows.Forms;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using Utility.ModifyRegistry;

namespace Ev
{
    public class frmLogin : Form
    {
        /// <summary>
        /// When set to true before the form is shown, the Load handler calls objDb.CheckDbVersion
        /// once the fields are filled.
        /// </summary>
        public bool checkDb = false;
        // ReSharper disable once InconsistentNaming
        private System.ComponentModel.IContainer components;
        private BrisalioControls.MylblGradient mylblGradient1;
        private Label label1;
        private Label label2;
        private BrisalioControls.MyTextBox txtUser;
        private BrisalioControls.MyTextBox txtPsw;
        private BrisalioControls.MyButton btnCancel;
        private BrisalioControls.MyButton btnOK;
        private ErrorProvider errorProvider1;
        private ImageList imageList1;
        /// <summary>
        /// Holds the domain name that the directory branch of btnOK_Click passes to
        /// PrincipalContext.
        /// </summary>
        private BrisalioControls.MyTextBox myTextBox1;
        private Label label3;
        private PictureBox pictureBox1;

        public frmLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prefills the login; because txtUser is then non-empty, the Load handler locks that field
        /// and puts focus on the password box.
        /// </summary>
        public frmLogin(string name)
        {
            InitializeComponent();
            txtUser.Text = name;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Counts empty fields so that both error icons can show at once before returning;
            // clearing errorProvider1 first removes marks left by an earlier click.
            int errors = 0;
            this.errorProvider1.Clear();
            if (txtUser.Text.Length == 0)
            {
                this.errorProvider1.SetError(this.txtUser, "Nebyl zadán login uživatele.");
                errors++;
            }
            if (txtPsw.Text.Length == 0)
            {
                this.errorProvider1.SetError(this.txtPsw, "Nebylo zadán heslo.");
                errors++;
            }
            if (errors > 0)
                return;
            // Each absent column found here triggers its own CheckDbVersion call, so one click can
            // call it up to six times before any login query runs.
            if (!fceDb.ColumnExists("OSOBA", "UPRAVA_PSV"))
                objDb.CheckDbVersion();
            if (!fceDb.ColumnExists("OSOBA", "UPRAVA_CISELNIKU"))
                objDb.CheckDbVersion();
            if (!fceDb.ColumnExists("OSOBA", "OTEVRENI_ADRESARE"))
                objDb.CheckDbVersion();
            if (!fceDb.ColumnExists("ROLE", "OTEVRENI_ADRESARE"))
                objDb.CheckDbVersion();
            if (!fceDb.ColumnExists("ROLE", "UPRAVA_PSV"))
                objDb.CheckDbVersion();
            if (!fceDb.ColumnExists("DOKUMENT", "MAIL_HESLO"))
                objDb.CheckDbVersion();

            // The txtUser check is already guaranteed by the empty-field validation above, so only
            // the AppSettings switch decides between directory and database login.
            if (AppSettings.App_OverovatPresAD && txtUser.Text != string.Empty)
            {
                try
                {
                    using PrincipalContext pc = new(ContextType.Domain, myTextBox1.Text);
                    // A false result leaves the form open with an error on the password field; an
                    // exception, for example from an unreachable domain, is logged, shown in a
                    // message box and also leaves the form open.
                    bool isValid = pc.ValidateCredentials(txtUser.Text, txtPsw.Text, ContextOptions.Negotiate);
                    if (isValid)
                    {
                        MessageBox.Show("Přihlášení do AD ok.");
                        AdoSQLite adodb = new();
                        adodb.SetQuery = @"select X.ID_ROLE, R.NAZEV, R.ID_ROLE, R.F_SPRAVCE, R.UPRAVA_Z,R.UPRAVA_P,R.UPRAVA_V, R.TISK, R.EXPORT_EX, R.EXPORT_TEMPL, R.ODESLAT_EMAIL
                                       ,R.OTEVRENI_DOC,R.ZOBRAZIT_TBL,R.UPRAVA_CISELNIKU,R.OTEVRENI_ADRESARE,X.ID_OSOBA,X.LOGIN,X.HESLO, X.EMAIL, X.JMENO, X.PRIJMENI, X.MAIL_HESLO
                                        from OSOBA X
                                        INNER JOIN ROLE R ON R.ID_ROLE = X.ID_ROLE
                                        where X.LOGIN = @0 and X.STAV = 1";
                        adodb.AddParameter("0", txtUser.Text, false, false);
                        DataTable dt = adodb.ReturnDataTable();
                        // No active OSOBA row exists for this login, so a person is inserted with
                        // ID_ROLE 0, STAV 1 and a new GUID string as HESLO. In this path none of
                        // the App permission fields are set, yet the form still closes with OK.
                        if (dt.Rows.Count == 0)
                        {
                            adodb = new AdoSQLite();
                            adodb.SetQuery = @"insert into OSOBA(ID_ROLE, LOGIN, DAT_ZALOZENI, HESLO, STAV, F_NUCENY_PRISTUP) values(0, @0, @1, @2,1,0)";
                            adodb.AddParameter("0", txtUser.Text, false, false);
                            adodb.AddParameterAsDateTime("1", System.DateTime.Now.ToString(fce.NationalCultureInfo));
                            adodb.AddParameter("2", Guid.NewGuid().ToString(), false, false);
                            adodb.ExecuteCommand();
                        }
                        else
                        {
                            adodb = new AdoSQLite();
                            adodb.SetQuery = "update OSOBA set POSLEDNI_LOGIN=@1 where LOGIN = @0";
                            adodb.AddParameter("0", txtUser.Text, false, false);
                            adodb.AddParameterAsDateTime("1", System.DateTime.Now.ToString(fce.NationalCultureInfo));
                            adodb.ExecuteCommand();
                            // F_SPRAVCE true forces IsAdmin to true; otherwise IsAdmin follows
                            // UPRAVA_Z, the same column that sets DeleteRecord. For example,
                            // F_SPRAVCE false with UPRAVA_Z true gives IsAdmin true and
                            // DeleteRecord true.
                            App.IsSA = fce.ReturnBoolean(dt.Rows[0]["F_SPRAVCE"].ToString(), false, true, false);
                            if (App.IsSA)
                                App.IsAdmin = true;
                            else
                                App.IsAdmin = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_Z"].ToString(), false, true, false);

                            App.IdUser = int.Parse(dt.Rows[0]["ID_OSOBA"].ToString());
                            App.IdRole = int.Parse(dt.Rows[0]["ID_ROLE"].ToString());
                            App.Role = fce.NullSafeToString(dt.Rows[0]["NAZEV"].ToString());
                            App.CreateRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_P"].ToString(), false, true, false);
                            App.ModifyRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_V"].ToString(), false, true, false);
                            App.DeleteRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_Z"].ToString(), false, true, false);
                            App.EnablePrint = fce.ReturnBoolean(dt.Rows[0]["TISK"].ToString(), false, true, false);
                            App.EnableExportEx = fce.ReturnBoolean(dt.Rows[0]["EXPORT_EX"].ToString(), false, true, false);
                            App.EnableExportTempl = fce.ReturnBoolean(dt.Rows[0]["EXPORT_TEMPL"].ToString(), false, true, false);
                            App.EnableSendEmail = fce.ReturnBoolean(dt.Rows[0]["ODESLAT_EMAIL"].ToString(), false, true, false);
                            App.EnableOpenDoc = fce.ReturnBoolean(dt.Rows[0]["OTEVRENI_DOC"].ToString(), false, true, false);
                            // These three flags pass true as the second argument of ReturnBoolean,
                            // where the other flags pass false.
                            App.ShowTbl = fce.ReturnBoolean(dt.Rows[0]["ZOBRAZIT_TBL"].ToString(), true, true, false);
                            App.EnableEditCiselniky = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_CISELNIKU"].ToString(), true, true, false);
                            App.EnableOpenFolder = fce.ReturnBoolean(dt.Rows[0]["OTEVRENI_ADRESARE"].ToString(), true, true, false);
                            App.Jmeno = dt.Rows[0]["JMENO"].ToString();
                            App.Prijmeni = dt.Rows[0]["PRIJMENI"].ToString();
                            App.UserEmail = dt.Rows[0]["EMAIL"].ToString();
                            App.PswForEmail = dt.Rows[0]["MAIL_HESLO"].ToString();
                            adodb = new AdoSQLite();
                            // The ROLE_TABULKY rows of the user's role are kept in
                            // App.dtTabulkyRole for the rest of the program.
                            adodb.SetQuery = @"select * from ROLE_TABULKY where ID_ROLE = @0";
                            adodb.AddParameter("0", App.IdRole, false, false);
                            App.dtTabulkyRole = adodb.ReturnDataTable();
                        }
                        cXML cxml = new cXML();
                        ModifyRegistry mr = new ModifyRegistry();
                        // Saving the name lets the next Load prefill txtUser with it when no name
                        // is passed to the constructor.
                        AppSettings.WriteValueToUserXML("LogonName", txtUser.Text, cxml, mr);
                        App.LogonName = txtUser.Text;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        errorProvider1.SetError(txtPsw, "Chybné přihl. jméno nebo heslo.");
                        return;
                    }
                }
                catch (Exception err)
                {
                    new ErrToLog(err,false, App.AppName);
                    MessageBox.Show($"Chyba při přihlášení zaměstnance {txtUser.Text} do domény {myTextBox1.Text}!", App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            else
            {
                AdoSQLite adodb = new();
                // The password is trimmed before hashing, but the login is used as typed. The
                // query must match LOGIN, the hash and STAV = 1 together.
                string psw = fce.GeneratePasswordHash2(txtPsw.Text.Trim());
                adodb.SetQuery = @"select X.ID_ROLE, R.NAZEV, R.ID_ROLE, R.F_SPRAVCE, R.UPRAVA_Z,R.UPRAVA_P,R.UPRAVA_V, R.TISK, R.EXPORT_EX, R.EXPORT_TEMPL, R.ODESLAT_EMAIL
                                   ,R.OTEVRENI_DOC,R.ZOBRAZIT_TBL,R.UPRAVA_CISELNIKU,R.OTEVRENI_ADRESARE,X.ID_OSOBA,X.ID_OSOBA,X.LOGIN,X.HESLO,X.EMAIL
                                    ,X.JMENO, X.PRIJMENI,X.POSLEDNI_LOGIN,X.MAIL_HESLO
                                    from OSOBA X
                                    INNER JOIN ROLE R ON R.ID_ROLE = X.ID_ROLE
                                    where X.LOGIN = @0 and X.HESLO = @1 and X.STAV = 1";
                adodb.AddParameter("0", txtUser.Text, false, false);
                adodb.AddParameter("1", psw, false, false);
                DataTable dt = adodb.ReturnDataTable();
                // One combined message is shown whether the login or the password was wrong.
                if (dt.Rows.Count == 0)
                    errorProvider1.SetError(txtPsw, "Chybné přihl. jméno nebo heslo.");
                else
                {
                    App.LogonName = txtUser.Text;
                    App.IsSA = fce.ReturnBoolean(dt.Rows[0]["F_SPRAVCE"].ToString(), false, true, false);
                    if (App.IsSA)
                        App.IsAdmin = true;
                    else
                        App.IsAdmin = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_Z"].ToString(), false, true, false);
                    App.IdUser = int.Parse(dt.Rows[0]["ID_OSOBA"].ToString());
                    App.IdRole = int.Parse(dt.Rows[0]["ID_ROLE"].ToString());
                    App.Role = fce.NullSafeToString(dt.Rows[0]["NAZEV"].ToString());
                    App.CreateRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_P"].ToString(), false, true, false);
                    App.ModifyRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_V"].ToString(), false, true, false);
                    App.DeleteRecord = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_Z"].ToString(), false, true, false);
                    App.EnablePrint = fce.ReturnBoolean(dt.Rows[0]["TISK"].ToString(), false, true, false);
                    App.EnableExportEx = fce.ReturnBoolean(dt.Rows[0]["EXPORT_EX"].ToString(), false, true, false);
                    App.EnableExportTempl = fce.ReturnBoolean(dt.Rows[0]["EXPORT_TEMPL"].ToString(), false, true, false);
                    App.EnableSendEmail = fce.ReturnBoolean(dt.Rows[0]["ODESLAT_EMAIL"].ToString(), false, true, false);
                    App.EnableOpenDoc = fce.ReturnBoolean(dt.Rows[0]["OTEVRENI_DOC"].ToString(), false, true, false);
                    App.ShowTbl = fce.ReturnBoolean(dt.Rows[0]["ZOBRAZIT_TBL"].ToString(), true, true, false);
                    App.EnableEditCiselniky = fce.ReturnBoolean(dt.Rows[0]["UPRAVA_CISELNIKU"].ToString(), true, true, false);
                    App.EnableOpenFolder = fce.ReturnBoolean(dt.Rows[0]["OTEVRENI_ADRESARE"].ToString(), true, true, false);
                    App.Jmeno = dt.Rows[0]["JMENO"].ToString();
                    App.Prijmeni = dt.Rows[0]["PRIJMENI"].ToString();
                    App.UserEmail = dt.Rows[0]["EMAIL"].ToString();
                    App.PswForEmail = dt.Rows[0]["MAIL_HESLO"].ToString();
                    adodb = new AdoSQLite();
                    adodb.SetQuery = @"select * from ROLE_TABULKY where ID_ROLE = @0";
                    adodb.AddParameter("0", App.IdRole, false, false);
                    App.dtTabulkyRole = adodb.ReturnDataTable();
                    // This update has its own try, so a failure to stamp POSLEDNI_LOGIN is only
                    // logged and the login still completes. Here the login is upper-cased, whereas
                    // the directory branch matches it as typed.
                    try
                    {
                        adodb = new AdoSQLite();
                        adodb.SetQuery = "update OSOBA set POSLEDNI_LOGIN=@1 where LOGIN = @0";
                        adodb.AddParameter("0", txtUser.Text.ToUpper(), false, false);
                        adodb.AddParameterAsDateTime("1", System.DateTime.Now.ToString(fce.NationalCultureInfo));
                        adodb.ExecuteCommand();
                    }
                    catch (Exception errlogin)
                    {
                        new ErrToLog(errlogin, false, App.AppName);
                    }
                    cXML cxml = new cXML();
                    ModifyRegistry mr = new ModifyRegistry();
                    AppSettings.WriteValueToUserXML("LogonName", txtUser.Text, cxml, mr);

                    // App.LogonName was already set at the start of this branch, so the caller
                    // sees it once the dialog returns OK.
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        /// <summary>
        /// Prepares the fields before the user types: sets the domain, chooses the login name and
        /// its focus, and runs the schema check if checkDb is set.
        /// </summary>
        private void frmLogin_Load(object sender, EventArgs e)
        {
            Text = App.AppName;
            string IPDomena = string.Empty;
            try
            {
                // If this lookup throws, the domain box is disabled and greyed, and IPDomena stays
                // empty, so the box is not filled. An empty result leaves the box enabled but
                // blank.
                IPDomena = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
                myTextBox1.Enabled = false;
                myTextBox1.BackColor = System.Drawing.SystemColors.Control;
            }

            if (IPDomena.Length>0)
            {
                myTextBox1.Text = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            // An empty login means the parameterless constructor was used. The stored LogonName is
            // used first, then Environment.UserName when nothing is stored.
            if (txtUser.Text == string.Empty)
            {
                cXML cxml = new cXML();
                ModifyRegistry mr = new ModifyRegistry();
                string jmeno = AppSettings.GetValueFromUserXML("LogonName", cxml, mr);
                if (!string.IsNullOrEmpty(jmeno))
                {
                    txtUser.Text = jmeno;
                }
                else
                    txtUser.Text = System.Environment.UserName;
            }
            else
            {
                // A name given to the constructor cannot be changed, so focus goes straight to the
                // password.
                txtUser.Enabled = false;
                txtPsw.Select();
            }
            if (checkDb)
                objDb.CheckDbVersion();
        }

        /// <summary>
        /// The components container owns imageList1 and errorProvider1, which InitializeComponent
        /// creates with it, so disposing it releases both.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides layout, this sets behaviour the handlers depend on. AcceptButton is btnOK, so
        /// Enter runs the login. CancelButton and btnCancel.DialogResult return Cancel. txtPsw
        /// masks input. Tab order runs from login through password and domain to OK and Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLogin));
            this.mylblGradient1 = new BrisalioControls.MylblGradient();
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtUser = new BrisalioControls.MyTextBox();
            this.txtPsw = new BrisalioControls.MyTextBox();
            this.btnCancel = new BrisalioControls.MyButton();
            this.imageList1 = new ImageList(this.components);
            this.btnOK = new BrisalioControls.MyButton();
            this.errorProvider1 = new ErrorProvider(this.components);
            this.myTextBox1 = new BrisalioControls.MyTextBox();
            this.label3 = new Label();
            this.pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // mylblGradient1
            // 
            this.mylblGradient1.Barva1 = System.Drawing.Color.DimGray;
            this.mylblGradient1.Barva2 = System.Drawing.Color.Black;
            this.mylblGradient1.BarvaPera = System.Drawing.Color.Black;
            this.mylblGradient1.Dock = DockStyle.Top;
            this.mylblGradient1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.mylblGradient1.ForeColor = System.Drawing.Color.White;
            this.mylblGradient1.LinGradMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            this.mylblGradient1.Location = new System.Drawing.Point(0, 0);
            this.mylblGradient1.Name = "mylblGradient1";
            this.mylblGradient1.Size = new System.Drawing.Size(388, 46);
            this.mylblGradient1.TabIndex = 19;
            this.mylblGradient1.Text = "Přihlášení";
            this.mylblGradient1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 73);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 13);
            this.label1.TabIndex = 20;
            this.label1.Text = "Login:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(21, 99);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(37, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "Heslo:";
            // 
            // txtUser
            // 
            this.txtUser.BorderColor = System.Drawing.Color.Black;
            this.txtUser.BorderStyle = BorderStyle.FixedSingle;
            this.txtUser.EnableNegativeNumber = false;
            this.txtUser.Format = string.Empty;
            this.txtUser.InputType = default(BrisalioControls.MyTextBox.InputTypeEnum);
            this.txtUser.Location = new System.Drawing.Point(82, 71);
            this.txtUser.MaxDblValue = double.MaxValue;
            this.txtUser.MaxValue = int.MaxValue;
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(152, 20);
            this.txtUser.TabIndex = 0;
            this.txtUser.UseAsNumericTextBox = false;
            this.txtUser.WaterMarkColor = System.Drawing.Color.Gray;
            this.txtUser.WaterMarkText = string.Empty;
            // 
            // txtPsw
            // 
            this.txtPsw.BorderColor = System.Drawing.Color.Black;
            this.txtPsw.BorderStyle = BorderStyle.FixedSingle;
            this.txtPsw.EnableNegativeNumber = false;
            this.txtPsw.Format = string.Empty;
            this.txtPsw.InputType = default(BrisalioControls.MyTextBox.InputTypeEnum);
            this.txtPsw.Location = new System.Drawing.Point(82, 97);
            this.txtPsw.MaxDblValue = double.MaxValue;
            this.txtPsw.MaxValue = int.MaxValue;
            this.txtPsw.Name = "txtPsw";
            this.txtPsw.PasswordChar = '*';
            this.txtPsw.Size = new System.Drawing.Size(152, 20);
            this.txtPsw.TabIndex = 1;
            this.txtPsw.UseAsNumericTextBox = false;
            this.txtPsw.WaterMarkColor = System.Drawing.Color.Gray;
            this.txtPsw.WaterMarkText = string.Empty;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Gainsboro;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.ImageIndex = 1;
            this.btnCancel.ImageList = this.imageList1;
            this.btnCancel.Location = new System.Drawing.Point(259, 120);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.RoundCorners = BrisalioControls.Corners.All;
            this.btnCancel.Size = new System.Drawing.Size(101, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Storno";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Gainsboro;
            this.btnOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOK.ImageIndex = 0;
            this.btnOK.ImageList = this.imageList1;
            this.btnOK.Location = new System.Drawing.Point(259, 91);
            this.btnOK.Name = "btnOK";
            this.btnOK.RoundCorners = BrisalioControls.Corners.All;
            this.btnOK.Size = new System.Drawing.Size(101, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // myTextBox1
            // 
            this.myTextBox1.BorderColor = System.Drawing.Color.Black;
            this.myTextBox1.BorderStyle = BorderStyle.FixedSingle;
            this.myTextBox1.EnableNegativeNumber = false;
            this.myTextBox1.Format = string.Empty;
            this.myTextBox1.InputType = default(BrisalioControls.MyTextBox.InputTypeEnum);
            this.myTextBox1.Location = new System.Drawing.Point(82, 123);
            this.myTextBox1.MaxDblValue = double.MaxValue;
            this.myTextBox1.MaxValue = int.MaxValue;
            this.myTextBox1.Name = "myTextBox1";
            this.myTextBox1.Size = new System.Drawing.Size(152, 20);
            this.myTextBox1.TabIndex = 2;
            this.myTextBox1.UseAsNumericTextBox = false;
            this.myTextBox1.WaterMarkColor = System.Drawing.Color.Gray;
            this.myTextBox1.WaterMarkText = string.Empty;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(21, 125);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 13);
            this.label3.TabIndex = 20;
            this.label3.Text = "Doména:";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Black;
            this.pictureBox1.Location = new System.Drawing.Point(10, 7);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 21;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // frmLogin
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(388, 156);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.myTextBox1);
            this.Controls.Add(this.txtPsw);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.mylblGradient1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLogin";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Přihlášení";
            this.Load += new EventHandler(this.frmLogin_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
