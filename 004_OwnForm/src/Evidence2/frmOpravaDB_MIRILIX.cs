/*
 * Lets the user pick a source and a target record table, then copies item rows that are missing
 * from the matching target record. Load fills both combo boxes with values of the form
 * "id;tbName". The click handler validates both choices and walks each active source record
 * (Storno=0, col_StavZak not 2 or 7). For each one it looks for exactly one target record whose
 * link column holds the source ID. It copies source items absent from that target, matched by
 * col_VykresN and col_PorCisN, and links each copy in tb_a_SpojTab. All reads and writes go
 * through one AdoSQLite instance, ending in ConfirmTransaction on success or RejectTransaction in
 * the catch.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Evidence2
{
    public class frmOpravaDB_MIRILIX : Form
    {
        private System.ComponentModel.IContainer components;
        private Button btnOpravit;
        private BrisalioControls.MyComboBox cboT1;
        private BrisalioControls.MyComboBox cboT2;
        private Label label1;
        private Label label2;
        private ErrorProvider errorProvider1;

        public frmOpravaDB_MIRILIX()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            btnOpravit = new Button();
            cboT1 = new BrisalioControls.MyComboBox();
            cboT2 = new BrisalioControls.MyComboBox();
            label1 = new Label();
            label2 = new Label();
            errorProvider1 = new ErrorProvider(components);
            ((System.ComponentModel.ISupportInitialize)errorProvider1).BeginInit();
            SuspendLayout();
            // 
            // btnOpravit
            // 
            btnOpravit.Location = new System.Drawing.Point(461, 31);
            btnOpravit.Name = "btnOpravit";
            btnOpravit.Size = new System.Drawing.Size(75, 23);
            btnOpravit.TabIndex = 0;
            btnOpravit.Text = "Opravit";
            btnOpravit.UseVisualStyleBackColor = true;
            btnOpravit.Click += new EventHandler(btnOpravit_Click);
            // 
            // cboT1
            // 
            cboT1.BorderColor = System.Drawing.Color.Black;
            cboT1.BorderStyle = ButtonBorderStyle.Solid;
            cboT1.CrossDisabled = false;
            cboT1.FormattingEnabled = true;
            cboT1.Location = new System.Drawing.Point(12, 31);
            cboT1.Name = "cboT1";
            cboT1.Size = new System.Drawing.Size(179, 21);
            cboT1.TabIndex = 1;
            // 
            // cboT2
            // 
            cboT2.BorderColor = System.Drawing.Color.Black;
            cboT2.BorderStyle = ButtonBorderStyle.Solid;
            cboT2.CrossDisabled = false;
            cboT2.FormattingEnabled = true;
            cboT2.Location = new System.Drawing.Point(212, 31);
            cboT2.Name = "cboT2";
            cboT2.Size = new System.Drawing.Size(187, 21);
            cboT2.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 9);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(55, 13);
            label1.TabIndex = 2;
            label1.Text = "Tabulka 1";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(209, 9);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(55, 13);
            label2.TabIndex = 2;
            label2.Text = "Tabulka 2";
            // 
            // errorProvider1
            // 
            errorProvider1.ContainerControl = this;
            // 
            // frmOpravaDB_MIRILIX
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(553, 77);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(cboT2);
            Controls.Add(cboT1);
            Controls.Add(btnOpravit);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmOpravaDB_MIRILIX";
            ShowIcon = false;
            Text = "Oprava db pro MIRILIX";
            Load += new EventHandler(frmOpravaDB_MIRILIX_Load);
            ((System.ComponentModel.ISupportInitialize)errorProvider1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Counts validation failures in rChyb and shows each one through errorProvider1, so every
        /// problem is flagged at once before returning. Both selections must be present, non-empty
        /// and different.
        /// </summary>
        private void btnOpravit_Click(object sender, EventArgs e)
        {
            int rChyb = 0;
            errorProvider1.Clear();
            if (cboT1.SelectedValue == null) { errorProvider1.SetError(cboT1, "Vyberte tabulku!"); rChyb++; }
            else if (cboT1.SelectedValue.ToString() == "") { errorProvider1.SetError(cboT1, "Vyberte tabulku!"); rChyb++; }
            if (cboT2.SelectedValue == null) { errorProvider1.SetError(cboT2, "Vyberte tabulku!"); rChyb++; }
            else if (cboT2.SelectedValue.ToString() == "") { errorProvider1.SetError(cboT2, "Vyberte tabulku!"); rChyb++; }
            // Equals compares the two selected values, so two empty selections also hit this check
            // and add a third error on cboT1.
            if (Equals(cboT1.SelectedValue, cboT2.SelectedValue)) { errorProvider1.SetError(cboT1, "Tabulky nemůžou být shodné!"); rChyb++; }
            if (rChyb > 0) return;

            // A value such as "35;tb_b_Zakazky" splits into tmpId1 "35" and tmpTb1 "tb_b_Zakazky".
            // The checks above exclude the empty first entry, and every other value built by the
            // load query has both parts.
            string[] tmpIds1 = cboT1.SelectedValue.ToString().Split(';');
            string tmpId1 = tmpIds1[0];
            string tmpTb1 = tmpIds1[1];
            string[] tmpIds2 = cboT2.SelectedValue.ToString().Split(';');
            string tmpId2 = tmpIds2[0];
            string tmpTb2 = tmpIds2[1];

            if (MessageBox.Show($"Opravdu chcete spustit opravu?", "Dotaz", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) return;

            // The table name is placed in the SQL text because a name, unlike a value, cannot be
            // passed as a parameter.
            Ev.AdoSQLite ddSQLite = new Ev.AdoSQLite
            {
                SetQuery = $@"SELECT ID FROM {tmpTb1} WHERE Storno=0 AND col_StavZak NOT IN (2,7) ORDER BY Id;"
            };
            // Counts inserted item rows for the final message.
            int pocetPridanych = 0;
            try
            {
                DataTable tbZakazky = ddSQLite.ReturnDataTableTransaction();

                for (int i1 = 0; i1 < tbZakazky.Rows.Count; i1++)
                {
                    // Selects the items of source record @IdZ. These are rows of tb_b_Polozky
                    // linked in tb_a_SpojTab from a record of table @TbName with a link type whose
                    // table is tb_b_Polozky.
                    ddSQLite.SetQuery =
                    $@"select *
                        FROM tb_b_Polozky
                        WHERE Id IN (
		                        SELECT ST.Id_ZaznamuP
		                        FROM tb_a_SpojTab AS ST
		                        WHERE ST.Id_ZaznamuT = @IdZ AND ST.Id_Tabulky IN (
			                        SELECT Id
			                        FROM tb_a_tabulky
			                        WHERE tbName = @TbName
			                        )
			                        AND st.id_Typ IN (
			                        SELECT Id
			                        FROM tb_a_tabulky
			                        WHERE tbName = 'tb_b_Polozky'
			                        )
		                        ) ORDER BY Id";
                    ddSQLite.AddParameter("@IdZ", tbZakazky.Rows[i1][0].ToString(), false, false);
                    ddSQLite.AddParameter("@TbName", tmpTb1, false, false);
                    DataTable tbZakazkyPolozky = ddSQLite.ReturnDataTableTransaction();
                    int PolZaznamy = tbZakazkyPolozky.Rows.Count;
                    int OPolZaznamy = 0;

                    // The link column depends on the target table. It is col_CisloPoptavky for
                    // tb_b_Zakazky and tb_b_Nabidky, and col_CisloZak for every other table,
                    // including ones not listed.
                    string ObjednavkaCol_Id = "col_CisloZak";
                    if (tmpTb2 == "tb_b_Objednavky") ObjednavkaCol_Id = "col_CisloZak";
                    else if (tmpTb2 == "tb_b_Zakazky") ObjednavkaCol_Id = "col_CisloPoptavky";
                    else if (tmpTb2 == "tb_b_Nabidky") ObjednavkaCol_Id = "col_CisloPoptavky";
                    else if (tmpTb2 == "tb_b_DodListy") ObjednavkaCol_Id = "col_CisloZak";
                    else if (tmpTb2 == "tb_b_Faktury") ObjednavkaCol_Id = "col_CisloZak";

                    // Finds target records that are not cancelled and whose link column equals the
                    // source record's ID.
                    ddSQLite.SetQuery = $@"SELECT ID FROM {tmpTb2} WHERE Storno=0 AND {ObjednavkaCol_Id}=@Id;";
                    ddSQLite.AddParameter("@Id", tbZakazky.Rows[i1][0].ToString(), false, false);
                    DataTable tbObjednavka = ddSQLite.ReturnDataTableTransaction();
                    // Only a single match is handled; source records with zero or several target
                    // records are skipped without counting.
                    if (tbObjednavka.Rows.Count == 1)
                    {

                        // @IdZ now refers to the target record, so the same item query reads the
                        // target's items.
                        if (tbObjednavka.Rows.Count > 0) ddSQLite.AddParameter("@IdZ", tbObjednavka.Rows[0][0].ToString(), false, false);
                        else ddSQLite.AddParameter("@IdZ", 0, false, false);

                        ddSQLite.SetQuery =
                        $@"select *
                        FROM tb_b_Polozky
                        WHERE Id IN (
		                        SELECT ST.Id_ZaznamuP
		                        FROM tb_a_SpojTab AS ST
		                        WHERE ST.Id_ZaznamuT = @IdZ AND ST.Id_Tabulky IN (
			                        SELECT Id
			                        FROM tb_a_tabulky
			                        WHERE tbName = @TbName
			                        )
			                        AND st.id_Typ IN (
			                        SELECT Id
			                        FROM tb_a_tabulky
			                        WHERE tbName = 'tb_b_Polozky'
			                        )
		                        ) ORDER BY Id;";
                        ddSQLite.AddParameter("@TbName", tmpTb2, false, false);
                        DataTable tbObjednavkaPolozky = ddSQLite.ReturnDataTableTransaction();
                        OPolZaznamy = tbObjednavkaPolozky.Rows.Count;
                        //pokud je ve zdrojovém dokladu větší počet pozic, projdu je a zjistím, které pozice v cílovém dokladu chybí
                        if (PolZaznamy > OPolZaznamy)
                        {
                            // Each source item is looked up in the target items by drawing number
                            // and position number; only unmatched items are copied.
                            for (int i2 = 0; i2 < tbZakazkyPolozky.Rows.Count; i2++)
                            {
                                // Single quotes are doubled for the DataTable.Select filter, so a
                                // value like O'Brien becomes 'O''Brien' and stays one literal.
                                DataRow[] nalezeneRadky = tbObjednavkaPolozky.Select($@"col_VykresN = '{tbZakazkyPolozky.Rows[i2]["col_VykresN"].ToString().Replace("'", "''")}' AND col_PorCisN = '{tbZakazkyPolozky.Rows[i2]["col_PorCisN"].ToString().Replace("'", "''")}'");
                                if (nalezeneRadky == null || nalezeneRadky.Count() == 0)
                                {
                                    //pokud není zkopíruji ji do objednávky
                                    ddSQLite.SetQuery =
                                    $@"INSERT INTO tb_b_Polozky
		                                    (Id_Table
		                                    ,col_VykresN
		                                    ,col_PredmetN
		                                    ,col_ZakaznikN
		                                    ,col_PocetN
		                                    ,col_CenaEKsN
		                                    ,col_CenaEPolN
		                                    ,col_CenaKsN
		                                    ,col_KurzN
		                                    ,col_PoznamkaN		
		                                    ,col_PorCisN
		                                    ,col_NabCenaN
		                                    ,col_ZakazkaCOFN
		                                    ,col_CisloDodN) 
	                                      SELECT Id_Table
		                                    ,col_VykresN
		                                    ,col_PredmetN
		                                    ,col_ZakaznikN
		                                    ,col_PocetN
		                                    ,col_CenaEKsN
		                                    ,col_CenaEPolN
		                                    ,col_CenaKsN
		                                    ,col_KurzN
		                                    ,col_PoznamkaN		
		                                    ,col_PorCisN
		                                    ,col_NabCenaN
		                                    ,col_ZakazkaCOFN
		                                    ,col_CisloDodN FROM tb_b_Polozky WHERE id=@IdPol;";
                                    // Copies the listed columns of source item @IdPol into a new
                                    // tb_b_Polozky row; Id is left out, so the new row gets its
                                    // own key.
                                    ddSQLite.AddParameter("@IdPol", tbZakazkyPolozky.Rows[i2]["Id"].ToString(), false, false);
                                    ddSQLite.ExcecuteCommandTransaction();

                                    // The new item's ID is taken as MAX(ID) of tb_b_Polozky. This
                                    // depends on the insert just before it producing the highest
                                    // ID.
                                    ddSQLite.SetQuery =
                                    @"INSERT INTO tb_a_SpojTab	(Id_Tabulky, Id_ZaznamuT, Id_ZaznamuP, Id_Typ)
	                            VALUES
		                            (@Id_Tabulky, @Id_ZaznamuT, (SELECT MAX(ID) FROM tb_b_Polozky),  @Id_Typ)";

                                    // Links the copied item to the target record, using the target
                                    // table's ID from the "id;tbName" value and the polOvj link
                                    // type.
                                    ddSQLite.AddParameter("@Id_Tabulky", tmpId2);
                                    ddSQLite.AddParameter("@Id_ZaznamuT", tbObjednavka.Rows[0][0].ToString());
                                    ddSQLite.AddParameter("@Id_Typ", (int)Ev.IdTypSpoj.polOvj);
                                    ddSQLite.ExcecuteCommandTransaction();


                                    pocetPridanych++;

                                }
                            }
                        }
                        
                    }


                }

                // Commits only after every source record is processed, so an exception anywhere
                // rolls back all copies and links made in this run.
                ddSQLite.ConfirmTransaction();
                MessageBox.Show($@"Hotovo
Počet přidaných záznamů: {pocetPridanych}", Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception s1)
            {
                // Undoes the whole run and shows only the exception message.
                ddSQLite.RejectTransaction();
                MessageBox.Show(s1.Message, Ev.App.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

            }
        }

        /// <summary>
        /// Fills both table pickers and preselects tb_b_Zakazky as source and tb_b_Objednavky as
        /// target.
        /// </summary>
        private void frmOpravaDB_MIRILIX_Load(object sender, EventArgs e)
        {
            // The blank first row gives an empty choice that validation rejects; an empty Nazev
            // sorts before the other names. Each Id joins the table's id and tbName with ';',
            // which the click handler splits again.
            Ev.AdoSQLite ddSQLite = new Ev.AdoSQLite
            {
                SetQuery = @"SELECT '' AS Id, '' AS Nazev
                            UNION
                            SELECT id || ';' || tbName AS Id , Nazev FROM tb_a_tabulky WHERE Typ <> 'TabZazn' AND STorno = 0
                            ORDER BY Nazev;"
            };
            // Two separate DataTables are loaded so the combos do not share one binding position.
            // With a single source, choosing in one combo would move the other.
            DataTable tbTabulky1 = ddSQLite.ReturnDataTable();
            DataTable tbTabulky2 = ddSQLite.ReturnDataTable();

            cboT1.DataSource = tbTabulky1;
            cboT1.DisplayMember = "Nazev";
            cboT1.ValueMember = "Id";
            cboT1.SelectedValue = "35;tb_b_Zakazky";

            cboT2.DataSource = tbTabulky2;
            cboT2.DisplayMember = "Nazev";
            cboT2.ValueMember = "Id";
            cboT2.SelectedValue = "59;tb_b_Objednavky";
        }
    }
}
