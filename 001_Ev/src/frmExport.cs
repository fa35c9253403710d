/*
 * Shows export options for a DataGridView and saves them between openings. On load it fills the
 * picture-size list and restores saved control states. It then fills two split-column lists from
 * the grid headers and restores the split columns saved for this table id. OK checks the split
 * choice, saves the states and both split texts, and sets DialogResult.OK. Cancel saves only the
 * control states and closes.
 */
using System;
using System.Windows.Forms;
using BrisalioControls;

namespace Ev
{
    public partial class frmExport : Form
    {
        DataGridView _dgv = null;
        string strBarvaCtverec = string.Empty;
        private bool _isLoadCulture = true;
        /// <summary>
        /// Suffix of the XML node names, so each table keeps its own split columns.
        /// </summary>
        private int _id_Table = -1;

        public frmExport(DataGridView dgv, int id_Table)
        {
            InitializeComponent();
            _dgv = dgv;
            _id_Table = id_Table;
        }

        private void frmExport_Load(object sender, EventArgs e)
        {
            cboVelikost.Items.Add("šířky sloupců rozšířit na šířku okna xls");
            cboVelikost.Items.Add("jen šířky nastavené v zobrazení tabulky");
            cboVelikost.Items.Add("zvětšení na šířku okna xls");

            // Set before the saved states are loaded, so it is the value when nothing replaces it.
            cboVelikost.SelectedIndex = 0;

            saveAndLoadFrm set = new saveAndLoadFrm();
            set.Path = fce.pathToFile();
            set.LoadFormControls(this);

            // Blank first entry lets the second split column be left empty.
            cboCol2.Items.Add(string.Empty);

            // Starts at 1, so grid column 0 is never offered; cboCol item i-1 is grid column i.
            for (int i = 1; i < _dgv.Columns.Count; i++)
            {
                cboCol.Items.Add(_dgv.Columns[i].HeaderText);
                cboCol2.Items.Add(_dgv.Columns[i].HeaderText);
            }

            cXML cXml = new cXML();
            cXml.Path = fce.pathToFile();

            // The stored values are header texts, matched by text below.
            string CboColIndex = cXml.GetValueFromNod(AppSettings.RootNode + "/cboCol_Index" + _id_Table.ToString());
            string CboCol2Index = cXml.GetValueFromNod((AppSettings.RootNode + "/cboCol2_Index" + _id_Table.ToString()));

            _isLoadCulture = false;
            if (!string.IsNullOrEmpty(CboColIndex))
            {
                // On a DropDownList, an unmatched Text leaves the list empty, so the code falls
                // back to item 0, which is blank for cboCol2.
                cboCol.Text = CboColIndex;

                if (cboCol.Text == string.Empty)
                    cboCol.SelectedIndex = 0;
            }
            if (!string.IsNullOrEmpty(CboCol2Index))
            {
                cboCol2.Text = CboCol2Index;
                if (cboCol2.Text == string.Empty)
                    cboCol2.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shared by both format buttons; the column, split and picture options are enabled only
        /// for xlsx.
        /// </summary>
        private void AnoNeVybrSloupce(object sender, EventArgs e)
        {
            grpSloupce.Enabled = rbXlsx.Checked;
            grpRozdelit.Enabled = rbXlsx.Checked;

            chkVcObrazku.Enabled = rbXlsx.Checked;
            chkVcObrazku.Enabled = rbXlsx.Checked;
        }

        private void ChkRozdelitCheckedChanged(object sender, EventArgs e)
        {
            cboCol.Visible = chkRozdelit.Checked;
            cboCol2.Visible = chkRozdelit.Checked;

            grpRozdelit.Invalidate();
        }

        /// <summary>
        /// Control states are saved on cancel too, but the split-column texts are not.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            saveAndLoadFrm set = new saveAndLoadFrm();
            set.Path = fce.pathToFile();
            set.SaveFormControls(this);

            this.Close();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (chkRozdelit.Checked)
            {
                int Chyby = 0;

                // Clears marks left by an earlier OK click.
                errpRozdelit.Clear();

                if (cboCol.Text == string.Empty)
                {
                    errpRozdelit.SetError(cboCol, "prvotní sloupec pro rozdělít nesmí být prázdný");
                    Chyby++;
                }

                // Two empty lists fail both checks; a chosen first column with a blank second
                // passes.
                if (cboCol.Text == cboCol2.Text)
                {
                    errpRozdelit.SetError(cboCol2, "druhý rozdělující sloupec nesmí být stejný jako první");
                    Chyby++;
                }

                if (Chyby > 0)
                    return;
            }

            saveAndLoadFrm set = new saveAndLoadFrm();
            set.Path = fce.pathToFile();
            set.SaveFormControls(this);

            cXML cXml = new cXML();
            cXml.Path = fce.pathToFile();

            cXml.WriteValue(AppSettings.RootNode + "/cboCol_Index" + _id_Table.ToString(), cboCol.Text);
            cXml.WriteValue(AppSettings.RootNode + "/cboCol2_Index" + _id_Table.ToString(), cboCol2.Text);

            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
            return;

        }

        /// <summary>
        /// Wired to the picture checkbox: the size list is usable only while pictures are included.
        /// </summary>
        private void ChkSoucetCheckedChanged(object sender, EventArgs e)
        {
            cboVelikost.Enabled = chkVcObrazku.Checked;
        }
    }
}
