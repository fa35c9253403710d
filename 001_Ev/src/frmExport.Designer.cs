namespace Ev
{
    partial class frmExport
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExport));
            this.btnCancel = new BrisalioControls.MyButton();
            this.imlTlacitka = new System.Windows.Forms.ImageList(this.components);
            this.btnOk = new BrisalioControls.MyButton();
            this.lblNadpis = new BrisalioControls.MylblGradient();
            this.rbXlsx = new System.Windows.Forms.RadioButton();
            this.grpFormat = new BrisalioControls.MyGroupBoxMOD();
            this.rbCsv = new System.Windows.Forms.RadioButton();
            this.grpSloupce = new BrisalioControls.MyGroupBoxMOD();
            this.rbVse = new System.Windows.Forms.RadioButton();
            this.rbJenVidit = new System.Windows.Forms.RadioButton();
            this.grpRozdelit = new BrisalioControls.MyGroupBoxMOD();
            this.chkRozdelit = new System.Windows.Forms.CheckBox();
            this.cboCol = new BrisalioControls.MyComboBox();
            this.grpVystup = new BrisalioControls.MyGroupBoxMOD();
            this.rbOpenTmp = new System.Windows.Forms.RadioButton();
            this.rbExportDoSouboru = new System.Windows.Forms.RadioButton();
            this.errpRozdelit = new System.Windows.Forms.ErrorProvider(this.components);
            this.chkVcObrazku = new System.Windows.Forms.CheckBox();
            this.cboVelikost = new BrisalioControls.MyComboBox();
            this.chkSoucet = new System.Windows.Forms.CheckBox();
            this.chkOnlySelected = new System.Windows.Forms.CheckBox();
            this.cboCol2 = new BrisalioControls.MyComboBox();
            this.chkZahlavi = new System.Windows.Forms.CheckBox();
            this.grpFormat.SuspendLayout();
            this.grpSloupce.SuspendLayout();
            this.grpRozdelit.SuspendLayout();
            this.grpVystup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errpRozdelit)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Gainsboro;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.ImageIndex = 1;
            this.btnCancel.ImageList = this.imlTlacitka;
            this.btnCancel.Location = new System.Drawing.Point(423, 368);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.RoundCorners = BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight | BrisalioControls.Corners.BottomLeft | BrisalioControls.Corners.BottomRight;
            this.btnCancel.Size = new System.Drawing.Size(101, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Storno";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // imlTlacitka
            // 
            this.imlTlacitka.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imlTlacitka.ImageStream")));
            this.imlTlacitka.TransparentColor = System.Drawing.Color.Transparent;
            this.imlTlacitka.Images.SetKeyName(0, "ok.png");
            this.imlTlacitka.Images.SetKeyName(1, "cancel.png");
            // 
            // btnOk
            // 
            this.btnOk.BackColor = System.Drawing.Color.Gainsboro;
            this.btnOk.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOk.ImageIndex = 0;
            this.btnOk.ImageList = this.imlTlacitka;
            this.btnOk.Location = new System.Drawing.Point(423, 339);
            this.btnOk.Name = "btnOk";
            this.btnOk.RoundCorners = BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight | BrisalioControls.Corners.BottomLeft | BrisalioControls.Corners.BottomRight;
            this.btnOk.Size = new System.Drawing.Size(101, 23);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lblNadpis
            // 
            this.lblNadpis.Barva1 = System.Drawing.Color.DimGray;
            this.lblNadpis.Barva2 = System.Drawing.Color.Black;
            this.lblNadpis.BarvaPera = System.Drawing.Color.Black;
            this.lblNadpis.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblNadpis.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblNadpis.ForeColor = System.Drawing.Color.White;
            this.lblNadpis.LinGradMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            this.lblNadpis.Location = new System.Drawing.Point(0, 0);
            this.lblNadpis.Name = "lblNadpis";
            this.lblNadpis.Size = new System.Drawing.Size(531, 49);
            this.lblNadpis.TabIndex = 19;
            this.lblNadpis.Text = "Export tabulky";
            this.lblNadpis.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // rbXlsx
            // 
            this.rbXlsx.AutoSize = true;
            this.rbXlsx.Checked = true;
            this.rbXlsx.Location = new System.Drawing.Point(22, 24);
            this.rbXlsx.Name = "rbXlsx";
            this.rbXlsx.Size = new System.Drawing.Size(139, 17);
            this.rbXlsx.TabIndex = 0;
            this.rbXlsx.TabStop = true;
            this.rbXlsx.Text = "Excel (xlsx)";
            this.rbXlsx.UseVisualStyleBackColor = true;
            this.rbXlsx.CheckedChanged += new System.EventHandler(this.AnoNeVybrSloupce);
            // 
            // grpFormat
            // 
            this.grpFormat.BorderColor = System.Drawing.SystemColors.ControlDarkDark;
            this.grpFormat.BorderColorLight = System.Drawing.SystemColors.ControlLightLight;
            this.grpFormat.BorderRadius = 1;
            this.grpFormat.Controls.Add(this.rbCsv);
            this.grpFormat.Controls.Add(this.rbXlsx);
            this.grpFormat.Location = new System.Drawing.Point(14, 118);
            this.grpFormat.Name = "grpFormat";
            this.grpFormat.Size = new System.Drawing.Size(510, 60);
            this.grpFormat.TabIndex = 1;
            this.grpFormat.TabStop = false;
            this.grpFormat.Text = "Formát";
            // 
            // rbCsv
            // 
            this.rbCsv.AutoSize = true;
            this.rbCsv.Location = new System.Drawing.Point(266, 24);
            this.rbCsv.Name = "rbCsv";
            this.rbCsv.Size = new System.Drawing.Size(197, 17);
            this.rbCsv.TabIndex = 1;
            this.rbCsv.Text = "Text oddělený středníkem (csv)";
            this.rbCsv.UseVisualStyleBackColor = true;
            this.rbCsv.CheckedChanged += new System.EventHandler(this.AnoNeVybrSloupce);
            // 
            // grpSloupce
            // 
            this.grpSloupce.BorderColor = System.Drawing.SystemColors.ControlDarkDark;
            this.grpSloupce.BorderColorLight = System.Drawing.SystemColors.ControlLightLight;
            this.grpSloupce.BorderRadius = 1;
            this.grpSloupce.Controls.Add(this.rbVse);
            this.grpSloupce.Controls.Add(this.rbJenVidit);
            this.grpSloupce.Location = new System.Drawing.Point(14, 184);
            this.grpSloupce.Name = "grpSloupce";
            this.grpSloupce.Size = new System.Drawing.Size(510, 60);
            this.grpSloupce.TabIndex = 2;
            this.grpSloupce.TabStop = false;
            this.grpSloupce.Text = "Sloupce";
            // 
            // rbVse
            // 
            this.rbVse.AutoSize = true;
            this.rbVse.Checked = true;
            this.rbVse.Location = new System.Drawing.Point(22, 24);
            this.rbVse.Name = "rbVse";
            this.rbVse.Size = new System.Drawing.Size(106, 17);
            this.rbVse.TabIndex = 1;
            this.rbVse.TabStop = true;
            this.rbVse.Text = "Všechny sloupce";
            this.rbVse.UseVisualStyleBackColor = true;
            // 
            // rbJenVidit
            // 
            this.rbJenVidit.AutoSize = true;
            this.rbJenVidit.Location = new System.Drawing.Point(266, 24);
            this.rbJenVidit.Name = "rbJenVidit";
            this.rbJenVidit.Size = new System.Drawing.Size(124, 17);
            this.rbJenVidit.TabIndex = 2;
            this.rbJenVidit.Text = "Jen viditelné sloupce";
            this.rbJenVidit.UseVisualStyleBackColor = true;
            // 
            // grpRozdelit
            // 
            this.grpRozdelit.BorderColor = System.Drawing.SystemColors.ControlDarkDark;
            this.grpRozdelit.BorderColorLight = System.Drawing.SystemColors.ControlLightLight;
            this.grpRozdelit.BorderRadius = 1;
            this.grpRozdelit.Controls.Add(this.chkRozdelit);
            this.grpRozdelit.Controls.Add(this.cboCol2);
            this.grpRozdelit.Controls.Add(this.cboCol);
            this.grpRozdelit.Location = new System.Drawing.Point(14, 250);
            this.grpRozdelit.Name = "grpRozdelit";
            this.grpRozdelit.Size = new System.Drawing.Size(510, 56);
            this.grpRozdelit.TabIndex = 3;
            this.grpRozdelit.TabStop = false;
            this.grpRozdelit.Text = "Rozdělení";
            // 
            // chkRozdelit
            // 
            this.chkRozdelit.AutoSize = true;
            this.chkRozdelit.Location = new System.Drawing.Point(22, 24);
            this.chkRozdelit.Name = "chkRozdelit";
            this.chkRozdelit.Size = new System.Drawing.Size(132, 17);
            this.chkRozdelit.TabIndex = 3;
            this.chkRozdelit.Text = "Rozdělit podle sloupce";
            this.chkRozdelit.UseVisualStyleBackColor = true;
            this.chkRozdelit.CheckedChanged += new System.EventHandler(this.ChkRozdelitCheckedChanged);
            // 
            // cboCol
            // 
            this.cboCol.BorderColor = System.Drawing.Color.Black;
            this.cboCol.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cboCol.CrossDisabled = false;
            this.cboCol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCol.FormattingEnabled = true;
            this.cboCol.Location = new System.Drawing.Point(162, 20);
            this.cboCol.Name = "cboCol";
            this.cboCol.Size = new System.Drawing.Size(168, 21);
            this.cboCol.TabIndex = 28;
            this.cboCol.Visible = false;
            // 
            // grpVystup
            // 
            this.grpVystup.BorderColor = System.Drawing.SystemColors.ControlDarkDark;
            this.grpVystup.BorderColorLight = System.Drawing.SystemColors.ControlLightLight;
            this.grpVystup.BorderRadius = 1;
            this.grpVystup.Controls.Add(this.rbOpenTmp);
            this.grpVystup.Controls.Add(this.rbExportDoSouboru);
            this.grpVystup.Location = new System.Drawing.Point(14, 52);
            this.grpVystup.Name = "grpVystup";
            this.grpVystup.Size = new System.Drawing.Size(510, 60);
            this.grpVystup.TabIndex = 0;
            this.grpVystup.TabStop = false;
            this.grpVystup.Text = "Výstup";
            // 
            // rbOpenTmp
            // 
            this.rbOpenTmp.AutoSize = true;
            this.rbOpenTmp.Location = new System.Drawing.Point(266, 24);
            this.rbOpenTmp.Name = "rbOpenTmp";
            this.rbOpenTmp.Size = new System.Drawing.Size(137, 17);
            this.rbOpenTmp.TabIndex = 71;
            this.rbOpenTmp.Text = "Otevřít dočasný soubor";
            this.rbOpenTmp.UseVisualStyleBackColor = true;
            // 
            // rbExportDoSouboru
            // 
            this.rbExportDoSouboru.AutoSize = true;
            this.rbExportDoSouboru.Checked = true;
            this.rbExportDoSouboru.Location = new System.Drawing.Point(22, 24);
            this.rbExportDoSouboru.Name = "rbExportDoSouboru";
            this.rbExportDoSouboru.Size = new System.Drawing.Size(107, 17);
            this.rbExportDoSouboru.TabIndex = 70;
            this.rbExportDoSouboru.TabStop = true;
            this.rbExportDoSouboru.Text = "Uložit do souboru";
            this.rbExportDoSouboru.UseVisualStyleBackColor = true;
            // 
            // errpRozdelit
            // 
            this.errpRozdelit.ContainerControl = this;
            // 
            // chkVcObrazku
            // 
            this.chkVcObrazku.AutoSize = true;
            this.chkVcObrazku.Location = new System.Drawing.Point(14, 318);
            this.chkVcObrazku.Name = "chkVcObrazku";
            this.chkVcObrazku.Size = new System.Drawing.Size(187, 17);
            this.chkVcObrazku.TabIndex = 29;
            this.chkVcObrazku.Text = "Včetně obrázků, velikost:";
            this.chkVcObrazku.UseVisualStyleBackColor = true;
            this.chkVcObrazku.CheckedChanged += new System.EventHandler(this.ChkSoucetCheckedChanged);
            // 
            // cboVelikost
            // 
            this.cboVelikost.BorderColor = System.Drawing.Color.Black;
            this.cboVelikost.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cboVelikost.CrossDisabled = false;
            this.cboVelikost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboVelikost.FormattingEnabled = true;
            this.cboVelikost.Location = new System.Drawing.Point(231, 314);
            this.cboVelikost.Name = "cboVelikost";
            this.cboVelikost.Size = new System.Drawing.Size(113, 21);
            this.cboVelikost.TabIndex = 28;
            // 
            // chkSoucet
            // 
            this.chkSoucet.AutoSize = true;
            this.chkSoucet.Location = new System.Drawing.Point(14, 341);
            this.chkSoucet.Name = "chkSoucet";
            this.chkSoucet.Size = new System.Drawing.Size(220, 17);
            this.chkSoucet.TabIndex = 30;
            this.chkSoucet.Text = "Součet číselných sloupců";
            this.chkSoucet.UseVisualStyleBackColor = true;
            // 
            // chkOnlySelected
            // 
            this.chkOnlySelected.AutoSize = true;
            this.chkOnlySelected.Location = new System.Drawing.Point(350, 316);
            this.chkOnlySelected.Name = "chkOnlySelected";
            this.chkOnlySelected.Size = new System.Drawing.Size(165, 17);
            this.chkOnlySelected.TabIndex = 31;
            this.chkOnlySelected.Text = "Jen vybrané řádky";
            this.chkOnlySelected.UseVisualStyleBackColor = true;
            this.chkOnlySelected.Visible = false;
            // 
            // cboCol2
            // 
            this.cboCol2.BorderColor = System.Drawing.Color.Black;
            this.cboCol2.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cboCol2.CrossDisabled = false;
            this.cboCol2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCol2.FormattingEnabled = true;
            this.cboCol2.Location = new System.Drawing.Point(336, 20);
            this.cboCol2.Name = "cboCol2";
            this.cboCol2.Size = new System.Drawing.Size(168, 21);
            this.cboCol2.TabIndex = 28;
            this.cboCol2.Visible = false;
            // 
            // chkZahlavi
            // 
            this.chkZahlavi.AutoSize = true;
            this.chkZahlavi.Location = new System.Drawing.Point(14, 364);
            this.chkZahlavi.Name = "chkZahlavi";
            this.chkZahlavi.Size = new System.Drawing.Size(224, 17);
            this.chkZahlavi.TabIndex = 30;
            this.chkZahlavi.Text = "Záhlaví tabulky";
            this.chkZahlavi.UseVisualStyleBackColor = true;
            // 
            // frmExport
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(531, 400);
            this.Controls.Add(this.chkOnlySelected);
            this.Controls.Add(this.chkZahlavi);
            this.Controls.Add(this.chkSoucet);
            this.Controls.Add(this.chkVcObrazku);
            this.Controls.Add(this.cboVelikost);
            this.Controls.Add(this.grpRozdelit);
            this.Controls.Add(this.grpSloupce);
            this.Controls.Add(this.grpVystup);
            this.Controls.Add(this.grpFormat);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblNadpis);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmExport";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export tabulky";
            this.Load += new System.EventHandler(this.frmExport_Load);
            this.grpFormat.ResumeLayout(false);
            this.grpFormat.PerformLayout();
            this.grpSloupce.ResumeLayout(false);
            this.grpSloupce.PerformLayout();
            this.grpRozdelit.ResumeLayout(false);
            this.grpRozdelit.PerformLayout();
            this.grpVystup.ResumeLayout(false);
            this.grpVystup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errpRozdelit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private BrisalioControls.MyButton btnCancel;
        private System.Windows.Forms.ImageList imlTlacitka;
        private BrisalioControls.MyButton btnOk;
        private BrisalioControls.MylblGradient lblNadpis;
        private BrisalioControls.MyGroupBoxMOD grpFormat;
        private BrisalioControls.MyGroupBoxMOD grpSloupce;
        public System.Windows.Forms.RadioButton rbXlsx;
        public System.Windows.Forms.RadioButton rbCsv;
        public System.Windows.Forms.RadioButton rbVse;
        public System.Windows.Forms.RadioButton rbJenVidit;
        private BrisalioControls.MyGroupBoxMOD grpRozdelit;
        private BrisalioControls.MyGroupBoxMOD grpVystup;
        public System.Windows.Forms.RadioButton rbOpenTmp;
        public System.Windows.Forms.RadioButton rbExportDoSouboru;
        public System.Windows.Forms.CheckBox chkRozdelit;
        public BrisalioControls.MyComboBox cboCol;
        private System.Windows.Forms.ErrorProvider errpRozdelit;
        public System.Windows.Forms.CheckBox chkVcObrazku;
        public BrisalioControls.MyComboBox cboVelikost;
        public System.Windows.Forms.CheckBox chkSoucet;
        public System.Windows.Forms.CheckBox chkOnlySelected;
        public BrisalioControls.MyComboBox cboCol2;
        public System.Windows.Forms.CheckBox chkZahlavi;
    }
}
