/*
 * Filters, history and tab rebuilding for the main form's lifecycle views. HistoryFilter shows or
 * hides grid rows by comparing two cells with two combo boxes, and reruns the filter whenever
 * either combo changes. LatestEvent keeps one time and matches events that carry exactly that
 * time. ReloadLifecycleTab disposes the selected tab's controls and builds fresh content for it,
 * and LifecycleTabChanged records the tab index before doing so.
 */
using SeldeVex.Evidence.History;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    private sealed partial class HistoryFilter
    {
        /// <summary>
        /// True only for events whose code is E09 and whose time is at or before the filter's
        /// `now`.
        /// </summary>
        internal bool IsOpenE09(HistoryEvent e) => e.At <= now && e.Code == "E09";

        internal void Apply()
        {
            // The current cell and the selection are cleared first, because the grid can refuse to
            // hide the row that holds the current cell.
            g.CurrentCell = null;
            g.ClearSelection();
            // A row stays visible only when both filters match, and index 0 of either combo means
            // "any". For example, with state at index 0 and worker set to some value W, only rows
            // whose column 6 equals W stay visible. object.Equals also copes with null cell
            // values.
            foreach (DataGridViewRow row in g.Rows)
                row.Visible = (state.SelectedIndex == 0 || object.Equals(row.Cells[4].Value, state.SelectedItem))
                    && (workerFilter.SelectedIndex == 0 || object.Equals(row.Cells[6].Value, workerFilter.SelectedItem));
        }

        internal void OnStateChanged(object? sender, EventArgs e) => Apply();

        internal void OnWorkerChanged(object? sender, EventArgs e) => Apply();
    }

    private static bool IsLastEvent(HistoryEvent e, long? last) => e.At == last;

    /// <summary>
    /// The time of a row's latest effective event, and the events at that time.
    /// </summary>
    private sealed class LatestEvent
    {
        public long? last;
        internal bool IsLatest(HistoryEvent e) => IsLastEvent(e, last);
    }

    private void ReloadLifecycleTab(UiTabs tabs)
    {
        var page = tabs.TabPages[tabs.SelectedIndex];
        // Always takes the control at index 0 until the page is empty, so each removed control is
        // also disposed.
        while (page.Controls.Count > 0)
        {
            var control = page.Controls[0];
            page.Controls.RemoveAt(0);
            control.Dispose();
        }
        // Tab index 0 gets the lifecycle page, and any other index gets the source history.
        page.Controls.Add(tabs.SelectedIndex == 0 ? LifecyclePage() : SourceHistory());
        UiDesign.Apply(page);
        // While a sync is running, the rebuilt page's data actions are disabled again.
        if (syncing) DisableDataActions(page);
    }

    private void LifecycleTabChanged(UiTabs tabs)
    {
        lifecycleTabIndex = tabs.SelectedIndex;
        ReloadLifecycleTab(tabs);
    }

    private sealed partial class LifecycleHistoryView
    {
        public MainForm owner = null!;
        public LifecycleReport report = null!;
        public DataGridView grid = null!;
        public Panel host = null!;
        public ComboBox combo = null!;
        public AssetState[] all = null!;

        /// <summary>
        /// Requires owner.selected to be set. An asset matches only when both GTIN and serial are
        /// equal.
        /// </summary>
        internal bool IsSelected(AssetState a) => a.Gtin == owner.selected!.Value.Item1 && a.Serial == owner.selected.Value.Item2;
    }
}
