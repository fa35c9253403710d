/*
 * Sizes a grid's columns to fill its visible width. ResponsiveTable measures each column's
 * preferred width and clamps it through TableWidths.Natural. It keeps any width the user drags by
 * hand. A 100 ms timer calls Fit, which does nothing unless rows, DPI or the available width
 * changed; it then lets TableWidths.Allocate spread the leftover pixels over the columns not set
 * by hand. Nothing is sized until ActivateSizing is called.
 */
namespace SeldeVex.Evidence.Dashboard;

using System.Windows.Forms;

internal static class TableWidths
{
    /// <summary>
    /// The measured width is clamped between the Px results for 76 and 520 at this dpi.
    /// </summary>
    internal static int Natural(int measured, int dpi) =>
        Math.Clamp(measured, ResponsiveGrid.Px(76, dpi), ResponsiveGrid.Px(520, dpi));

    /// <summary>
    /// Manual widths are kept as given; only the free columns grow. Widths never shrink when the
    /// total exceeds the available space.
    /// </summary>
    internal static int[] Allocate(int available, int[] natural, int?[] manual)
    {
        if (natural.Length != manual.Length) throw new ArgumentException("TABLE_WIDTH_COUNT");
        var widths = natural.Select((n, i) => manual[i] ?? n).ToArray();
        var free = Enumerable.Range(0, widths.Length).Where(i => manual[i] == null).ToArray();
        var extra = Math.Max(0, available - widths.Sum());
        if (free.Length > 0)
            for (var n = 0; n < free.Length; n++)
                widths[free[n]] += extra / free.Length + (n < extra % free.Length ? 1 : 0);
        return widths;
    }
}

internal sealed class ResponsiveTable : DataGridView
{
    /// <summary>
    /// natural caches the clamped preferred widths and is cleared to force a new measurement;
    /// applying marks Fit's own width changes.
    /// </summary>
    int[]? natural; bool ready, applying;
    readonly System.Windows.Forms.Timer sizingTimer = new() { Interval = 100 };
    /// <summary>
    /// Holds the widths the user dragged, keyed by column index.
    /// </summary>
    readonly Dictionary<int, int> manualPixels = [];
    bool dirty = true; int appliedWidth = -1, appliedDpi = -1;
    internal ResponsiveTable()
    {
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        AllowUserToResizeColumns = true;
        ScrollBars = ScrollBars.Both; ShowCellToolTips = true;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        sizingTimer.Tick += (_, _) => Fit();
    }
    /// <summary>
    /// Must be called before any sizing happens, so nothing is measured while the grid is still
    /// being built.
    /// </summary>
    internal void ActivateSizing() { ready = true; dirty = true; SyncTimer(); }
    void SyncTimer()
    {
        if (!ready || IsDisposed || Disposing) return;
        if (IsHandleCreated && Visible) sizingTimer.Start();
        else sizingTimer.Stop();
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); dirty = true; SyncTimer(); }
    protected override void OnHandleDestroyed(EventArgs e) { if (ready) sizingTimer.Stop(); base.OnHandleDestroyed(e); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); SyncTimer(); }
    protected void OnDpiChangedAfterParent(EventArgs e)
    { dirty = true; natural = null; manualPixels.Clear(); SyncTimer(); }
    protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
    {
        base.OnColumnWidthChanged(e);
        // A change is recorded as manual only when it comes from the user, after a fit at the
        // current DPI. Widths set by Fit itself are skipped through the applying flag.
        if (ready && !applying && natural != null && appliedDpi == this.DeviceDpi && e.Column.Index >= 0)
        {
            manualPixels[e.Column.Index] = e.Column.Width; dirty = true;
        }
    }
    protected override void OnRowsAdded(DataGridViewRowsAddedEventArgs e)
    { base.OnRowsAdded(e); if (ready) { natural = null; dirty = true; } }
    protected override void OnRowsRemoved(DataGridViewRowsRemovedEventArgs e)
    { base.OnRowsRemoved(e); if (ready) { natural = null; dirty = true; } }
    protected override void Dispose(bool disposing)
    { if (disposing) { ready = false; sizingTimer.Stop(); sizingTimer.Dispose(); } base.Dispose(disposing); }
    void Fit()
    {
        if (!ready || applying || !IsHandleCreated || !Visible || IsDisposed || Disposing ||
            Columns.Count == 0 || ClientSize.Width < 40) return;
        var dpi = this.DeviceDpi;
        // The 2 pixels are kept back from the client width, less the vertical scrollbar when it
        // shows.
        var available = Math.Max(
            0, ClientSize.Width - (VerticalScrollBar.Visible ? VerticalScrollBar.Width : 0) - 2);
        if (!dirty && natural != null && available == appliedWidth && dpi == appliedDpi) return;
        applying = true;
        try
        {
            // Manual widths taken at another DPI are dropped, and the columns are measured again.
            if (dpi != appliedDpi) { manualPixels.Clear(); natural = null; }
            // Columns are measured again when the cache is empty or the column count has changed.
            natural = natural == null || natural.Length != Columns.Count
                ? Columns.Cast<DataGridViewColumn>().Select(c => TableWidths.Natural(c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true), dpi)).ToArray()
                : natural;
            var manual = Enumerable.Range(0, Columns.Count).Select(i => manualPixels.TryGetValue(i, out var v) ? (int?)v : null).ToArray();
            var widths = TableWidths.Allocate(available, natural, manual);
            for (var i = 0; i < widths.Length; i++)
                if (Columns[i].Width != widths[i]) Columns[i].Width = widths[i];
            appliedWidth = available; appliedDpi = dpi; dirty = false;
        }
        finally { applying = false; }
    }
}
