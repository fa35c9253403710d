/*
 * Configures a grid for single full-row selection and auto-sized wrapped rows, and adds optional
 * custom painting. The constructor sets the defaults and then calls the virtual InitGridColumns,
 * where subclasses define their columns. Most properties are plain flags read during painting.
 * OnRowPostPaint writes row numbers into the header and frames selected rows, OnCellPainting
 * frames the current cell, and PaintBackground draws the DrawString message. Cell enter, cell
 * leave and scrolling invalidate the whole grid so the borders are redrawn for the new position.
 * The Enter key, clicks on the top-left header cell, and exceptions during sorting or header
 * clicks never reach base handling.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace BrisalioControls
{
    [Designer(typeof(ControlDesigner))]
    public class MyDataGridView : DataGridView
    {
        #region Declarations
        /// <summary>
        /// The default true is only a stored flag; the alternate-row style is applied only when the
        /// UseAlternateRowsCellsStyle setter runs.
        /// </summary>
        private bool _useAlternateRowsCellsStyle = true;
        private bool _useCustomSelection = false;
        private bool _useBorderSelectedRow = true;
        private bool _useBorderSelectedCell = false;

        /// <summary>
        /// When on, a selected row clears the whole selection as soon as it is post-painted.
        /// </summary>
        private bool _useClearSelection = false;

        private bool _usePaintBackground = false;

        /// <summary>
        /// These colors are copied into the grid styles only when UseCustomSelection or
        /// UseAlternateRowsCellsStyle is set, so set the colors before the flags.
        /// </summary>
        private Color _customSelectionBackColor = Color.Silver;
        private Color _customSelectionForeColor = Color.Black;
        private Color _customBackColorForAlternateRow = Color.Gainsboro;


        /// <summary>
        /// Message painted on the empty background area when UsePaintBackground is on.
        /// </summary>
        private string _drawString = "Dvojklikem přidáte nový úkon";
        #endregion

        //default Constructor
        public MyDataGridView()
        {
            //double buffered property
            DoubleBuffered = true;
            //default autoAddNewRow is true which is obviously wrong.
            //set it false
            AllowUserToAddRows = false;//here if user enter last row it cause exception stop that
            //default AllowUserToDeleteRows is poorly set to true no need for it.
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            //true , but caus refreshing so i'll stil it.
            MultiSelect = false;
            // Together with AllCells row sizing and wrap mode True, wrapped cell text makes rows
            // taller instead of cutting the text off.
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // This virtual call runs before a derived class's constructor body, so an override
            // must not rely on state that body sets.
            InitGridColumns(this.Columns);
        }



        //do not delete, create new one and override it for each object
        protected virtual void InitGridColumns(DataGridViewColumnCollection columns)
        {
            // The base version leaves the grid with no columns; overrides fill the collection.
            columns.Clear();
        }


        #region Custom properties

        /// <summary>
        /// Stored only; a change takes effect the next time UseCustomSelection is set to true.
        /// </summary>
        public Color CustomSelectionBackColor
        {
            get
            {
                return _customSelectionBackColor;
            }
            set
            {
                _customSelectionBackColor = value;
            }
        }


        public Color CustomSelectionForeColor
        {
            get
            {
                return _customSelectionForeColor;
            }
            set
            {
                _customSelectionForeColor = value;
            }
        }


        public Color CustomBackColorForAlternateRow
        {
            get
            {
                return _customBackColorForAlternateRow;
            }
            set
            {
                _customBackColorForAlternateRow = value;
            }
        }

        /// <summary>
        /// Read in OnRowPostPaint.
        /// </summary>
        public bool UseClearSelection
        {
            get
            {
                return _useClearSelection;
            }
            set
            {
                _useClearSelection = value;
            }
        }


        public bool UseCustomSelection
        {
            get
            {
                return _useCustomSelection;
            }
            set
            {
                _useCustomSelection = value;
                // Each branch assigns a new style object, so any other settings made earlier on
                // RowsDefaultCellStyle are dropped.
                if (_useCustomSelection)
                {
                    //if custom selection is set to true, use colors set by user
                    this.RowsDefaultCellStyle = new DataGridViewCellStyle
                    {
                        SelectionBackColor = _customSelectionBackColor,
                        SelectionForeColor = _customSelectionForeColor
                    };
                }
                else
                {
                    // Mono keeps a null style and then fails to paint the rows.
                    RowsDefaultCellStyle = new DataGridViewCellStyle();
                }
            }
        }

        public bool UseAlternateRowsCellsStyle
        {
            get
            {
                return _useAlternateRowsCellsStyle;
            }
            set
            {
                _useAlternateRowsCellsStyle = value;
                if (_useAlternateRowsCellsStyle)
                {
                    //if useAlternateRowsCellsStyle is set to true, use colors set by user
                    this.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                    {
                        BackColor = _customBackColorForAlternateRow
                    };
                }
                else
                {
                    // Mono keeps a null style and then fails to paint the rows.
                    AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle();
                }
            }
        }

        /// <summary>
        /// Read in OnRowPostPaint; on by default.
        /// </summary>
        public bool UseBorderSelectedRow
        {
            get
            {
                return _useBorderSelectedRow;
            }
            set
            {
                _useBorderSelectedRow = value;
            }
        }

        /// <summary>
        /// Read in OnCellPainting; off by default.
        /// </summary>
        public bool UseBorderSelectedCell
        {
            get
            {
                return _useBorderSelectedCell;
            }
            set
            {
                _useBorderSelectedCell = value;
            }
        }


        /// <summary>
        /// Read in PaintBackground on every background paint.
        /// </summary>
        public bool UsePaintBackground
        {
            get
            {
                return _usePaintBackground;
            }
            set
            {
                _usePaintBackground = value;
            }
        }

        public string DrawString
        {
            get
            {
                return _drawString;
            }
            set
            {
                _drawString = value;
            }
        }
        #endregion

        #region Utility methods

        /// <summary>
        /// Draw the row header digit.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            base.OnRowPostPaint(e);

            if (RowHeadersVisible)
            {
                // The number is the display position plus one, so it does not follow data order
                // after sorting.
                string rowNumber = (e.RowIndex + 1).ToString();
                using (StringFormat centerFormat = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    Rectangle headerBounds = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, this.RowHeadersWidth, e.RowBounds.Height);
                    e.Graphics.DrawString(rowNumber, this.Font, SystemBrushes.ControlText, headerBounds, centerFormat);
                }
            }


            // Clearing happens while painting, so with this flag a selection does not stay in
            // place.
            if (_useClearSelection)
            {
                if (this.Rows[e.RowIndex].Selected)
                    this.ClearSelection();
            }

            if (_useBorderSelectedRow)
            {
                if (this.Rows[e.RowIndex].Selected)
                {
                    // If the row is selected customize the row border.

                    using (Pen p = new Pen(Color.Black))
                    {

                        // The border is 2 px, or 1 px when several rows are selected in
                        // MultiSelect mode.
                        int borderSize = 2;
                        if (this.MultiSelect)
                            if (this.SelectedRows.Count > 1) borderSize = 1;

                        p.Width = borderSize;

                        // The pen is centered on the path, so the rectangle is inset by half its
                        // width. For row bounds (0, 40, 300, 22) and width 2 it becomes (1, 41,
                        // 298, 20), which keeps the whole line inside the row.
                        int x = e.RowBounds.Left + (borderSize / 2);
                        int y = e.RowBounds.Top + (borderSize / 2);
                        int w = e.RowBounds.Width - borderSize;
                        int h = e.RowBounds.Height - borderSize;

                        // Draw the border.
                        e.Graphics.DrawRectangle(p, x, y, w, h);

                    }
                }
            }
        }

        [DebuggerHidden]
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);

            if (_useBorderSelectedCell)
            {
                // With no current cell the method returns after base painting, so the default cell
                // look stays.
                if (this.CurrentCell == null)
                    return;

                //Draw the border for selected only cell
                if (e.ColumnIndex == this.CurrentCell.ColumnIndex & e.RowIndex == this.CurrentCell.RowIndex)
                {
                    // Paint the backgound of the cell, and the contents
                    e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);

                    using (Pen p = new Pen(Color.Black, 1))
                    {
                        Rectangle rect = e.CellBounds;
                        // DrawRectangle covers width+1 by height+1 pixels, so shrinking by 2 keeps
                        // the right and bottom edges inside the cell. A 100x22 cell at 0,0 is
                        // framed from 0..98 by 0..20.
                        rect.Width -= 2;
                        rect.Height -= 2;

                        e.Graphics.DrawRectangle(p, rect);
                    }
                    // Flag the cell as painted
                    e.Handled = true;
                }

            }
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {

            // Masking with KeyCode drops Enter with any modifier before the grid's own Enter
            // handling runs.
            if ((e.KeyData & Keys.KeyCode) == Keys.Return)
                return;

            base.OnKeyDown(e);
        }

        protected override void OnCellEnter(DataGridViewCellEventArgs e)
        {
            base.OnCellEnter(e);

            // Repaints the whole grid so the border drawn around the previous current cell is
            // removed.
            this.Invalidate();
        }

        protected override void OnCellLeave(DataGridViewCellEventArgs e)
        {
            base.OnCellLeave(e);

            this.Invalidate();
        }

        protected override void OnScroll(ScrollEventArgs e)
        {
            base.OnScroll(e);

            // Scrolling moves rows under fixed borders, so everything is redrawn.
            this.Invalidate();
        }

        protected override void PaintBackground(Graphics graphics, System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle gridBounds)
        {

            base.PaintBackground(graphics, clipBounds, gridBounds);

            // The font and brush are created and disposed on every background paint.
            if (UsePaintBackground)
            {
                Font messageFont = new Font("Microsoft Sans Serif", 14);
                SolidBrush messageBrush = new SolidBrush(Color.LightGray);

                // Uses integer division and a fixed 140 px shift to the left of center; a 600x400
                // grid puts the text at (160, 200).
                float messageX = this.Width / 2 - 140;
                float messageY = this.Height / 2;

                //Position the string in the middle using offsets
                StringFormat sf = new StringFormat();
                graphics.DrawString(DrawString, messageFont, messageBrush, messageX, messageY, sf);
                messageFont.Dispose();
                messageBrush.Dispose();
                sf.Dispose();
            }
        }



        #endregion

        protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
        {
            // Row and column -1 is the top-left header cell; clicks there never reach base
            // handling.
            if (e.RowIndex == -1 && e.ColumnIndex == -1)
                return;

            base.OnCellMouseDown(e);
        }

        protected override void OnSortCompare(DataGridViewSortCompareEventArgs e)
        {
            try
            {
                // Exceptions from the comparison or from SortCompare handlers are written to debug
                // output and not rethrown.
                base.OnSortCompare(e);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);

            }

        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            try
            {
                // Header clicks start sorting, so their exceptions are logged and swallowed in the
                // same way.
                base.OnColumnHeaderMouseClick(e);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);

            }
        }

        #region Additional methods

        public void ShowHideScrollBal(bool value)
        {
            // Sets the scroll bar control's visibility directly rather than changing the
            // ScrollBars property.
            VerticalScrollBar.Visible = value;
        }

        #endregion
}
}
