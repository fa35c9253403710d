/*
 * Lays out in code a fixed-size dialog with a message, which includes App.WebAddressOrder, and an
 * OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>Notice that the function is not part of the Lite edition (fce.KontrolaLicence).</summary>
    public class frmHlaska : Form
    {
        public frmHlaska()
        {
            Text = App.AppName;
            ClientSize = new Size(360, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            Label lbl = new Label { Text = "Tato funkce není ve verzi Lite dostupná.\nVerzi Pro nebo Ultimate lze objednat na " + App.WebAddressOrder, Location = new Point(12, 12), Size = new Size(336, 50) };
            // Under ShowDialog the button's DialogResult closes the dialog, and AcceptButton makes
            // Enter do the same.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(273, 75) };
            Controls.Add(lbl);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
