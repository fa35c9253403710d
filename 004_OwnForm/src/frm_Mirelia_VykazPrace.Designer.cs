namespace OwnForm
{
    partial class frm_Mirelia_VykazPrace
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.btnZavrit = new BrisalioControls.MyButton();
            this.btnOK = new BrisalioControls.MyButton();
            this.dtpDatum = new BrisalioControls.MyDateTimePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.btnNahled = new BrisalioControls.MyButton();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnZavrit
            // 
            this.btnZavrit.BackColor = System.Drawing.Color.Gainsboro;
            this.btnZavrit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnZavrit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnZavrit.Location = new System.Drawing.Point(317, 136);
            this.btnZavrit.Name = "btnZavrit";
            this.btnZavrit.RoundCorners = BrisalioControls.Corners.All;
            this.btnZavrit.Size = new System.Drawing.Size(125, 23);
            this.btnZavrit.TabIndex = 9;
            this.btnZavrit.Text = "&Zavřít";
            this.btnZavrit.Click += new System.EventHandler(this.btnZavrit_Click);
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Gainsboro;
            this.btnOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnOK.Location = new System.Drawing.Point(163, 136);
            this.btnOK.Name = "btnOK";
            this.btnOK.RoundCorners = BrisalioControls.Corners.All;
            this.btnOK.Size = new System.Drawing.Size(125, 23);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // dtpDatum
            // 
            this.dtpDatum.BorderColor = System.Drawing.Color.Black;
            this.dtpDatum.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpDatum.Location = new System.Drawing.Point(317, 53);
            this.dtpDatum.Name = "dtpDatum";
            this.dtpDatum.Size = new System.Drawing.Size(125, 20);
            this.dtpDatum.TabIndex = 10;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(307, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "Načíst ze schránky (kopírování z google tabulky 'Výkaz práce')";
            // 
            // btnNahled
            // 
            this.btnNahled.BackColor = System.Drawing.Color.Gainsboro;
            this.btnNahled.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnNahled.Location = new System.Drawing.Point(317, 107);
            this.btnNahled.Name = "btnNahled";
            this.btnNahled.RoundCorners = BrisalioControls.Corners.All;
            this.btnNahled.Size = new System.Drawing.Size(125, 23);
            this.btnNahled.TabIndex = 8;
            this.btnNahled.Text = "Náhled dat";
            this.btnNahled.Click += new System.EventHandler(this.btnNahled_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(22, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(246, 13);
            this.label2.TabIndex = 13;
            this.label2.Text = "Načíst jen záznamy s datumem větším nebo rovno";
            // 
            // frm_Mirelia_VykazPrace
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(482, 180);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dtpDatum);
            this.Controls.Add(this.btnZavrit);
            this.Controls.Add(this.btnNahled);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frm_Mirelia_VykazPrace";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Výkaz práce - import dat";
            this.Load += new System.EventHandler(this.frm_Mirelia_VykazPrace_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private BrisalioControls.MyButton btnZavrit;
        private BrisalioControls.MyButton btnOK;
        private BrisalioControls.MyDateTimePicker dtpDatum;
        private System.Windows.Forms.Label label1;
        private BrisalioControls.MyButton btnNahled;
        private System.Windows.Forms.Label label2;
    }
}
