using System.Data;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>
    /// Náhled tabulky dat: nadpis okna (prázdný = "Náhled dat"), data a zda jsou jen pro čtení.
    /// </summary>
    public class frmNahled : Form
    {
        internal DataGridView dgv = new DataGridView();

        public frmNahled(string nadpis, DataTable data, bool readOnly)
        {
            Text = string.IsNullOrEmpty(nadpis) ? "Náhled dat" : nadpis;
            Size = new System.Drawing.Size(900, 500);
            ShowIcon = false;
            dgv.Dock = DockStyle.Fill;
            dgv.ReadOnly = readOnly;
            dgv.AllowUserToAddRows = !readOnly;
            dgv.DataSource = data;
            Controls.Add(dgv);
        }
    }
}
