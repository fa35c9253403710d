/*
 * Drives two forms through their controls. The login form checks a typed password against a stored
 * hash and, on success, loads the role's rights into the App statics. The export form keeps its
 * options from one instance to the next through the config file. Find looks controls up by
 * designer name at any depth, so renaming a control breaks these tests.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Ev;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class FormsTests
    {
        /// <summary>
        /// Controls.Find with searchAllChildren true also reaches nested controls; an unknown name
        /// fails at the index instead of giving null.
        /// </summary>
        static T Find<T>(Control f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];

        [Fact]
        public void LoginChecksThePasswordHashAndLoadsTheRights()
        {
            EvEnv.FreshDb();
            EvEnv.Exec(@"CREATE TABLE ROLE (ID_ROLE INTEGER PRIMARY KEY, NAZEV TEXT, F_SPRAVCE INT, UPRAVA_Z INT, UPRAVA_P INT, UPRAVA_V INT, TISK INT, EXPORT_EX INT,
                EXPORT_TEMPL INT, ODESLAT_EMAIL INT, OTEVRENI_DOC INT, ZOBRAZIT_TBL INT, UPRAVA_CISELNIKU INT, OTEVRENI_ADRESARE INT, UPRAVA_PSV INT);
                CREATE TABLE OSOBA (ID_OSOBA INTEGER PRIMARY KEY, ID_ROLE INT, LOGIN TEXT, HESLO TEXT, EMAIL TEXT, JMENO TEXT, PRIJMENI TEXT, POSLEDNI_LOGIN DATETIME,
                MAIL_HESLO TEXT, STAV INT, UPRAVA_PSV INT, UPRAVA_CISELNIKU INT, OTEVRENI_ADRESARE INT);
                CREATE TABLE ROLE_TABULKY (ID_ROLE INT, ID_TABULKY INT, ZOBRAZIT INT);
                CREATE TABLE DOKUMENT (MAIL_HESLO TEXT);
                INSERT INTO ROLE VALUES (3, 'Skladník', 0, 0, 1, 1, 0, 1, 0, 0, 1, 1, 0, 1, 0);
                INSERT INTO ROLE_TABULKY VALUES (3, 12, 1)");
            AdoSQLite a = new AdoSQLite { SetQuery = "INSERT INTO OSOBA (ID_OSOBA, ID_ROLE, LOGIN, HESLO, JMENO, STAV) VALUES (7, 3, 'novak', @HESLO, 'Jan', 1)" };
            // The program's own hash function produces HESLO, so the stored value is in the form
            // the login form compares against.
            a.AddParameter("HESLO", fce.GeneratePasswordHash2("Tajne heslo"));
            a.ExecuteCommand();

            using frmLogin f = new frmLogin("novak");
            f.Show();
            // A password one letter off must not close the dialog with OK.
            Find<TextBox>(f, "txtPsw").Text = "Tajne hesla";
            Find<Button>(f, "btnOK").PerformClick();
            Assert.NotEqual(DialogResult.OK, f.DialogResult);

            // Spaces around the password are accepted, which fits UtilityTests, where spacing and
            // letter case do not change the hash.
            Find<TextBox>(f, "txtPsw").Text = " Tajne heslo ";
            Find<Button>(f, "btnOK").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal((7, 3, "Skladník", "Jan"), (App.IdUser, App.IdRole, App.Role, App.Jmeno));
            // These flags come from role 3's ROLE row, so changing that INSERT changes the
            // expected values.
            Assert.Equal((false, false, true, false, true), (App.IsAdmin, App.DeleteRecord, App.CreateRecord, App.EnablePrint, App.EnableExportEx));
            Assert.Equal("12", App.dtTabulkyRole.Rows[0]["ID_TABULKY"].ToString());
        }

        [Fact]
        public void ExportOptionsAreSavedAndRestored()
        {
            EvEnv.FreshDb();
            // The config file is deleted first, so f2 can only show these options if f's OK wrote
            // them.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettings.File_Conf));
            DataGridView g = new DataGridView();
            foreach (string c in new[] { "ID", "Sklad", "Dodavatel" })
                g.Columns.Add(c, c);
            using (frmExport f = new frmExport(g, 5))
            {
                f.Show();
                Find<CheckBox>(f, "chkRozdelit").Checked = true;
                Find<CheckBox>(f, "chkSoucet").Checked = true;
                Find<ComboBox>(f, "cboCol").Text = "Dodavatel";
                // OK saves the ticked split and totals boxes and the chosen split column.
                Find<Button>(f, "btnOk").PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            using frmExport f2 = new frmExport(g, 5);
            f2.Show();
            // A new form on the same grid restores the totals choice and the split column.
            Assert.True(Find<CheckBox>(f2, "chkSoucet").Checked);
            Assert.Equal("Dodavatel", Find<ComboBox>(f2, "cboCol").Text);
        }
    }
}
