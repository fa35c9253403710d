namespace OwnForm
{
    partial class frmZensaren_ExportZmetkovitost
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
            this.label2 = new System.Windows.Forms.Label();
            this.cbo_CisSkupiny = new BrisalioControls.MyComboBox();
            this.cboRok = new BrisalioControls.MyComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnZavrit = new BrisalioControls.MyButton();
            this.btnExportExcel = new BrisalioControls.MyButton();
            this.lblHlavicka = new BrisalioControls.lblGradient();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Číslo skupiny";
            // 
            // cbo_CisSkupiny
            // 
            this.cbo_CisSkupiny.BorderColor = System.Drawing.Color.Black;
            this.cbo_CisSkupiny.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cbo_CisSkupiny.CrossDisabled = false;
            this.cbo_CisSkupiny.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbo_CisSkupiny.FormattingEnabled = true;
            this.cbo_CisSkupiny.Location = new System.Drawing.Point(106, 57);
            this.cbo_CisSkupiny.Name = "cbo_CisSkupiny";
            this.cbo_CisSkupiny.Size = new System.Drawing.Size(211, 21);
            this.cbo_CisSkupiny.TabIndex = 5;
            // 
            // cboRok
            // 
            this.cboRok.BorderColor = System.Drawing.Color.Black;
            this.cboRok.BorderStyle = System.Windows.Forms.ButtonBorderStyle.Solid;
            this.cboRok.CrossDisabled = false;
            this.cboRok.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboRok.FormattingEnabled = true;
            this.cboRok.Location = new System.Drawing.Point(106, 84);
            this.cboRok.Name = "cboRok";
            this.cboRok.Size = new System.Drawing.Size(211, 21);
            this.cboRok.TabIndex = 5;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 87);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(27, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Rok";
            // 
            // btnZavrit
            // 
            this.btnZavrit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnZavrit.BackColor = System.Drawing.Color.Gainsboro;
            this.btnZavrit.Location = new System.Drawing.Point(341, 89);
            this.btnZavrit.Name = "btnZavrit";
            this.btnZavrit.RoundCorners = ((BrisalioControls.Corners)((((BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight) 
            | BrisalioControls.Corners.BottomLeft) 
            | BrisalioControls.Corners.BottomRight)));
            this.btnZavrit.Size = new System.Drawing.Size(130, 23);
            this.btnZavrit.TabIndex = 33;
            this.btnZavrit.Text = "&Zavřít";
            this.btnZavrit.Click += new System.EventHandler(this.btnZavrit_Click);
            // 
            // btnExportExcel
            // 
            this.btnExportExcel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExportExcel.BackColor = System.Drawing.Color.Gainsboro;
            this.btnExportExcel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnExportExcel.Location = new System.Drawing.Point(341, 57);
            this.btnExportExcel.Name = "btnExportExcel";
            this.btnExportExcel.RoundCorners = ((BrisalioControls.Corners)((((BrisalioControls.Corners.TopLeft | BrisalioControls.Corners.TopRight) 
            | BrisalioControls.Corners.BottomLeft) 
            | BrisalioControls.Corners.BottomRight)));
            this.btnExportExcel.Size = new System.Drawing.Size(130, 23);
            this.btnExportExcel.TabIndex = 34;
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
            this.lblHlavicka.Size = new System.Drawing.Size(495, 36);
            this.lblHlavicka.TabIndex = 35;
            this.lblHlavicka.Text = "NOK - Zmetkovitost - export do Excelu";
            this.lblHlavicka.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // frmZensaren_ExportZmetkovitost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(495, 149);
            this.Controls.Add(this.btnZavrit);
            this.Controls.Add(this.btnExportExcel);
            this.Controls.Add(this.lblHlavicka);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cboRok);
            this.Controls.Add(this.cbo_CisSkupiny);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmZensaren_ExportZmetkovitost";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "NOK - Zmetkovitost - export do Excelu";
            this.Load += new System.EventHandler(this.frmZensaren_ExportZmetkovitost_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label2;
        private BrisalioControls.MyComboBox cbo_CisSkupiny;
        private BrisalioControls.MyComboBox cboRok;
        private System.Windows.Forms.Label label1;
        private BrisalioControls.MyButton btnZavrit;
        private BrisalioControls.MyButton btnExportExcel;
        private BrisalioControls.lblGradient lblHlavicka;
        private System.Windows.Forms.ErrorProvider errorProvider1;
    }
}
