/*
 * Draws a tab strip in owner-drawn mode with the default placement and sizing. The selected tab is
 * filled black under the Black template and blue under any other, unselected tabs use the system
 * control colour, and each caption is centred in its tab rectangle. Podbarveni changes the
 * template and invalidates the control, so the next OnDrawItem pass applies it. When an ImageList
 * is attached, the tab's icon is drawn after the caption, 4 pixels in from the left.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrisalioControls
{
    public class MyTabControl2 : TabControl
    {
        private ColorTemplate _colorTemplate = ColorTemplate.Black;

        //Konstruktor
        public MyTabControl2()
        {
            // Only the draw mode is set; alignment, size mode and font stay at the TabControl
            // defaults, unlike MyTabControl.
            DrawMode = TabDrawMode.OwnerDrawFixed;
        }


        // Property pro změnu podbarvení tabCntrl
        public ColorTemplate Podbarveni
        {
            set
            {
                // An unchanged value returns without queuing a repaint; a new one invalidates so
                // the tabs redraw.
                if (_colorTemplate == value) return;
                _colorTemplate = value;
                Invalidate();
            }
            get
            {
                return _colorTemplate;
            }
        }



        /// <summary>
        /// Same drawing as MyTabControl with the caption always centred; the text brush is
        /// released after the caption is drawn.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            base.OnDrawItem(e);
            Graphics g = e.Graphics;
            Brush _textBrush;


            TabPage _tabPage = TabPages[e.Index];
            Rectangle _tabBounds = GetTabRect(e.Index);

            // Both template branches choose white text; they differ only in the fill.
            if (e.State == DrawItemState.Selected)
            {
                //kliknutý text v buňce
                if (_colorTemplate == ColorTemplate.Black)
                {
                    //Záložku budu podbarvovat na bíle
                    _textBrush = new SolidBrush(Color.White);
                }
                else
                {
                    _textBrush = new SolidBrush(Color.White);
                }
                ///Barva pozadí záložky, která je aktivní

                if (_colorTemplate == ColorTemplate.Black)
                {
                    // pokud je černý styl - černá barva záložek
                    using (var _backgroundBrush = new SolidBrush(Color.FromArgb(0, 0, 0)))
                        g.FillRectangle(_backgroundBrush, e.Bounds);
                }
                else
                {
                    // Windows 10 styl barvy záložek
                    using (var _backgroundBrush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(_backgroundBrush, e.Bounds);
                }
            }
            else
            {
                // nekliknutý text v buňce
                //Barva písma v záložce, která je neaktivní
                _textBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
                using (var _backgroundBrush = new SolidBrush(SystemColors.Control))
                    g.FillRectangle(_backgroundBrush, e.Bounds);
            }
    

            //font, kterym chceme psat
            Font _tabFont = Font; 


            // The caption is centred both ways in the GetTabRect rectangle, while the fills above
            // use e.Bounds.
            var _stringFlags = new StringFormat();
            _stringFlags.Alignment = StringAlignment.Center;
            _stringFlags.LineAlignment = StringAlignment.Center;
            g.DrawString(_tabPage.Text, _tabFont, _textBrush, (RectangleF)_tabBounds, _stringFlags);
            _stringFlags.Dispose();
            _textBrush.Dispose();

            if (ImageList != null)
            {

                for (int i = 0; i < TabPages.Count; i++)
                {
                    // The icon is drawn only when the current tab's ImageIndex is non-negative; it
                    // goes at x = X + 4 and is centred in bounds lowered by 4, so a 27-pixel tab
                    // with a 16-pixel image gives y = Y + 7.5.
                    if (TabPages[i].ImageIndex >= 0 && e.Index >= 0 && !(TabPages[e.Index].ImageIndex < 0))
                    {
                        int Odsazeni = 4;

                        Rectangle tBounds = new Rectangle(e.Bounds.X, e.Bounds.Y + Odsazeni,
                            e.Bounds.Width, e.Bounds.Height - Odsazeni);

                        // ikona
                        Image img = ImageList.Images[TabPages[e.Index].ImageIndex];

                        float xImage = tBounds.X + Odsazeni;
                        float yImage = (tBounds.Height - img.Height) / 2f + tBounds.Y;

                        e.Graphics.DrawImage(img, xImage, yImage);
                        img.Dispose();
                    }
                }
            }
        }
    }
}
