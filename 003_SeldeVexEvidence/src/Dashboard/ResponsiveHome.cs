/*
 * Builds a scrollable dashboard from a pipe-separated sync status string, asset totals, warning
 * rows and two counters, turning each into a tile (Card) or a text label on one inner canvas
 * panel. The constructor creates every control once; after that only Reflow moves them, arranging
 * the whole list top to bottom from the current client width and DeviceDpi. Size, visibility,
 * handle and DPI events call RequestReflow, which marks the layout as stale and starts a 100 ms
 * timer whose ticks call Reflow. Reflow skips work unless the layout is forced or the width or DPI
 * differs from the last applied pair.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// The asset dashboard's own layout. It remeasures every visible object from
/// the current DPI and client width before arranging the whole column list.
/// </summary>
internal sealed class ResponsiveHome : Panel
{
    private static readonly Color Navy = UiDesign.Navy;
    private static readonly Color Petrol = UiDesign.Petrol;
    private static readonly Color Pale = UiDesign.Pale;
    private static readonly Color Muted = UiDesign.Muted;
    private static readonly Color Amber = UiDesign.Amber;
    private static readonly Color Red = UiDesign.Red;
    private static readonly Color Green = UiDesign.Green;

    /// <summary>
    /// Every card, label and both buttons are children of this panel, so a single
    /// SuspendLayout/ResumeLayout pair covers the whole arrangement.
    /// </summary>
    private readonly Panel canvas = new() { BackColor = Pale };
    private readonly Label heading;
    private readonly Label intro;
    private readonly Label assetHeading;
    private readonly Label warningHeading;
    private readonly Label quickHeading;
    private readonly Label assetDetail;
    private readonly Label alertDetail;
    private readonly Label disclaimer;
    private readonly Label syncStatus;
    private readonly Button update;
    private readonly Button sync;
    private readonly Card[] system;
    private readonly Card[] metrics;
    private readonly Card[] alerts;
    private readonly Card[] quick;
    private readonly Font headingFont = new("Segoe UI Semibold", 18f, FontStyle.Regular);
    private readonly Font sectionFont = new("Segoe UI Semibold", 15f, FontStyle.Regular);
    private readonly Font numberFont = new("Segoe UI", 26f, FontStyle.Bold);
    private readonly Font alertFont = new("Segoe UI", 24f, FontStyle.Bold);
    private readonly Font compactFont = new("Segoe UI Semibold", 12f, FontStyle.Regular);
    private readonly Font labelFont = new("Segoe UI", 10f);
    private readonly Font smallFont = new("Segoe UI", 9f);
    private readonly Font glyphFont = new("Segoe MDL2 Assets", 14f);
    /// <summary>
    /// Stays false until the constructor has built every control, and is set back to false in
    /// Dispose, so timer ticks and reflow requests are ignored outside that window.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set while Reflow runs, so size changes caused by Reflow itself do not request another pass.
    /// </summary>
    private bool layingOut;
    private bool forceLayout = true;
    /// <summary>
    /// The width and DPI of the last completed layout; Reflow compares them with the current values
    /// to skip redundant passes.
    /// </summary>
    private int appliedWidth = -1;
    private int appliedDpi = -1;
    private readonly System.Windows.Forms.Timer layoutTimer = new() { Interval = 100 };

    /// <summary>
    /// Labels are not auto-sized because Reflow sets every bound explicitly, and mnemonics are off
    /// so an '&amp;' in data text is shown literally, matching the NoPrefix flag used when
    /// measuring.
    /// </summary>
    private Label L(string text, Font font, Color color)
        => new()
        {
            Text = text,
            Font = font,
            ForeColor = color,
            AutoSize = false,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty
        };

    /// <summary>
    /// Creates a tile with a caption, a value label and, for captions found in the switch, an icon
    /// label, and adds the tile to the canvas as it is built; tiles therefore precede the labels
    /// and buttons added in the constructor's AddRange.
    /// </summary>
    private Card MakeCard(string text, string valueText, Color color, Font valueFont, bool tint = false)
    {
        UiCard card = new()
        {
            // A tinted tile gets a light wash of its accent colour.
            BackColor = tint
                ? System.Drawing.Color.FromArgb((color.R + 2295) / 10, (color.G + 2295) / 10, (color.B + 2295) / 10)
                : System.Drawing.Color.White,
            Margin = Padding.Empty,
            Accent = color
        };
        Label caption = L(text, labelFont, Navy);
        Label value = L(valueText, valueFont, color);
        // The icon is chosen by the exact caption text, so a warning caption that differs from
        // these strings gets no icon and its caption takes the full inner width.
        Label? glyph = text switch
        {
            "SYNC" => L("\uE72C", glyphFont, color),
            "Poslední úspěšný sync" => L("\uE787", glyphFont, color),
            "Foto konflikty" => L("\uE7BA", glyphFont, color),
            "Čeká – výsledky" => L("\uE823", glyphFont, color),
            "Schválený majetek" => L("\uE73E", glyphFont, color),
            "Ve skladu" => L("\uE80F", glyphFont, color),
            "U zákazníků" => L("\uE716", glyphFont, color),
            "V převozu" => L("\uE7C3", glyphFont, color),
            "Vyřazené" => L("\uE74D", glyphFont, color),
            "BTK po termínu" => L("\uE787", glyphFont, color),
            "BTK – neznámý výsledek" => L("\uE7BA", glyphFont, color),
            "Neodstraněná závada" => L("\uE90F", glyphFont, color),
            "Čeká na dezinfekci" => L("\uE7BA", glyphFont, color),
            "Hygiena – neznámý stav" => L("\uE7BA", glyphFont, color),
            "Android událostí" => L("\uE8EA", glyphFont, color),
            "Inventurní relace" => L("\uE7B8", glyphFont, color),
            "Publikovaná revize" => L("\uE72C", glyphFont, color),
            "ACK" => L("\uE73E", glyphFont, color),
            _ => null
        };
        card.Controls.Add(caption);
        card.Controls.Add(value);
        if (glyph is not null)
        {
            card.Controls.Add(glyph);
        }
        canvas.Controls.Add(card);
        return new Card(card, caption, value, glyph);
    }

    /// <summary>
    /// Formats with the invariant culture so the digits do not depend on the user's regional
    /// settings.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero count is always muted whatever the key; otherwise BTK_VALID_PLAN is green, the listed
    /// keys are red, and every other key is amber.
    /// </summary>
    private static Color AlertTone(int count, string key)
        => count == 0 ? Muted
            : key == "BTK_VALID_PLAN" ? Green
            : key is "BTK_OVERDUE" or "BTK_FAILURE_UNRESOLVED" or "BTK_RESULT_FAIL" or
                "SERVICE_FAULT_UNRESOLVED" or "SERVICE_CONFLICT" or "HYGIENE_CONFLICT" or "BTK_CONFLICT" or "BTK_RESULT_CONFLICT" ? Red : Amber;

    /// <summary>
    /// Scans the trimmed '|' segments for one that starts with the key and a space, followed only
    /// by digits (NumberStyles.None rejects signs and spaces). For "SYNC OK | ČEKÁ 3" and key
    /// "ČEKÁ" it returns "3"; "ČEKÁ -1" or a missing segment yields "—". Matching is ordinal and
    /// case-sensitive.
    /// </summary>
    internal static string SyncValue(string status, string key)
    {
        foreach (string value in status.Split('|').Select(x => x.Trim()))
            if (value.StartsWith(key + " ", StringComparison.Ordinal) && long.TryParse(value[(key.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                return n.ToString(CultureInfo.InvariantCulture);
        return "—";
    }

    /// <summary>
    /// Only the segment before the first '|' counts. "SYNC EVIDENCE OK" must match exactly, while
    /// the STOP and OFFLINE states match by prefix; anything else, including an empty status, gets
    /// the generic warning headline.
    /// </summary>
    internal static string SyncHeadline(string status)
    {
        string state = status.Split('|')[0].Trim();
        return state == "SYNC OK" ? "OK"
            : state == "SYNC EVIDENCE OK" ? "Evidence OK – pozor"
            : state.StartsWith("SYNC STOP", StringComparison.Ordinal) ? "STOP"
            : state.StartsWith("OFFLINE", StringComparison.Ordinal) ? "OFFLINE"
            : "Pozor – detail níže";
    }

    internal ResponsiveHome(Button import, Button synchronize, string status,
        string lastSuccessful,
        (string Name, int Count)[] totals, (string Text, int Count, string Key)[] warnings,
        int events, int sessions)
    {
        Dock = DockStyle.Fill;
        BackColor = Pale;
        AutoScroll = true;
        DoubleBuffered = true;
        TabStop = false;
        heading = L("", headingFont, Navy);
        intro = L("", smallFont, Muted);
        assetHeading = L("", sectionFont, Navy);
        warningHeading = L("", sectionFont, Navy);
        quickHeading = L("", sectionFont, Navy);
        disclaimer = L("", smallFont, Muted);
        // The caller's buttons are reconfigured for fixed bounds and are later added to this
        // canvas, so disposing the dashboard also disposes them.
        update = import;
        update.AutoSize = false; update.MinimumSize = Size.Empty; update.Margin = Padding.Empty;
        update.TextAlign = ContentAlignment.MiddleCenter;
        sync = synchronize;
        sync.AutoSize = false; sync.MinimumSize = Size.Empty; sync.Margin = Padding.Empty;
        sync.TextAlign = ContentAlignment.MiddleCenter;
        string syncText = SyncHeadline(status);
        // Zero or an unparsed value is muted; any reported pending count is amber.
        static Color PendingTone(string value)
            => value is "0" or "—" ? Muted : Amber;
        // The tone follows the headline, so OFFLINE and the fallback headline both show amber.
        Color syncTone = syncText == "OK" ? Green : syncText == "STOP" ? Red : Amber;
        syncStatus = L("Diagnostika: " + status, smallFont, syncTone);
        // If the prefix is absent the text is shown unchanged.
        string successful = lastSuccessful.Replace("Poslední úspěšná synchronizace evidence: ", "");
        string foto = SyncValue(status, "FOTO KONFLIKTY");
        string pending = SyncValue(status, "ČEKÁ");
        system =
        [
            MakeCard("SYNC", syncText, syncTone, compactFont, true),
            MakeCard("Poslední úspěšný sync", successful, Petrol, compactFont),
            MakeCard("Foto konflikty", foto, PendingTone(foto), compactFont),
            MakeCard("Čeká – výsledky", pending, PendingTone(pending), compactFont)
        ];
        // ToDictionary throws ArgumentException if two totals share a name.
        Dictionary<string, int> values = totals.ToDictionary(x => x.Name, x => x.Count, StringComparer.Ordinal);
        // The tile shows a sum only when both transit entries exist; for example, outbound 2 and
        // returning 3 give "5", and a missing entry gives "—".
        string inTransit = values.TryGetValue("V převozu k zákazníkovi", out int outbound)
            && values.TryGetValue("V převozu zpět", out int returning)
                ? N(outbound + returning)
                : "—";
        metrics =
        [
            MakeCard("Schválený majetek", CountText("Schválený majetek"), Petrol, numberFont),
            MakeCard("Ve skladu", CountText("Ve skladu"), Petrol, numberFont),
            MakeCard("U zákazníků", CountText("U zákazníků"), Petrol, numberFont),
            MakeCard("V převozu", inTransit, Petrol, numberFont),
            MakeCard("Vyřazené", CountText("Vyřazené"), Muted, numberFont)
        ];
        HashSet<string> mainNames = new(["Schválený majetek", "Ve skladu", "U zákazníků", "Vyřazené"], StringComparer.Ordinal);
        // A local function, so the metric tiles above can call it; a name absent from the totals
        // shows "—".
        string CountText(string name) => values.TryGetValue(name, out int count) ? N(count) : "—";
        // Every total without its own tile is listed here, including the two transit entries that
        // were summed into one tile.
        assetDetail = L(string.Join("   |   ", totals.Where(x => !mainNames.Contains(x.Name)).Select(x => x.Name + ": " + N(x.Count))), smallFont, Navy);
        // Primary keys always get a tile, even with a zero count, and come first in this order.
        // Any other key gets a tile only with a positive count and only if it is not one of the
        // three excluded keys; those follow in their input order, because OrderBy is stable.
        string[] primary = ["BTK_OVERDUE", "BTK_RESULT_UNKNOWN", "SERVICE_FAULT_UNRESOLVED", "HYGIENE_PENDING_DISINFECTION", "HYGIENE_UNKNOWN"];
        (string Text, int Count, string Key)[] orderedWarnings = warnings
            .Where(x => primary.Contains(x.Key) || x.Count > 0 && x.Key is not "BTK_VALID_PLAN" and not "BTK_WARNING" and not "BTK_DUE_TODAY")
            .OrderBy(x => { int index = Array.IndexOf(primary, x.Key); return index < 0 ? primary.Length : index; })
            .ToArray();
        alerts = orderedWarnings.Select(x => MakeCard(x.Text, N(x.Count), AlertTone(x.Count, x.Key), alertFont, x.Count > 0)).ToArray();
        // Warnings whose key has no tile (zero-count secondary keys and the excluded keys) go into
        // the detail line below the warning grid.
        HashSet<string> mainKeys = new(orderedWarnings.Select(x => x.Key), StringComparer.Ordinal);
        alertDetail = L(string.Join("   |   ", warnings.Where(x => !mainKeys.Contains(x.Key)).Select(x => x.Text + ": " + N(x.Count))), smallFont, Navy);
        quick =
        [
            MakeCard("Android událostí", N(events), Petrol, compactFont),
            MakeCard("Inventurní relace", N(sessions), Petrol, compactFont),
            MakeCard("Publikovaná revize", SyncValue(status, "publikovaná revize"), Petrol, compactFont),
            MakeCard("ACK", SyncValue(status, "ACK"), Petrol, compactFont)
        ];
        canvas.Controls.AddRange(
        [
            heading,
            intro,
            assetHeading, assetDetail,
            warningHeading, alertDetail,
            quickHeading,
            update, sync, syncStatus,
            disclaimer
        ]);
        Controls.Add(canvas);
        // Check width and DPI at the timer interval while visible. This
        // catches changes that WinForms may not report promptly enough.
        layoutTimer.Tick += (_, _) => Reflow();
        // Set last so that no event raised during construction can run a layout against half-built
        // controls.
        ready = true;
        SyncTimer();
    }

    /// <summary>
    /// The timer runs only while the handle exists and the panel is visible, so a hidden dashboard
    /// does no periodic measuring.
    /// </summary>
    private void SyncTimer()
    {
        if (!ready || IsDisposed || Disposing)
        {
            return;
        }
        if (IsHandleCreated && Visible)
        {
            layoutTimer.Start();
        }
        else
        {
            layoutTimer.Stop();
        }
    }

    /// <summary>
    /// Layout happens on the next timer tick, not here; forceLayout makes that tick lay out even
    /// when width and DPI are unchanged.
    /// </summary>
    internal void RequestReflow()
    {
        if (!ready || IsDisposed || Disposing)
        {
            return;
        }
        forceLayout = true;
        SyncTimer();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RequestReflow();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (ready) layoutTimer.Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        // Inside Reflow, setting the canvas size and AutoScrollMinSize can change the client size;
        // the guard stops that from re-requesting a layout.
        if (!layingOut) RequestReflow();
    }

    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        RequestReflow();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        RequestReflow();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // layoutTimer must not call Reflow after the child Labels and fonts
            // have been released, even if the home panel is being replaced.
            ready = false;
            layoutTimer.Stop();
            layoutTimer.Dispose();
            // The base call disposes the child controls before the fonts they reference are
            // released.
            base.Dispose(true);
            headingFont.Dispose();
            sectionFont.Dispose();
            numberFont.Dispose();
            alertFont.Dispose();
            compactFont.Dispose();
            labelFont.Dispose();
            smallFont.Dispose();
            glyphFont.Dispose();
        }
        else
        {
            base.Dispose(false);
        }
    }

    private void Reflow()
    {
        // Widths below 40 pixels are ignored, leaving the previous arrangement in place.
        if (!ready || layingOut || !IsHandleCreated || !Visible || IsDisposed || Disposing || ClientSize.Width < 40)
        {
            return;
        }
        int dimensionKey = ClientSize.Width; int dpiKey = this.DeviceDpi;
        // Most timer ticks end here: without a forced request, an unchanged width and DPI means
        // the current layout still holds.
        if (!forceLayout && appliedWidth == dimensionKey && appliedDpi == dpiKey)
        {
            return;
        }
        forceLayout = false;
        layingOut = true;
        canvas.SuspendLayout();
        try
        {
            int dpi = this.DeviceDpi;
            int P(int n) => ResponsiveGrid.Px(n, dpi);
            int gap = P(10);
            using Graphics dc = CreateGraphics();
            // Returns the wrapped text height at the given width plus a small margin; the 32767
            // height leaves the text unbounded vertically.
            int Measure(Label l, int w)
                => TextRenderer.MeasureText(dc, l.Text, l.Font, new Size(Math.Max(1, w), 32767),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + P(6);
            int edge = P(10);
            // The scrollbar width is always subtracted, so the columns do not change when the
            // vertical scrollbar appears or disappears.
            int width = Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2 * edge);
            int y = edge;
            // Lays a label across the full width at the running y and advances y by its height
            // plus the given spacing.
            void Place(Label l, int after)
            {
                int h = Measure(l, width);
                l.SetBounds(edge, y, width, h);
                y += h + P(after);
            }

            // Lays cards out in rows and advances y past each row; an empty array adds nothing,
            // not even a gap.
            void RowGrid(Card[] cards, int maxCols, int minWidth, int minHeight)
            {
                if (cards.Length == 0)
                {
                    return;
                }
                // Columns are as many as fit at the minimum width, capped by maxCols and the card
                // count; with a scaled gap of 10, a minimum of 180 and a width of 600, (610) /
                // (190) gives 3.
                int cols = Math.Clamp((width + gap) / (P(minWidth) + gap), 1, Math.Min(maxCols, cards.Length));
                int pad = P(10), gapTitle = P(2);
                // Each row takes two passes: the first finds the tallest caption and value across
                // the row, the second gives every card in the row those same heights so the tiles
                // line up.
                for (int i = 0; i < cards.Length; i += cols)
                {
                    int n = Math.Min(cols, cards.Length - i), titleH = 0, valueH = 0;
                    for (int j = 0; j < n; j++)
                    {
                        var (_, cellWidth) = ResponsiveGrid.Cell(width, cols, gap, j);
                        int inner = Math.Max(1, cellWidth - 2 * pad);
                        // A status icon is a fixed sibling of the caption, so
                        // its font size cannot alter the caption's wrap width or
                        // leave the title bottom-aligned below its neighbours.
                        int gw = cards[i + j].Glyph is null ? 0 : P(24);
                        // The title height is at least the icon width, so a one-line caption next
                        // to an icon is never shorter than the icon.
                        titleH = Math.Max(titleH, Math.Max(Measure(cards[i + j].Caption, Math.Max(1, inner - gw)), gw));
                        valueH = Math.Max(valueH, Measure(cards[i + j].Value, inner));
                    }
                    // The row is never lower than the scaled minimum height, even when the text is
                    // short.
                    int hr = Math.Max(P(minHeight), 2 * pad + titleH + gapTitle + valueH);
                    for (int j = 0; j < n; j++)
                    {
                        var c = cards[i + j];
                        var (x, cellWidth) = ResponsiveGrid.Cell(width, cols, gap, j);
                        int inner = Math.Max(1, cellWidth - 2 * pad);
                        c.Panel.SetBounds(edge + x, y, cellWidth, hr);
                        int gw = c.Glyph is null ? 0 : P(24);
                        c.Glyph?.SetBounds(pad, pad, gw, titleH);
                        c.Caption.SetBounds(pad + gw, pad, Math.Max(1, inner - gw), titleH);
                        c.Value.SetBounds(pad, pad + titleH + gapTitle, inner, valueH);
                    }
                    y += hr + gap;
                }
            }
            // Layout order follows these calls, not the field order; the intro text sits above the
            // heading.
            Place(intro, 3);
            Place(heading, 4);
            RowGrid(system, 4, 180, 62);
            // Both buttons share one height: the taller text plus padding, but never below the
            // scaled minimum.
            int action = Math.Max(P(36), Math.Max(
                TextRenderer.MeasureText(dc, update.Text, update.Font).Height,
                TextRenderer.MeasureText(dc, sync.Text, sync.Font).Height) + P(18));
            int ButtonWidth(Button b) => Math.Max(P(200),
                TextRenderer.MeasureText(dc, b.Text, b.Font).Width + P(32));
            int syncWidth = ButtonWidth(sync), updateWidth = ButtonWidth(update);
            sync.SetBounds(edge, y, Math.Min(width, syncWidth), action);
            // The buttons share a row only when both full widths and the gap fit; in that branch
            // the update button is not clipped to the remaining width.
            if (syncWidth + gap + updateWidth <= width)
            {
                update.SetBounds(edge + syncWidth + gap, y, updateWidth, action);
                y += action + P(8);
            }
            else
            {
                // Narrowest DPI/window: sharing one line would slip the update
                // button past the client edge; each button keeps its own row.
                y += action + gap;
                update.SetBounds(edge, y, Math.Min(width, updateWidth), action);
                y += action + P(8);
            }
            Place(assetHeading, 3);
            RowGrid(metrics, 5, 150, 90);
            Place(assetDetail, 7);
            Place(warningHeading, 3);
            RowGrid(alerts, 5, 170, 85); Place(alertDetail, 7);
            Place(quickHeading, 3);
            RowGrid(quick, 4, 150, 54);
            Place(disclaimer, 2);
            Place(syncStatus, 6);
            // The canvas height is the final y, and AutoScrollMinSize lets the outer panel scroll
            // when that exceeds the visible height.
            canvas.Size = new Size(width + 2 * edge, y);
            AutoScrollMinSize = new Size(0, y);
            // The keys are recorded only after a completed pass.
            appliedWidth = dimensionKey;
            appliedDpi = dpiKey;
        }
        finally
        {
            // ResumeLayout(false) skips a layout pass, since every bound has already been set
            // explicitly above.
            canvas.ResumeLayout(false);
            layingOut = false;
        }
    }

    /// <summary>
    /// Keeps a tile's panel and its labels together so RowGrid can measure and position them
    /// without searching the panel's controls.
    /// </summary>
    private sealed record Card(Panel Panel, Label Caption, Label Value, Label? Glyph);
}
