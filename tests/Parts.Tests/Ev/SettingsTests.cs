/*
 * Checks where AppSettings keeps values. Global values go to an XML config. User values go to the
 * registry, but to the user XML when the app is portable. It also checks that a licence key
 * encrypted with another key leaves the licence at Lite. Last, SaveSettingsToXML stores a form's
 * size and window state under the form's name.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Ev;
using Utility.ModifyRegistry;
using Xunit;

namespace Parts.Tests.Ev
{
    [Collection("Ev")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsGoToTheXmlConfigOrTheRegistry()
        {
            EvEnv.FreshDb();
            AppSettings.WriteValueToGlobalXML("4711Test", "global", null);
            Assert.Equal("global", AppSettings.GetValueFromGlobalXML("4711Test"));

            AppSettings.WriteValueToUserXML("Zkouska", "registr");
            Assert.Equal("registr", new ModifyRegistry().Read("Zkouska"));
            try
            {
                AppSettings.App_IsPortable = true;
                AppSettings.WriteValueToUserXML("Zkouska", "prenosne");
                Assert.Equal("prenosne", AppSettings.GetValueFromUserXML("Zkouska"));
                // The registry still holds the earlier value, so the portable write went only to
                // the XML.
                Assert.Equal("registr", new ModifyRegistry().Read("Zkouska"));
            }
            finally
            {
                AppSettings.App_IsPortable = false;
            }
        }

        [Fact]
        public void AStoredKeyThatDoesNotDecodeLeavesLite()
        {
            EvEnv.FreshDb();
            ModifyRegistry reg = new ModifyRegistry();
            // The value is encrypted with a key the program does not use, so it cannot be decoded
            // when LoadSettings reads it.
            reg.Write(AppSettings.RegKey.Key.ToString(), fce.Encrypt("A|1|Firma|5|1.1.2020|0", "jiny klic", true));
            try
            {
                AppSettings.LoadSettings();
                Assert.Equal(Verze.Lite.ToString(), AppSettings.App_TypeOfLicence);
                Assert.False(AppSettings.App_IsUltimate);
                Assert.False(fce.KontrolaLicence(false));
            }
            finally
            {
                // The stored key is emptied again so later tests do not load it.
                reg.Write(AppSettings.RegKey.Key.ToString(), string.Empty);
            }
        }

        [Fact]
        public void FormSizeAndStateAreSavedAndRestored()
        {
            string file = Path.Combine(EvEnv.Dir, "form.xml");
            using Form f = new Form { Name = "frmTest", Width = 420, Height = 310 };
            // Entries are found by form Name, so a second form with the same name reads the first
            // form's size.
            new SaveSettingsToXML(file).SaveFormSize(f);
            using Form g = new Form { Name = "frmTest" };
            new SaveSettingsToXML(file).GetFormSize(g);
            Assert.Equal((420, 310), (g.Width, g.Height));
            f.WindowState = FormWindowState.Maximized;
            new SaveSettingsToXML(file).SaveFormSize(f);
            // g does not set its own state, so only the stored value can make it Maximized.
            new SaveSettingsToXML(file).GetFormSize(g);
            Assert.Equal(FormWindowState.Maximized, g.WindowState);
        }
    }
}
