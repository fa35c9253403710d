/*
 * Provides a borderless, read-only rich text box styled like a label that can shrink and shift one
 * piece of its text. SetSubscript and SetSuperScript find the first occurrence of SubScriptText in
 * Text, select it and apply a font CustomFontSize points different from Font and a
 * CustomCharOffset pixel shift. The property setters only invalidate, so one of these methods must
 * be called after Text and SubScriptText are set to change the formatting.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace BrisalioControls
{
    public class MyRtbSubSrcipt : RichTextBox
    {
        string m_SubscriptTxt = "";
        /// <summary>
        /// Added to Font.Size: a 10 pt font gives an 8 pt subscript. If the sum is zero or less,
        /// the Font constructor throws.
        /// </summary>
        int m_CustomFontSize = -2;
        /// <summary>
        /// Pixel offset for SelectionCharOffset; negative values lower the text and positive values
        /// raise it.
        /// </summary>
        int m_CustomCharOffset = -3;
        bool m_UseSubScript = true;

        public MyRtbSubSrcipt():base()
        {

            BackColor = SystemColors.Control;
            BorderStyle = BorderStyle.None;
            ReadOnly = true;
            TabStop = false;
        }

        public bool UseSubScript
        {
            get { return m_UseSubScript; }
            set { m_UseSubScript = value; }
        }


        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }
        

        public string SubScriptText
        {
            get { return m_SubscriptTxt; }
            set { m_SubscriptTxt = value; Invalidate(); }
        }

        public int CustomFontSize
        {
            get { return m_CustomFontSize; }
            set { m_CustomFontSize = value; Invalidate(); }
        }

        public int CustomCharOffset
        {
            get { return m_CustomCharOffset; }
            set { m_CustomCharOffset = value; Invalidate(); }
        }

        public void SetSubscript()
        {
            int selStrt = -1;
            // Finds only the first, case-sensitive occurrence; later ones keep the normal font.
            selStrt = Text.IndexOf(m_SubscriptTxt);

            if (selStrt != -1)
            {
                Font subScrFont = new Font(this.Font.FontFamily, (this.Font.Size + m_CustomFontSize));
                // Bold is kept, but other styles such as italic are not carried over to the
                // smaller font.
                if (Font.Bold == true) { subScrFont.Dispose(); subScrFont = new Font(this.Font.FontFamily, (this.Font.Size + m_CustomFontSize), FontStyle.Bold); }

                // The selection stays on the formatted text after the call.
                Select(selStrt, m_SubscriptTxt.Length);
                SelectionCharOffset = m_CustomCharOffset;
                SelectionFont = subScrFont;
            }
        }

        public void SetSuperScript()
        {
            int selStrt = -1;
            selStrt = Text.IndexOf(m_SubscriptTxt);

            if (selStrt != -1)
            {
                Font subScrFont = new Font(this.Font.FontFamily, (this.Font.Size + m_CustomFontSize));
                if (Font.Bold == true) { subScrFont.Dispose(); subScrFont = new Font(this.Font.FontFamily, (this.Font.Size + m_CustomFontSize), FontStyle.Bold); }

                Select(selStrt, m_SubscriptTxt.Length);
                // The offset is negated, so the default -3 raises the text by 3 pixels.
                SelectionCharOffset = -m_CustomCharOffset;
                SelectionFont = subScrFont;
            }
        }
    }
}
