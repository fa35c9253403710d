namespace OwnForm
{
    partial class frmComment
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmComment));
            this.btnCancel = new BrisalioControls.MyButton();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.btnOK = new BrisalioControls.MyButton();
            this.btnRemove = new BrisalioControls.MyButton();
            this.txtComment = new BrisalioControls.MyTextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.monthCalendar1 = new System.Windows.Forms.MonthCalendar();
            this.label1 = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.BackColor = System.Drawing.Color.Gainsboro;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.ImageIndex = 1;
            this.btnCancel.ImageList = this.imageList1;
            this.btnCancel.Location = new System.Drawing.Point(435, 60);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.RoundCorners = BrisalioControls.Corners.All;
            this.btnCancel.Size = new System.Drawing.Size(101, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "&Zavřít";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "save.png");
            this.imageList1.Images.SetKeyName(1, "zavrit16.png");
            this.imageList1.Images.SetKeyName(2, "OK_6.png");
            this.imageList1.Images.SetKeyName(3, "Odstranit_16.ico");
            this.imageList1.Images.SetKeyName(4, "novyUkon.png");
            this.imageList1.Images.SetKeyName(5, "edit_16.png");
            this.imageList1.Images.SetKeyName(6, "plus2.ico");
            this.imageList1.Images.SetKeyName(7, "Filter2HS.png");
            this.imageList1.Images.SetKeyName(8, "RemoveFilter_16.png");
            this.imageList1.Images.SetKeyName(9, "ZoomHS.png");
            this.imageList1.Images.SetKeyName(10, "Filter2HSB.png");
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.BackColor = System.Drawing.Color.Gainsboro;
            this.btnOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOK.ImageIndex = 2;
            this.btnOK.ImageList = this.imageList1;
            this.btnOK.Location = new System.Drawing.Point(435, 31);
            this.btnOK.Name = "btnOK";
            this.btnOK.RoundCorners = BrisalioControls.Corners.All;
            this.btnOK.Size = new System.Drawing.Size(101, 23);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "&OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemove.BackColor = System.Drawing.Color.Gainsboro;
            this.btnRemove.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnRemove.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRemove.ImageIndex = 3;
            this.btnRemove.ImageList = this.imageList1;
            this.btnRemove.Location = new System.Drawing.Point(435, 170);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.RoundCorners = BrisalioControls.Corners.All;
            this.btnRemove.Size = new System.Drawing.Size(101, 23);
            this.btnRemove.TabIndex = 5;
            this.btnRemove.Text = "&Odstranit";
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // txtComment
            // 
            this.txtComment.BorderColor = System.Drawing.Color.Black;
            this.txtComment.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtComment.EnableNegativeNumber = false;
            this.txtComment.Format = "";
            this.txtComment.FormatForValue = "#,##0.#####";
            this.txtComment.InputType = BrisalioControls.MyTextBox.InputTypeEnum.SimpleText;
            this.txtComment.Location = new System.Drawing.Point(177, 31);
            this.txtComment.MaxDblValue = 1.7976931348623157E+308D;
            this.txtComment.MaxValue = 2147483647L;
            this.txtComment.Multiline = true;
            this.txtComment.Name = "txtComment";
            this.txtComment.Size = new System.Drawing.Size(248, 162);
            this.txtComment.TabIndex = 19;
            this.txtComment.UseAsNumericTextBox = false;
            this.txtComment.WaterMarkColor = System.Drawing.Color.Gray;
            this.txtComment.WaterMarkText = "";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(175, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 13);
            this.label2.TabIndex = 20;
            this.label2.Text = "Text komentáře:";
            // 
            // monthCalendar1
            // 
            this.monthCalendar1.Location = new System.Drawing.Point(15, 31);
            this.monthCalendar1.MaxSelectionCount = 1;
            this.monthCalendar1.Name = "monthCalendar1";
            this.monthCalendar1.TabIndex = 21;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 13);
            this.label1.TabIndex = 20;
            this.label1.Text = "Datum:";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // frmComment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(548, 207);
            this.Controls.Add(this.monthCalendar1);
            this.Controls.Add(this.txtComment);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmComment";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Komentář";
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private BrisalioControls.MyButton btnCancel;
        private System.Windows.Forms.ImageList imageList1;
        private BrisalioControls.MyButton btnOK;
        private BrisalioControls.MyButton btnRemove;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        internal BrisalioControls.MyTextBox txtComment;
        internal System.Windows.Forms.MonthCalendar monthCalendar1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
    }
}
