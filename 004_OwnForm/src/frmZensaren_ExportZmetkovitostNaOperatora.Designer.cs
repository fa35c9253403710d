namespace OwnForm
{
    partial class frmZensaren_ExportZmetkovitostNaOperatora
    {
        /// <summary>
        /// Vyžaduje se proměnná návrháře.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Uvolněte všechny používané prostředky.
        /// </summary>
        /// <param name="disposing">true, pokud by se měl spravovaný prostředek odstranit; jinak false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Kód vygenerovaný pomocí Návrháře formulářů systému Windows

        /// <summary>
        /// Metoda vyžadovaná pro podporu Návrháře - neupravovat
        /// obsah této metody v editoru kódu.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnZavrit = new BrisalioControls.MyButton();
            this.btnExportExcel = new BrisalioControls.MyButton();
            this.lblHlavicka = new BrisalioControls.lblGradient();
            this.label2 = new System.Windows.Forms.Label();
            this.cboRok = new BrisalioControls.MyComboBox();
            this.cbo_Operator = new BrisalioControls.MyComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.label3 = new System.Windows.Forms.Label();
            this.cbo_CisSkupiny = new BrisalioControls.MyComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnZavrit
            // 
            this.btnZavrit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnZavrit.BackColor = System.Drawing.Color.Gainsboro;
            this.btnZavrit.Location = new System.Drawing.Point(347, 88);
            this.btnZavrit.Name = "btnZavrit";
            this.btnZavrit.RoundCorners = ((BrisalioControls.Corners)((((BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight) 
            | BrisalioControls.Corners.BottomLeft) 
            | BrisalioControls.Corners.BottomRight)));
            this.btnZavrit.Size = new System.Drawing.Size(130, 23);
            this.btnZavrit.TabIndex = 4;
            this.btnZavrit.Text = "&Zavřít";
            this.btnZavrit.Click += new System.EventHandler(this.btnZavrit_Click);
            // 
            // btnExportExcel
            // 
            this.btnExportExcel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExportExcel.BackColor = System.Drawing.Color.Gainsboro;
            this.btnExportExcel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnExportExcel.Location = new System.Drawing.Point(347, 56);
            this.btnExportExcel.Name = "btnExportExcel";
            this.btnExportExcel.RoundCorners = ((BrisalioControls.Corners)((((BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight) 
            | BrisalioControls.Corners.BottomLeft) 
            | BrisalioControls.Corners.BottomRight)));
            this.btnExportExcel.Size = new System.Drawing.Size(130, 23);
            this.btnExportExcel.TabIndex = 3;
            this.btnExportExcel.Text = "Export do Excelu";
            this.btnExportExcel.Click += new System.EventHandler(this.btnExportExcel_Click);
            // 
            // lblHlavicka
            // 
            this.lblHlavicka.Barva1 = System.Drawing.Color.DarkGray;
            this.lblHlavicka.Barva2 = System.Drawing.Color.DarkGray;
            this.lblHlavicka.BarvaPera = System.Drawing.Color.Black;
            this.lblHlavicka.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHlavicka.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblHlavicka.ForeColor = System.Drawing.Color.Black;
            this.lblHlavicka.LinGradMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            this.lblHlavicka.Location = new System.Drawing.Point(0, 0);
            this.lblHlavicka.Name = "lblHlavicka";
            this.lblHlavicka.Size = new System.Drawing.Size(489, 36);
            this.lblHlavicka.TabIndex = 41;
            this.lblHlavicka.Text = "NOK - Zmetkovitost dle operátora- export do Excelu";
            this.lblHlavicka.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 86);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 13);
            this.label2.TabIndex = 36;
            this.label2.Text = "Operátor";
            // 
            // cboRok
            // 
            this.cboRok.BorderColor = System.Drawing.Color.Black;
            this.cboRok.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cboRok.CrossDisabled = false;
            this.cboRok.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboRok.FormattingEnabled = true;
            this.cboRok.Location = new System.Drawing.Point(101, 110);
            this.cboRok.Name = "cboRok";
            this.cboRok.Size = new System.Drawing.Size(211, 21);
            this.cboRok.TabIndex = 2;
            // 
            // cbo_Operator
            // 
            this.cbo_Operator.BorderColor = System.Drawing.Color.Black;
            this.cbo_Operator.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cbo_Operator.CrossDisabled = false;
            this.cbo_Operator.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbo_Operator.FormattingEnabled = true;
            this.cbo_Operator.Location = new System.Drawing.Point(101, 83);
            this.cbo_Operator.Name = "cbo_Operator";
            this.cbo_Operator.Size = new System.Drawing.Size(211, 21);
            this.cbo_Operator.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 113);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(27, 13);
            this.label1.TabIndex = 42;
            this.label1.Text = "Rok";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 59);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(70, 13);
            this.label3.TabIndex = 43;
            this.label3.Text = "Číslo skupiny";
            // 
            // cbo_CisSkupiny
            // 
            this.cbo_CisSkupiny.BorderColor = System.Drawing.Color.Black;
            this.cbo_CisSkupiny.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cbo_CisSkupiny.CrossDisabled = false;
            this.cbo_CisSkupiny.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbo_CisSkupiny.FormattingEnabled = true;
            this.cbo_CisSkupiny.Location = new System.Drawing.Point(101, 56);
            this.cbo_CisSkupiny.Name = "cbo_CisSkupiny";
            this.cbo_CisSkupiny.Size = new System.Drawing.Size(211, 21);
            this.cbo_CisSkupiny.TabIndex = 0;
            // 
            // frmZensaren_ExportZmetkovitostNaOperatora
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 152);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cbo_CisSkupiny);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnZavrit);
            this.Controls.Add(this.btnExportExcel);
            this.Controls.Add(this.lblHlavicka);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cboRok);
            this.Controls.Add(this.cbo_Operator);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmZensaren_ExportZmetkovitostNaOperatora";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "NOK - Zmetkovitost dle operátora- export do Excelu";
            this.Load += new System.EventHandler(this.frmZensaren_ExportZmetkovitostNaOperatora_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private BrisalioControls.MyButton btnZavrit;
        private BrisalioControls.MyButton btnExportExcel;
        private BrisalioControls.lblGradient lblHlavicka;
        private System.Windows.Forms.Label label2;
        private BrisalioControls.MyComboBox cboRok;
        private BrisalioControls.MyComboBox cbo_Operator;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.Label label3;
        private BrisalioControls.MyComboBox cbo_CisSkupiny;
    }
}
