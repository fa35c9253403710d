/*
 * A user control that lists files in a grid. The add button picks a file through a dialog and
 * appends a row with its folder, name, readable size and last-write time. The last two grid
 * columns act as open and delete buttons purely by their position. Clicking or double-clicking
 * opens a row's file with the system handler. MouseDown records the pressed row, and MouseMove,
 * hooked up on Load, starts a move drag of that row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrisalioControls
{
    public class uc_Soubory : UserControl
    {
        #region Promenne




        /// <summary>
        /// Row index under the pointer at the last MouseDown, or -1 when the press missed the rows.
        /// MouseMove uses it as the row to drag.
        /// </summary>
        int rowIndexFromMouseDown;

        private System.Windows.Forms.DataGridViewTextBoxColumn col_Id;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_Cesta;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_Nazev;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_FileSize;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_DatumZmeny;
        private System.Windows.Forms.DataGridViewTextBoxColumn col_Poznamka;
        private System.Windows.Forms.DataGridViewImageColumn col_Open;
        private System.Windows.Forms.DataGridViewImageColumn col_Delete;
        public MyButton btnPridat;
        public System.Windows.Forms.Label label7;
        public MyDataGridView myDataGridView1;

        private System.ComponentModel.IContainer components = null;

        #endregion Promenne

        public uc_Soubory()
        {
            InitializeComponent();
        }

        #region Kod Eventu



        #region Load
        private void uc_Soubory_Load(object sender, EventArgs e)
        {
            // MouseMove is attached here rather than in InitializeComponent, so the hand cursor
            // and dragging start working only once the control has loaded.
            this.myDataGridView1.MouseMove += new System.Windows.Forms.MouseEventHandler(myDataGridView1_MouseMove);
        }


        #endregion Load



        #region MouseMove
        private void myDataGridView1_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var info = myDataGridView1.HitTest(e.X, e.Y);
            // pocetCols is the last column index. With eight columns it is 7, so ColumnIndex > 5
            // selects columns 6 and 7, the open and delete images. Hidden columns still count
            // towards this index.
            int pocetCols = myDataGridView1.Columns.Count - 1;
            if (info.ColumnIndex > (pocetCols - 2))
            {
                myDataGridView1.Cursor = Cursors.Hand;
            }
            else
            {
                myDataGridView1.Cursor = Cursors.Default;
            }

            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                // No drag happens unless the press was on a row, the grid has rows and the pointer
                // has left the pressed row.
                if (rowIndexFromMouseDown < 0) return;
                if (myDataGridView1.Rows.Count == 0) return;
                if (info.RowIndex == rowIndexFromMouseDown) return;

                myDataGridView1.DoDragDrop(
                    myDataGridView1.Rows[rowIndexFromMouseDown],
                    DragDropEffects.Move);
            }
        }
        #endregion MouseMove

        #region Pridat
        private void btnPridat_Click(object sender, EventArgs e)
        {
            using OpenFileDialog open = new OpenFileDialog();
            open.Title = "Výběr souboru";
            // The PDF filter comes first, so the dialog shows PDF files by default.
            open.Filter = "PDF soubory (.pdf)|*.pdf|All files (*.*)|*.*";

            if (open.ShowDialog() == DialogResult.OK)
            {
                // AllowUserToAddRows is false, so there is no placeholder row and the row just
                // added is the last one.
                myDataGridView1.Rows.Add();

                int i = myDataGridView1.Rows.Count - 1;

                string fileName = open.FileName;
                string safeFileName = open.SafeFileName;
                // The folder part keeps its trailing separator. For example, "C:\docs\a.pdf" minus
                // "a.pdf" gives "C:\docs\", so Otevrit can join path and name directly.
                string path = fileName.Substring(0, fileName.Length - safeFileName.Length);

                myDataGridView1[col_Cesta.Index, i].Value = path;
                myDataGridView1[col_Nazev.Index, i].Value = safeFileName;

                myDataGridView1[col_FileSize.Index, i].Value = fileSize(fileName);

                FileInfo f = new FileInfo(fileName);

                myDataGridView1[col_DatumZmeny.Index, i].Value = f.LastWriteTime.ToString();
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches GB. For example, 1536000
        /// bytes gives 1500 KB, then 1.46 MB, printed as "1.5 MB". Larger sizes stay in GB.
        /// </summary>
        private string fileSize(string fileName)  //vrací datovou velikost souboru
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = new FileInfo(fileName).Length;
            int order = 0;
            while (len >= 1024 && order + 1 < sizes.Length)
            {
                order++;
                len = len / 1024;
            }
            return String.Format("{0:0.#} {1}", len, sizes[order]);
        }
        #endregion Pridat

        #region Buņka obsah kliknuti
        private void myDataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == -1 || e.RowIndex == -1)
            {
                return;
            }
            int pocetCols = myDataGridView1.Columns.Count - 1;
            // Column roles are counted from the end: last is delete, second to last is open, and
            // third to last does nothing. Delete removes only the grid row, with no confirmation,
            // and leaves the file on disk.
            if (e.ColumnIndex == pocetCols)
            {
                myDataGridView1.Rows.RemoveAt(e.RowIndex);
            }
            else if (e.ColumnIndex == pocetCols - 1)
            {
                Otevrit(e.RowIndex);
            }
            else if (e.ColumnIndex == pocetCols - 2)
            {

            }
        }

        private void myDataGridView1_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            int pocetCols = myDataGridView1.Columns.Count - 1;
            if (e.ColumnIndex == pocetCols)
            {
                myDataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Odstranit";
            }
            else if (e.ColumnIndex == pocetCols - 1)
            {
                myDataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = "Otevřít";
            }
        }

        private void myDataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double-click on any cell opens that row's file. A header double-click passes -1,
            // which Otevrit rejects.
            Otevrit(e.RowIndex);
        }

        private void Otevrit(int r)
        {
            if (r == -1)
            {
                return;
            }
            try
            {
                string id = myDataGridView1[col_Id.Index, r].FormattedValue.ToString();
                // Only rows whose Id formats as empty are opened from their disk path. Rows with
                // an Id do nothing here.
                if (string.IsNullOrEmpty(id))
                {
                    string obecnaCestaSoubor = myDataGridView1[col_Cesta.Index, r].FormattedValue.ToString() + myDataGridView1[col_Nazev.Index, r].FormattedValue.ToString();
                    // If the file no longer exists, nothing happens and no message is shown.
                    if (System.IO.File.Exists(obecnaCestaSoubor))
                    {
                        // Mono cannot open a document by its type, so on Linux the desktop's xdg-open does.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            System.Diagnostics.Process.Start("xdg-open", "\"" + obecnaCestaSoubor + "\"");
                        else
                        System.Diagnostics.Process.Start(obecnaCestaSoubor);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to start the file, such as having no associated application, is
                // shown as a message instead of propagating.
                MessageBox.Show(ex.Message);
            }
        }
        #endregion Buņka obsah kliknuti

        #region Mysbuttondown
        private void myDataGridView1_MouseDown(object sender, MouseEventArgs e)
        {
            // Records -1 when the press lands on a header or on empty space, which blocks dragging
            // in MouseMove.
            rowIndexFromMouseDown = myDataGridView1.HitTest(e.X, e.Y).RowIndex;
        }
        #endregion Mysbuttondown

        #endregion Kod Eventu

        #region Designer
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
            System.Windows.Forms.DataGridViewCellStyle alternatingStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle defaultStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this.label7 = new System.Windows.Forms.Label();
            this.btnPridat = new MyButton();
            this.myDataGridView1 = new MyDataGridView();
            this.col_Id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_Cesta = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_Nazev = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_FileSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_DatumZmeny = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_Poznamka = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_Open = new System.Windows.Forms.DataGridViewImageColumn();
            this.col_Delete = new System.Windows.Forms.DataGridViewImageColumn();
            ((System.ComponentModel.ISupportInitialize)(this.myDataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(3, 10);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(89, 13);
            this.label7.TabIndex = 4;
            this.label7.Text = "Seznam souborů:";
            // 
            // btnPridat
            // 
            this.btnPridat.BackColor = System.Drawing.Color.Gainsboro;
            this.btnPridat.Location = new System.Drawing.Point(6, 58);
            this.btnPridat.Name = "btnPridat";
            this.btnPridat.RoundCorners = Corners.All;
            this.btnPridat.Size = new System.Drawing.Size(86, 23);
            this.btnPridat.TabIndex = 5;
            this.btnPridat.Text = "Přidat soubor";
            this.btnPridat.Click += new System.EventHandler(this.btnPridat_Click);
            // 
            // myDataGridView1
            // 
            this.myDataGridView1.AllowUserToAddRows = false;
            this.myDataGridView1.AllowUserToDeleteRows = false;
            this.myDataGridView1.AllowUserToResizeRows = false;
            alternatingStyle.BackColor = System.Drawing.Color.Gainsboro;
            this.myDataGridView1.AlternatingRowsDefaultCellStyle = alternatingStyle;
            this.myDataGridView1.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.myDataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.myDataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.col_Id,
            this.col_Cesta,
            this.col_Nazev,
            this.col_FileSize,
            this.col_DatumZmeny,
            this.col_Poznamka,
            this.col_Open,
            this.col_Delete});
            this.myDataGridView1.CustomBackColorForAlternateRow = System.Drawing.Color.Gainsboro;
            this.myDataGridView1.CustomSelectionBackColor = System.Drawing.Color.Silver;
            this.myDataGridView1.CustomSelectionForeColor = System.Drawing.Color.Black;
            defaultStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            defaultStyle.BackColor = System.Drawing.SystemColors.Window;
            defaultStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            defaultStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            defaultStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            defaultStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            defaultStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.myDataGridView1.DefaultCellStyle = defaultStyle;
            this.myDataGridView1.DrawString = "Dvojklikem přidáte nový úkon";
            this.myDataGridView1.Location = new System.Drawing.Point(110, 0);
            this.myDataGridView1.MultiSelect = false;
            this.myDataGridView1.Name = "myDataGridView1";
            this.myDataGridView1.ReadOnly = true;
            this.myDataGridView1.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.myDataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.myDataGridView1.Size = new System.Drawing.Size(704, 95);
            this.myDataGridView1.TabIndex = 3;
            this.myDataGridView1.UseAlternateRowsCellsStyle = true;
            this.myDataGridView1.UseBorderSelectedCell = false;
            this.myDataGridView1.UseBorderSelectedRow = true;
            this.myDataGridView1.UseClearSelection = false;
            this.myDataGridView1.UseCustomSelection = false;
            this.myDataGridView1.UsePaintBackground = false;
            this.myDataGridView1.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.myDataGridView1_CellContentClick);
            this.myDataGridView1.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.myDataGridView1_CellDoubleClick);
            this.myDataGridView1.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.myDataGridView1_CellFormatting);
            this.myDataGridView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.myDataGridView1_MouseDown);
            // 
            // col_Id
            // 
            this.col_Id.DataPropertyName = "Id";
            this.col_Id.HeaderText = "Id";
            this.col_Id.Name = "col_Id";
            this.col_Id.ReadOnly = true;
            this.col_Id.Visible = false;
            // 
            // col_Cesta
            // 
            this.col_Cesta.DataPropertyName = "Cesta";
            this.col_Cesta.HeaderText = "Cesta";
            this.col_Cesta.Name = "col_Cesta";
            this.col_Cesta.ReadOnly = true;
            this.col_Cesta.Visible = false;
            // 
            // col_Nazev
            // 
            this.col_Nazev.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.col_Nazev.DataPropertyName = "Nazev";
            this.col_Nazev.HeaderText = "Název souboru";
            this.col_Nazev.Name = "col_Nazev";
            this.col_Nazev.ReadOnly = true;
            // 
            // col_FileSize
            // 
            this.col_FileSize.DataPropertyName = "Velikost";
            this.col_FileSize.HeaderText = "Velikost";
            this.col_FileSize.Name = "col_FileSize";
            this.col_FileSize.ReadOnly = true;
            this.col_FileSize.Width = 70;
            // 
            // col_DatumZmeny
            // 
            this.col_DatumZmeny.HeaderText = "Datum";
            this.col_DatumZmeny.Name = "col_DatumZmeny";
            this.col_DatumZmeny.ReadOnly = true;
            this.col_DatumZmeny.Visible = false;
            this.col_DatumZmeny.Width = 80;
            // 
            // col_Poznamka
            // 
            this.col_Poznamka.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.col_Poznamka.DataPropertyName = "Poznamka";
            this.col_Poznamka.HeaderText = "Poznámka";
            this.col_Poznamka.Name = "col_Poznamka";
            this.col_Poznamka.ReadOnly = true;
            // 
            // col_Open
            // 
            this.col_Open.HeaderText = "";
            this.col_Open.Image = BrisalioControls.Properties.Resources.open;
            this.col_Open.Name = "col_Open";
            this.col_Open.ReadOnly = true;
            this.col_Open.Width = 30;
            // 
            // col_Delete
            // 
            this.col_Delete.HeaderText = "";
            this.col_Delete.Image = BrisalioControls.Properties.Resources.close16;
            this.col_Delete.Name = "col_Delete";
            this.col_Delete.ReadOnly = true;
            this.col_Delete.Width = 30;
            // 
            // uc_Soubory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnPridat);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.myDataGridView1);
            this.Name = "uc_Soubory";
            this.Size = new System.Drawing.Size(815, 95);
            this.Load += new System.EventHandler(this.uc_Soubory_Load);
            ((System.ComponentModel.ISupportInitialize)(this.myDataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion Designer
    }
}
