/*
 * Draws a tab strip whose tabs sit on the left at a fixed size, with each tab painted by this
 * class. The selected tab is filled black under the Black template and blue under any other,
 * unselected tabs take the system control colour, and the caption is centred, rotated or
 * left-aligned according to ZarovnaniTextu. Both property setters only invalidate the control, so
 * a new colour or alignment shows on the next OnDrawItem pass, which reads it together with the
 * tab's index and bounds. OnPaint then overlays a bitmap holding the caption and icon on each tab
 * that has an image. SetGreyTemplate recolours named labels found anywhere below the control and
 * switches the template to Grey.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace BrisalioControls
{
    public class MyTabControl : TabControl
    {
        /// <summary>
        /// Caption alignment read by OnDrawItem; any value other than Center or Vertically falls to
        /// the left-aligned branch.
        /// </summary>
        private TextAlign _TextAlign;
        /// <summary>
        /// Colour template; Black selects a black fill for the active tab, and any other value
        /// selects the blue fill.
        /// </summary>
        private ColorTemplate _colorTemplate = ColorTemplate.Black;

        //Konstruktor
        public MyTabControl()
        {
            // OwnerDrawFixed makes the control call OnDrawItem for each tab, and the Fixed size
            // mode makes every tab take ItemSize rather than fitting its caption.
            Alignment = TabAlignment.Left;
            DrawMode = TabDrawMode.OwnerDrawFixed;
            Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.ItemSize = new Size(27, 250);
            Multiline = true;

            SizeMode = TabSizeMode.Fixed;
        }

        // Property pro zarovnání textu v tabpage vodorovně a svisle

        public TextAlign ZarovnaniTextu
        {
            // Setting the same value returns early, so no repaint is queued; a new value
            // invalidates the control so OnDrawItem redraws with it.
            set
            {
                if (_TextAlign == value) return;
                _TextAlign = value;
                Invalidate();
            }
            get
            {
                return _TextAlign;
            }
        }

        // Property pro změnu podbarvení tabCntrl
        public ColorTemplate Podbarveni
        {
            // Only a change invalidates here too; SetGreyTemplate goes through this setter to
            // trigger its repaint.
            set
            {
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
        /// Called once per tab with e.Index and e.Bounds; it paints the background first, then the
        /// caption, then any icon, so each later step draws over the earlier ones.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            base.OnDrawItem(e);
            Graphics g = e.Graphics;
            Brush _textBrush;

            // GetTabRect gives the rectangle the caption is laid out in, while the background
            // fills below use e.Bounds.
            TabPage _tabPage = TabPages[e.Index];
            Rectangle _tabBounds = GetTabRect(e.Index);

            // The selected colours are used only when the state equals Selected exactly; any other
            // state value goes to the unselected colours.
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
                    // Both templates use white text on the selected tab; only the fill chosen
                    // below differs.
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
                // Unselected tabs blend with the system control background and always get black
                // text.
                using (var _backgroundBrush = new SolidBrush(SystemColors.Control))
                    g.FillRectangle(_backgroundBrush, e.Bounds);
            }

            //font, kterym chceme psat
            Font _tabFont = Font;

            // Center lays the caption out in the tab rectangle, centred both horizontally and
            // vertically.
            if (_TextAlign == TextAlign.Center)
            {
                using (var _stringFlags = new StringFormat())
                {
                _stringFlags.Alignment = StringAlignment.Center;
                _stringFlags.LineAlignment = StringAlignment.Center;
                g.DrawString(_tabPage.Text, _tabFont, _textBrush, (RectangleF)_tabBounds, _stringFlags);
                }
            }
            else if (_TextAlign == TextAlign.Vertically)
            {
                var _stringFlags = new StringFormat(StringFormatFlags.DirectionVertical);
                _stringFlags.Alignment = StringAlignment.Center;
                _stringFlags.LineAlignment = StringAlignment.Center;
                // The reset below clears only the transform, not this rendering hint.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // The origin is moved to the tab's top-left corner; the rotation below is applied
                // about that point.
                e.Graphics.TranslateTransform(_tabBounds.Left, _tabBounds.Top);
                // The caption is drawn at a point after rotation, not in a layout box. A point (x,
                // y) taken through the translate and the -90 degree rotation lands at (Left + y,
                // Top - x), so x = -(Height - 10) and y = 10 start the text 10 pixels right of the
                // tab's left edge and 10 above its bottom, running upward; for a tab 250 tall it
                // starts 240 below the top.
                g.RotateTransform(-90);
                // The transform is reset after the caption, so later drawing is not rotated.
                g.DrawString(_tabPage.Text, _tabFont, _textBrush, -(_tabBounds.Height - 10), 10);
                g.ResetTransform();
                _stringFlags.Dispose();
            }
            else
            {
                // Left alignment: the caption starts 3 pixels in from the tab's left edge and is
                // centred vertically by its measured height; for a 27-pixel tab and a 13-pixel
                // text height, top = Top + (27 - 13) / 2 = Top + 7.
                string headerText = this.TabPages[e.Index].Text;
                SizeF textSize = g.MeasureString(headerText, this.Font);
                int left = e.Bounds.Left + 3;
                float top = e.Bounds.Top + (e.Bounds.Height - textSize.Height) / 2f;
                g.DrawString(headerText, this.Font, _textBrush, left, top);
            }

            // Icons are drawn only when an ImageList is attached and the tab being drawn has a
            // non-negative ImageIndex.
            if (ImageList != null)
            {

                for (int i = 0; i < TabPages.Count; i++)
                {
                    if (TabPages[i].ImageIndex >= 0 && e.Index >= 0 && !(TabPages[e.Index].ImageIndex < 0))
                    {
                        int Odsazeni = 4;

                        // The image area is shifted down by the 4-pixel margin and shortened by
                        // the same amount.
                        Rectangle tBounds = new Rectangle(e.Bounds.X, e.Bounds.Y + Odsazeni,
                            e.Bounds.Width, e.Bounds.Height - Odsazeni);

                        // ikona
                        Image img = ImageList.Images[TabPages[e.Index].ImageIndex];

                        // The icon sits 4 pixels right of the tab edge and is centred in the
                        // shifted area: for a 27-pixel tab and a 16-pixel image, y = (23 - 16) / 2
                        // + Y + 4 = Y + 7.5.
                        float xImage = tBounds.X + Odsazeni;
                        float yImage = (tBounds.Height - img.Height) / 2f + tBounds.Y;

                        e.Graphics.DrawImage(img, xImage, yImage);

                        if (img != null)
                            img.Dispose();
                    }

                }
            }

            // Each branch above creates its own text brush, so it is released here once the
            // caption and icon are done.
            if (_textBrush != null)
                _textBrush.Dispose();
        }

        /// <summary>
        /// After the base paint, each tab with an image gets a bitmap the size of its rectangle;
        /// the caption is written into it black on white, the icon is placed on top, and the bitmap
        /// is drawn over the tab.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ImageList != null)
            {
                for (int i = 0; i < TabPages.Count; i++)
                {
                    if (TabPages[i].ImageIndex >= 0)
                    {
                        TabPage thisPage = TabPages[i];
                        Rectangle mainRect = GetTabRect(i);
                        Rectangle textRect = new Rectangle(Point.Empty, mainRect.Size);
                        Rectangle rotatedRect = textRect;
                        // Taking one font height off the width keeps the caption's layout box
                        // short of the right edge.
                        rotatedRect.Width -= this.FontHeight;

                        Bitmap img = (Bitmap)ImageList.Images[TabPages[i].ImageIndex];
                        using (Bitmap target = new Bitmap(textRect.Width, textRect.Height))
                        {
                            using (Graphics dg = Graphics.FromImage(target))
                            {
                                TextRenderer.DrawText(dg, thisPage.Text, this.Font, rotatedRect, Color.Black, Color.White);
                                // The icon keeps its own size at the top of the bitmap, offset by
                                // Padding.X; it is drawn after the text, so it covers any caption
                                // beneath it.
                                Rectangle imgRect = new Rectangle(Padding.X, 0, img.Width, img.Height);
                                dg.DrawImage(img, imgRect);
                            }
                            e.Graphics.DrawImage(target, mainRect);
                        }
                        img.Dispose();
                    }
                }
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
        }

        //Pokud bude šablona objednávka se publikuje tabDatabaseView jinou barvou
        public void SetGreyTemplate()
        {
            #region mylbl1
            // Controls.Find with true searches all nested controls by name; FirstOrDefault yields
            // null when nothing matches, and the block is skipped. A match of another type makes
            // the cast throw.
            MylblGradient _mylbl1 = (MylblGradient)this.Controls.Find("mylblGradient1", true).FirstOrDefault();
            if (_mylbl1 != null)
            {
                _mylbl1.Barva1 = Color.DarkGray;
                _mylbl1.Barva2 = Color.DarkGray;
                _mylbl1.ForeColor = Color.Black;
            }
            #endregion mylbl1

            #region lblPopis

            // Same lookup; besides the two fill colours, the pen colour BarvaPera is also set
            // grey.
            MylblGradient _mylblPopis = (MylblGradient)this.Controls.Find("lblPopis", true).FirstOrDefault();
            if (_mylblPopis != null)
            {
                _mylblPopis.Barva1 = Color.DarkGray;
                _mylblPopis.Barva2 = Color.DarkGray;
                _mylblPopis.ForeColor = Color.Black;
                _mylblPopis.BarvaPera = Color.DarkGray;
            }
            #endregion lblPopis

            #region lblNazevSablony
            Label _lblNazevSablony = (Label)this.Controls.Find("lblNazevSablony", true).FirstOrDefault();
            if (_lblNazevSablony != null)
            {
                _lblNazevSablony.BackColor = Color.DarkGray;
                _lblNazevSablony.ForeColor = Color.Black;
            }
            #endregion lblNazevSablony

            // Going through the property invalidates the strip, so the selected tab repaints with
            // the blue fill used for non-Black templates.
            Podbarveni = ColorTemplate.Grey;
            // This indexes the first page, so the control must hold at least one tab page here, or
            // the call throws.
            TabPages[0].BorderStyle = BorderStyle.None;
        }
    }   
}
