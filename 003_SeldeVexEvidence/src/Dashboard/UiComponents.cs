/*
 * Defines three Windows Forms controls drawn in the UiDesign palette: a bordered card with a
 * colored accent strip, a summary strip with one card per headline number, and tabs painted by
 * hand. UiSummary builds its cards once and afterwards only rewrites their numbers through
 * SetValues. Its layout pass reflows the cards into as many columns as fit and resizes the strip
 * to hold every row.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Panel that draws a one-pixel border in UiDesign.Line and fills a strip down its left edge in
/// Accent; a change to Accent shows on the next repaint.
/// </summary>
internal sealed class UiCard : Panel
{
    internal Color Accent = UiDesign.Petrol;
    internal UiCard() { DoubleBuffered = true; BackColor = UiDesign.White; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Panels narrower or shorter than 4 pixels get neither border nor strip.
        if (Width < 4 || Height < 4) return;
        using var line = new Pen(UiDesign.Line);
        e.Graphics.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
        using var accent = new SolidBrush(Accent);
        e.Graphics.FillRectangle(accent, 0, 1, UiDesign.Px(4, this), Height - 2);
    }
}

internal sealed class UiSummary : Panel
{
    /// <summary>
    /// Holds one card per constructor tuple, in order. Each card has the title label at index 0 and
    /// the value label at index 1, and both SetValues and OnLayout rely on that order.
    /// </summary>
    private readonly UiCard[] cards;
    private bool laying;
    internal UiSummary(params (string Title,int Value,Color Color,string Value2)[] values)
    {
        Dock = DockStyle.Top; BackColor = UiDesign.Pale;
        cards = values.Select(x => {
            var card = new UiCard { Accent = x.Color };
            var title = new Label { Text = x.Title, ForeColor = UiDesign.Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            var value = new Label { Text = x.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), ForeColor = x.Color, Font = new Font("Segoe UI Semibold", 23), TextAlign = ContentAlignment.MiddleLeft };
            card.Controls.Add(title); card.Controls.Add(value); Controls.Add(card); return card;
        }).ToArray();
        Height = 88;
    }
    internal void SetValues(params int[] values)
    {
        // The count must match the cards given to the constructor, or an ArgumentException is
        // thrown and no value changes.
        if (values.Length != cards.Length) throw new ArgumentException("SUMMARY_COUNT");
        for (var i = 0; i < values.Length; i++) ((Label)cards[i].Controls[1]).Text = values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // cards is still null while the constructor is adding cards. laying stops the Height
        // change below from running this layout again inside itself.
        if (cards is null || laying || ClientSize.Width < 1) return;
        laying = true;
        try
        {
            var gap = UiDesign.Px(8, this); var minimum = UiDesign.Px(155, this); var height = UiDesign.Px(76, this);
            // With gap 8, minimum 155 and a 500-pixel width, (500 + 8) / (155 + 8) gives 3
            // columns; 4 cards are capped at 4 columns, and there is never fewer than 1.
            var columns = Math.Max(1, Math.Min(cards.Length, (ClientSize.Width + gap) / (minimum + gap)));
            var available = Math.Max(columns, ClientSize.Width - (columns - 1) * gap);
            for (var i = 0; i < cards.Length; i++)
            {
                var column = i % columns; var row = i / columns;
                // left is this column's width, taken as the difference of two rounded-down
                // boundaries so the widths add up to available exactly. With 500 - 2 * 8 = 484
                // across 3 columns they are 161, 161 and 162.
                var left = available * (column + 1) / columns - available * column / columns;
                var card = cards[i]; card.SetBounds(available * column / columns + column * gap, row * (height + gap), left, height);
                var pad = UiDesign.Px(12, this);
                card.Controls[0].SetBounds(pad, UiDesign.Px(6, this), Math.Max(1, left - 2 * pad), UiDesign.Px(23, this));
                card.Controls[1].SetBounds(pad, UiDesign.Px(29, this), Math.Max(1, left - 2 * pad), UiDesign.Px(41, this));
            }
            // Rounds the row count up, so 4 cards in 3 columns make 2 rows of height plus gap.
            var wanted = (cards.Length + columns - 1) / columns * (height + gap);
            if (Height != wanted) Height = wanted;
        }
        finally { laying = false; }
    }
    protected void OnDpiChangedAfterParent(EventArgs e) { PerformLayout(); }
}

internal sealed class UiTabs : TabControl
{
    internal UiTabs() { DrawMode = TabDrawMode.OwnerDrawFixed; Padding = new Point(16, 8); }
    /// <summary>
    /// A selected tab is filled white with a thicker Petrol underline and Petrol text. Other tabs
    /// are pale with a thin Line bar and muted text. Titles that do not fit end in an ellipsis.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabPages.Count) return;
        bool selected = e.Index == SelectedIndex;
        var rect = GetTabRect(e.Index);
        using (var fill = new SolidBrush(selected ? UiDesign.White : UiDesign.Pale))
            e.Graphics.FillRectangle(fill, rect);
        using (var underline = new SolidBrush(selected ? UiDesign.Petrol : UiDesign.Line))
            e.Graphics.FillRectangle(underline, rect.X, rect.Bottom - UiDesign.Px(selected ? 3 : 1, this), rect.Width, UiDesign.Px(selected ? 3 : 1, this));
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, rect, selected ? UiDesign.Petrol : UiDesign.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The focus rectangle is drawn only on the selected tab, while the control has focus and
        // focus cues are on.
        if (Focused && selected && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rect, -3, -4));
    }
}
