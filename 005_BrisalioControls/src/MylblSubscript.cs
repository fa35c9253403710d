/*
 * Adds a label that paints its own text followed by a smaller index text and an optional trailing
 * text. OnPaint measures Text, draws it, draws SubScriptText right after it at 1/2.5 of the text
 * height, and then draws EndText after the index. SuperScript moves the main text down to half its
 * height, so the index sits above it. Property setters invalidate, while the FontChanged handler
 * replaces the index font whenever Font changes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace BrisalioControls
{
    public class MylblSubscript : System.Windows.Forms.Label
    {

        /// <summary>
        /// Public fields: assigning them directly skips the repaint that the properties trigger.
        /// </summary>
        public string _subScriptText = "";
        public string _endText = "";                //text za indexem
        
        /// <summary>
        /// Index font used until the first FontChanged replaces it.
        /// </summary>
        private Font _subScriptFont =
            new Font("Microsoft Sans Serif",
                    6.75F,
                    FontStyle.Regular,
                    GraphicsUnit.Point,
                    ((byte)(238)));

        bool _superScript = false;

        public MylblSubscript()
        {
            // Any later Font change overwrites SubScriptFont, so set SubScriptFont after Font.
            FontChanged += myLabel_FontChanged;
        }

        //-- Text to be used as subscript in text
        [Description("Marker for start/end of subscript text.")]
        [Category("Appearance")]
        [Browsable(true)]
        public string SubScriptText
        {
            get
            {
                return this._subScriptText;
            }
            set
            {
                this._subScriptText = value;
                Invalidate();             //-- Direct the control to repaint 
            }
        }

        //-- Text za indexem
        [Description("Text za indexem.")]
        [Category("Appearance")]
        [Browsable(true)]
        public string EndText
        {
            get
            {
                return this._endText;
            }
            set
            {
                this._endText = value;
                Invalidate();             //-- Direct the control to repaint 
            }
        }


        //-- Font used for the subscript text
        [Description("Set font.")]
        [Category("Appearance")]
        [Browsable(true)]
        public Font SubScriptFont
        {
            get
            {
                return this._subScriptFont;
            }
            set
            {
                this._subScriptFont = value;
                Invalidate();             //-- Direct the control to repaint 
            }
        }

        //-- Draw the main text lowered so the index appears as superscript
        [Description("Set font.")]
        [Category("Appearance")]
        [Browsable(true)]
        public bool SuperScript
        {
            get
            {
                return this._superScript;
            }
            set
            {
                this._superScript = value;
                Invalidate();             //-- Direct the control to repaint 
            }
        }

        //-- Paint the subscript text as subscript

        protected override void OnPaint(PaintEventArgs e)
        {
            // The brush uses a dark system color when the label is disabled. base.OnPaint is never
            // called, so only what is drawn here appears.
            SolidBrush myBrush = new SolidBrush(this.Enabled ? this.ForeColor : Color.FromKnownColor(KnownColor.ControlDarkDark));
            // Typographic format with an unbounded size measures the text without padding, so the
            // index starts right where the text ends. A measure of 30.4 by 15.6 rounds to 30 by
            // 16, which puts the index at x 30 and y 6.4.
            Size sizText = Size.Round(e.Graphics.MeasureString(this.Text
                , this.Font
                , new Size(int.MaxValue, int.MaxValue)
                , StringFormat.GenericTypographic));


            if(_superScript == false)
            {
                e.Graphics.DrawString(this.Text, this.Font, myBrush, 0, 0, StringFormat.GenericTypographic);
                e.Graphics.DrawString(_subScriptText, _subScriptFont, myBrush, sizText.Width, sizText.Height / 2.5f, StringFormat.GenericTypographic);
            }
            else
            {
                // The main text drops to half its height (8 for a height of 16) while the index
                // stays at 6.4, so the index appears raised.
                e.Graphics.DrawString(this.Text, this.Font, myBrush, 0, sizText.Height / 2f,StringFormat.GenericTypographic);
                e.Graphics.DrawString(_subScriptText, _subScriptFont, myBrush, sizText.Width, sizText.Height / 2.5f, StringFormat.GenericTypographic);
            }
          
            if (this._endText != "")                    //napíšu text za indexem
            {
                // The index width is measured in the index font, and EndText starts at the text
                // width plus the index width.
                Size sizEndText = Size.Round(e.Graphics.MeasureString(_subScriptText, _subScriptFont,new Size(int.MaxValue, int.MaxValue), StringFormat.GenericTypographic));
                if(_superScript==false)
                {
                    // EndText uses the default format, which adds padding that the typographic
                    // draws above do not.
                    e.Graphics.DrawString(_endText, this.Font, myBrush, sizText.Width + sizEndText.Width, 0, StringFormat.GenericDefault);
                }
                else
                {
                    e.Graphics.DrawString(_endText, this.Font, myBrush, sizText.Width + sizEndText.Width, sizText.Height / 2f, StringFormat.GenericDefault);
                }
               
            }

            myBrush.Dispose();
        }
        //-- On changed, update the font size of the subscripttext

        private void myLabel_FontChanged(object sender, EventArgs e)
        {
            // Dividing by 1 keeps the size, so the index font becomes a copy of Font with the same
            // size and style, replacing any font set through SubScriptFont.
            _subScriptFont = new Font(this.Font.FontFamily, (this.Font.Size / 1f), this.Font.Style);
        }
    }
}
