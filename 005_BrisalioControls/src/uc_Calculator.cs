/*
 * A one-line calculator: the formula typed into txtVzorec is evaluated with NCalc on every change
 * and the result is shown after the "=" label. OK or Enter stores the displayed result in the Tag
 * of the control two levels up the parent chain and disposes that control, while the close button
 * disposes it without setting Tag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
namespace BrisalioControls
{
    public class uc_Calculator : UserControl
    {
        private Label lblVysledek;
        private Button btnOK;
        private ImageList imageList1;
        private Button btnClose;
        public MyTextBox txtVzorec;
        private Label label1;
        private System.ComponentModel.IContainer components = null;
        char decimalSeparator = char.Parse(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        char thousandSeparator = char.Parse(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator);
        /// <summary>
        /// Constructor
        /// </summary>
        public uc_Calculator()
        {
            InitializeComponent();
        }

        private void txtVzorec_TextChanged(object sender, EventArgs e)
        {
            try
            {
                string temp = txtVzorec.Text;
                // With a comma decimal separator, "1,5 * 2" becomes "1.5*2", which NCalc evaluates
                // to 3.
                temp = temp.Replace(decimalSeparator, '.').Replace(" ","");
                
                    NCalc.Expression ex = new NCalc.Expression(temp);
                object o = ex.Evaluate();
                if (double.TryParse(o.ToString(), out double result))
                {
                    // The result is shown with group separators and at most five decimals, so the
                    // Tag also receives this formatted text rather than the raw number.
                    lblVysledek.Text = result.ToString("#,##0.#####");
                }
                else
                {
                    lblVysledek.Text = "";
                }
            }
            catch
            {
                lblVysledek.Text = "";
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The control must sit at least two levels deep, or Parent.Parent is null and the call
            // throws.
            Control c = Parent.Parent;
            c.Tag = lblVysledek.Text;
            c.Dispose();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Control c = Parent.Parent;
            c.Dispose();
        }
        private void txtVzorec_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(e.KeyChar == '\r')
            {
                // Enter confirms the result exactly as the OK button does.
                btnOK_Click(null, null);
            }
        }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(uc_Calculator));
            this.lblVysledek = new System.Windows.Forms.Label();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.btnClose = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txtVzorec = new BrisalioControls.MyTextBox();
            this.SuspendLayout();
            // 
            // lblVysledek
            // 
            this.lblVysledek.Location = new System.Drawing.Point(130, 0);
            this.lblVysledek.Name = "lblVysledek";
            this.lblVysledek.Size = new System.Drawing.Size(45, 20);
            this.lblVysledek.TabIndex = 1;
            this.lblVysledek.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "OK_6.png");
            this.imageList1.Images.SetKeyName(1, "zavrit16.png");
            // 
            // btnClose
            // 
            this.btnClose.BackColor = System.Drawing.Color.Gainsboro;
            this.btnClose.ImageIndex = 1;
            this.btnClose.ImageList = this.imageList1;
            this.btnClose.Location = new System.Drawing.Point(193, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(20, 20);
            this.btnClose.TabIndex = 3;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.Gainsboro;
            this.btnOK.ImageIndex = 0;
            this.btnOK.ImageList = this.imageList1;
            this.btnOK.Location = new System.Drawing.Point(174, 0);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(20, 20);
            this.btnOK.TabIndex = 2;
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(117, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(14, 20);
            this.label1.TabIndex = 3;
            this.label1.Text = "=";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txtVzorec
            // 
            this.txtVzorec.BackColor = System.Drawing.Color.White;
            this.txtVzorec.BorderColor = System.Drawing.Color.Black;
            this.txtVzorec.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtVzorec.EnableNegativeNumber = false;
            this.txtVzorec.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.txtVzorec.InputType = BrisalioControls.MyTextBox.InputTypeEnum.Double;
            this.txtVzorec.Location = new System.Drawing.Point(0, 0);
            this.txtVzorec.MaxValue = 2147483647;
            this.txtVzorec.Name = "txtVzorec";
            this.txtVzorec.Size = new System.Drawing.Size(118, 20);
            this.txtVzorec.TabIndex = 0;
            this.txtVzorec.UseAsNumericTextBox = false;
            this.txtVzorec.WaterMarkColor = System.Drawing.Color.Gray;
            this.txtVzorec.WaterMarkText = "";
            this.txtVzorec.TextChanged += new System.EventHandler(this.txtVzorec_TextChanged);
            this.txtVzorec.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtVzorec_KeyPress);
            // 
            // uc_Calculator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblVysledek);
            this.Controls.Add(this.txtVzorec);
            this.Controls.Add(this.label1);
            this.Name = "uc_Calculator";
            this.Size = new System.Drawing.Size(213, 21);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
