using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
namespace BrisalioControls
{
    public class MyToolStripRenderer : ToolStripSystemRenderer
    {
        /// <summary>
        /// 1 gives dark gray title rows with black text. Any other value gives black rows with
        /// white text.
        /// </summary>
        int TitleColor = 0;
        bool drawBorder = true;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="drawBorder">If true draws border around ToolStripMenu</param>
        public MyToolStripRenderer(bool drawBorder = true)
        {
            this.drawBorder = drawBorder;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="TitleColor">Title's color is black if 0, if 1 it's darkgray</param>
        /// <param name="drawBorder">If true draws border around ToolStripMenu</param>
        public MyToolStripRenderer(int TitleColor, bool drawBorder = true)
        {
            this.TitleColor = TitleColor;
            this.drawBorder = drawBorder;
        }
        /// <summary>
        /// Get or Set property that defines if we want to draw border around ToolStripMenu
        /// </summary>
        [Category("Appearance")]
        public bool DrawBorder { get => drawBorder; set => drawBorder = value; }
        /// <summary>
        /// Overrides OnRenderToolStripBorder method of ToolStripSystemRenderer class
        /// </summary>
        /// <param name="e">ToolStripRenderEventArgs</param>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            base.OnRenderToolStripBorder(e);
            // Drawn after the base border so the black line stays on top.
            if (drawBorder) ControlPaint.DrawBorder(e.Graphics, e.AffectedBounds, Color.Black, ButtonBorderStyle.Solid);
        }
        /// <summary>
        /// Overrides OnRenderMenuItemBackground of ToolStripSystemRenderer class
        /// </summary>
        /// <param name="e">ToolStripItemRenderEventArgs</param>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            try
            {
                string param = "";
                if (e.Item.Tag != null)
                {
                    param = e.Item.Tag.ToString();
                }
                // Only items whose Tag converts to exactly "T" (case-sensitive) are drawn as title
                // rows.
                if (param == "T")
                {
                    // The rectangle starts at the origin with the item's own size, so it covers
                    // the whole item.
                    Rectangle r = new Rectangle(Point.Empty, e.Item.Size);
                    if (TitleColor == 1)
                    {
                        e.Graphics.FillRectangle(Brushes.DarkGray, r);
                        e.Graphics.DrawRectangle(Pens.DarkGray, 1, 0, r.Width - 2, r.Height - 1);
                        e.Item.BackColor = Color.DarkGray;
                        e.Item.ForeColor = Color.Black;
                    }
                    else
                    {
                        e.Graphics.FillRectangle(Brushes.Black, r);
                        e.Graphics.DrawRectangle(Pens.Black, 1, 0, r.Width - 2, r.Height - 1);
                        e.Item.BackColor = Color.Black;
                        e.Item.ForeColor = Color.White;
                    }
                }
                else
                {
                    base.OnRenderMenuItemBackground(e);
                }
            }
            catch
            {
                // Any exception while drawing falls back to the drop-down button background.
                base.OnRenderDropDownButtonBackground(e);
            }
        }
    }
}
